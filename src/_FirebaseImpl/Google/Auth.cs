/*
 * Wraps FirebaseAuth behind IAuth. Sign-in and account calls pass the Firebase task to the
 * main-thread continuation with timeout 0, so callbacks wait for completion with no deadline and
 * receive a result and error built by AuthUtil. Auth state changes from Firebase are forwarded
 * through the main-thread queue to subscribers.
 */
using UnityEngine;
using System;

using EvFirebase;


namespace _FirebaseImpl.Google
{
	public class Auth : ProxyObj<Firebase.Auth.FirebaseAuth, Auth>, IAuth
	{
		/// <summary>
		/// Starts with an empty handler so invoking it never meets null.
		/// </summary>
		private event Action<IAuth> onAuthStateChange = (a) => {};

		public event Action<IAuth> OnAuthStateChange {
			add {
				// A new subscriber is called at once with this auth, then on each later change;
				// the Firebase event is hooked only on the first subscription, and again after
				// Cleanup.
				value(this);
				if (!hasSetAuthStateChange) {
					hasSetAuthStateChange = true;
					Obj.StateChanged += OnAuthStateChangeInternal;
				}
				onAuthStateChange += value;
			}
			remove {
				onAuthStateChange -= value;
			}
		}
		
		public Auth() {}

		public static IAuth Inst {
			get { return GetProxy(Firebase.Auth.FirebaseAuth.DefaultInstance);  }
		}

		public static IAuth GetInst(IApp app) {
			// The app must be this namespace's App; any other IApp fails the cast.
			return app == null ? null : 
                GetProxy(Firebase.Auth.FirebaseAuth.GetAuth(((App)app).Obj));
		}
		
		public IUser CurrentUser {
			get { return User.GetProxy(Obj.CurrentUser); }
		}
		
		public void CreateUserWithEmailAndPassword(string email, string password, Action<AuthResult, AuthError> onComplete) 
		{
			Obj.CreateUserWithEmailAndPasswordAsync(email, password).ContinueOnMainThreadWith((task) => 
			{
				onComplete(AuthUtil.GetResult(task), AuthUtil.GetError(task));
			}, 0);
		}

		
		public void SendPasswordResetEmail(string email, Action<AuthError> onComplete) 
		{
			Obj.SendPasswordResetEmailAsync(email).ContinueOnMainThreadWith((task) => 
			{
				onComplete(AuthUtil.GetError(task));
			}, 0);
		}

		
		public void SignInAynonymously(Action<AuthResult, AuthError> onComplete)
		{
			Obj.SignInAnonymouslyAsync().ContinueOnMainThreadWith((task) => 
			{
				onComplete(AuthUtil.GetResult(task), AuthUtil.GetError(task));
			}, 0);
		}

		public void SignInWithEmailAndPassword(string email, string password, Action<AuthResult, AuthError> onComplete) 
		{
			Obj.SignInWithEmailAndPasswordAsync(email, password).ContinueOnMainThreadWith((task) => 
			{
				onComplete(AuthUtil.GetResult(task), AuthUtil.GetError(task));
			}, 0);
		}
		
		public void SignOut() 
		{
			Obj.SignOut();
		}
		
		public override void Cleanup() 
		{
			if (hasSetAuthStateChange) {
				Obj.StateChanged -= OnAuthStateChangeInternal;
				hasSetAuthStateChange = false;
			}
		}

		void OnAuthStateChangeInternal (object obj, EventArgs args) {
			AsyncCallbackMgr.Enqueue(() => {
				onAuthStateChange(this);			
			});
		}

		private bool hasSetAuthStateChange = false;
	}
}
