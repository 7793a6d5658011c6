/*
 * Wraps a Firebase user behind IUser, converting its profile into UserInfo and its delete and
 * reload tasks into AuthError callbacks.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

using EvFirebase;



namespace _FirebaseImpl.Google
{
	public class User : ProxyObj<Firebase.Auth.FirebaseUser, User>, IUser
	{
		public User() {}
		
		public IEnumerable<UserInfo> ProviderData {
			// Yields a single entry, built from the user's own profile.
			get { yield return UserInfo; }
		}
		
		public UserInfo UserInfo {
			get { return UserInfoFromFB(Obj); }
		}
		
		public bool IsAnonymous {
			get { return Obj.IsAnonymous; }
		}

		
		public bool EmailIsVerified {
			get { return Obj.IsEmailVerified; }
		}

		public void Delete(Action<AuthError>onComplete ) 
        {
			// onComplete runs from a plain ContinueWith, not through the main-thread queue, so it
			// may run off Unity's main thread; it gets null on success.
			Obj.DeleteAsync().ContinueWith(t => 
            {
				 onComplete(AuthUtil.GetError(t));
			});
		}
		
		public void LinkWithCredential(IAuthCredential credential, Action<AuthResult, AuthError>onComplete ) 
		{
			throw new Exception("Not implemented");
		}
		
		public void Reauthenticate(IAuthCredential credential, Action<AuthError>onComplete ) 
		{
			throw new Exception("Not implemented");
		}
		public void Reload(Action<AuthError>onComplete ) 
		{
			// Same callback path as Delete.
			Obj.ReloadAsync().ContinueWith(t => 
            {
				 onComplete(AuthUtil.GetError(t));
			});
		}
		public void Unlink(string providerId, Action<AuthResult, AuthError>onComplete ) 
		{
			throw new Exception("Not implemented");
		}
				
		static UserInfo UserInfoFromFB(Firebase.Auth.IUserInfo info) 
        {
			// PhotoUrl becomes its string form or null, and UserId fills Uid.
			return new UserInfo {
				DisplayName = info.DisplayName,
				Email = info.Email,
				PhotoUri = info.PhotoUrl == null ? null : info.PhotoUrl.ToString(),
				ProviderId = info.ProviderId,
				Uid = info.UserId
			};
		}
	}
}
