/*
 * Wraps sign-in, account creation, password reset and sign-out for two separate Firebase back
 * ends, a child one and an adult one, and tracks which is active through IsChildAccount. Every
 * public operation first calls SetupFirebaseApp, which swaps the active app when the requested
 * type differs and re-hooks the auth-state and connection listeners on the new app. Those
 * listeners update UserIsSignedIn, UserId, Username and Connected, then raise the events that
 * subscribers receive. The last back-end type is kept in PlayerPrefs, so the constructor reopens
 * the same one next launch. The static extensions forward database writes and reads to the
 * underlying reference.
 */
using UnityEngine;
using EvFirebase;
using System.Collections.Generic;
using System;

namespace Jalvavel.Ozobase
{
	public class Account
	{
		public enum Changes { SignedIn, AboutToSignOut, SignedOut }

		private IApp childApp;
		private IApp adultApp;
		private IDatabaseQuery connectionQuery;

		private string UsernameEmailSuffix;

		public string UserId { get; private set; }
		public string Username { get; private set; }

		public bool UserIsSignedIn { get; private set; }
		public bool IsChildAccount { get; private set; }
		public bool IsAuthenticating { get; private set; }
		public bool Connected { get; private set; }

		/// <summary>
		/// PlayerPrefs.GetInt returns 0 when the key is absent, so a first launch starts on the
		/// adult back end; the app and its listeners are live as soon as the object exists.
		/// </summary>
		public Account()
		{
			Username = string.Empty;
			UserId = string.Empty;

			bool lastWasChild = PlayerPrefs.GetInt(LastDatabaseAppTypeKey) > 0;
			SetupFirebaseAppUnsafe(lastWasChild);
		}

		public event Action<Changes> AuthChangedEvents
		{
			// A new subscriber is called once at once with the current state, then on later
			// changes, so it needs no separate initial query.
			add
			{
				value(UserIsSignedIn ? Changes.SignedIn : Changes.SignedOut);
				authChangedEvents += value;
			}
			remove
			{
				authChangedEvents -= value;
			}
		}

		public event Action<bool> ConnectionChanged
		{
			add
			{
				value(Connected);
				connectionChanged += value;
			}
			remove
			{
				connectionChanged -= value;
			}
		}

		public enum Errors { None, EmailTaken, InvalidEmail, InvalidPassword, TokenExpired, Unknown }

		/// <summary>
		/// EMAIL_NOT_FOUND is folded into InvalidEmail and INVALID_ID_TOKEN into TokenExpired, so
		/// callers see only the Errors values.
		/// </summary>
		private static readonly Dictionary<AuthError.Codes, Errors> errors
			= new Dictionary<AuthError.Codes, Errors>
			{
				{ AuthError.Codes.INVALID_EMAIL, Errors.InvalidEmail },
				{ AuthError.Codes.EMAIL_NOT_FOUND, Errors.InvalidEmail },
				{ AuthError.Codes.INVALID_PASSWORD, Errors.InvalidPassword },
				{ AuthError.Codes.EMAIL_EXISTS, Errors.EmailTaken },
				{ AuthError.Codes.TOKEN_EXPIRED, Errors.TokenExpired },
				{ AuthError.Codes.INVALID_ID_TOKEN, Errors.TokenExpired }
			};

		public struct UsernameAndPassword
		{
			public string Username;
			public string Password;
		}

		public void CreateFromUsernameAndPassword(string username, string password,
			bool childAccount, Action<Errors> onResult)
		{
			Authenticate(CreateUserWithEmailAndPasswordInternal, username, password, childAccount, onResult);
		}

		public void SignInWithUsernameAndPassword(string username, string password,
			bool childAccount, Action<Errors> onResult)
		{
			Authenticate(SignInWithEmailAndPasswordInternal, username, password, childAccount, onResult);
		}

		public void SignOut()
		{
			if (UserIsSignedIn)
			{
				// Subscribers hear AboutToSignOut while the user and database are still usable;
				// pending writes are then purged before the auth sign-out, whose state change
				// later raises SignedOut.
				authChangedEvents(Changes.AboutToSignOut);
				UserDatabase.PurgeOutstandingWrites();
				UserAuth.SignOut();
			}
		}

		public void PasswordReset(string username, bool childAccount, Action<Errors> onResult)
		{
			// A reset for the other account type would switch back ends under a signed-in or
			// authenticating user, so it is refused then.
			if ((UserIsSignedIn || IsAuthenticating) && childAccount != IsChildAccount)
			{
				Elog<Account>.Error("Cannot reset the password of the other account type if signed in!");
				onResult(Errors.Unknown);
				return;
			}

			SetupFirebaseApp(childAccount, () =>
			{
				UserAuth.SendPasswordResetEmail(UsernameToEmail(username), err =>
					onResult(err == null ? Errors.None : GetError(err)));
			});
		}

		/// <summary>
		/// Looks the code up in the table first; an unmapped code still becomes InvalidPassword
		/// when its message contains WEAK_PASSWORD, otherwise Unknown.
		/// </summary>
		public static Errors GetError(AuthError authError)
		{
			Elog<Account>.Warning("Got auth error: " + (authError.Message ?? string.Empty));

			Errors error;
			if (!errors.TryGetValue(authError.Code, out error))
			{
				if (authError.Message != null && authError.Message.Contains("WEAK_PASSWORD"))
					error = Errors.InvalidPassword;
				else
					error = Errors.Unknown;
			}
			return error;
		}

		public static Errors GetError(DatabaseError databaseError)
		{
			switch (databaseError.Code)
			{
			case DatabaseError.Codes.EXPIRED_TOKEN:
				return Account.Errors.TokenExpired;
			case DatabaseError.Codes.INVALID_TOKEN:
				return Account.Errors.TokenExpired;
			default:
				Debug.Log("Account got unkown error: " + databaseError.Code);
				return Account.Errors.Unknown;
			}
		}

		/// <summary>
		/// Field names must match the JSON keys, since JsonUtility maps by field name; each field
		/// holds '|'-separated choices.
		/// </summary>
		struct ChildUsernameOptions
		{
			public string first;
			public string middle;
			public string last;
		}

		private const string EncryptionHash = "ENCRYPTION_KEY_PLACEHOLDER";
		private static readonly char[] Separators = { '|' };

		/// <summary>
		/// Forces the child back end, reads one encrypted value, decrypts and parses it, and hands
		/// back the three word lists. Any read error, thrown exception or empty field yields three
		/// nulls instead; for example a first of "a|b" yields the list ["a", "b"].
		/// </summary>
		public void GetChildUsernameOptions(Action<IEnumerable<string>, IEnumerable<string>, IEnumerable<string>> onUsernameOptions)
		{
			if (UserIsSignedIn || IsAuthenticating)
			{
				Elog<Account>.Error("Cannot get child username options if signed in!");
				onUsernameOptions(null, null, null);
				return;
			}

			SetupFirebaseApp(true, () =>
				DatabaseRoot.Child("childInfo/extraAssets").SingleValueChangeIfConnected((snap, err) =>
				{
					if (err == null)
					{
						try
						{
							string json = Security.Decrypt(snap.DeserializeObject<string>(), EncryptionHash);
							var parsed = JsonUtility.FromJson<ChildUsernameOptions>(json);
							if (string.IsNullOrEmpty(parsed.first) ||
								string.IsNullOrEmpty(parsed.middle) ||
								string.IsNullOrEmpty(parsed.last))
							{
								onUsernameOptions(null, null, null);
							}
							else
							{
								onUsernameOptions(parsed.first.Split(Separators),
									parsed.middle.Split(Separators),
									parsed.last.Split(Separators));
							}

						}
						catch
						{					
							onUsernameOptions(null, null, null);
						}
					}
					else
					{
						onUsernameOptions(null, null, null);
					}
				}));
		}

		/// <summary>
		/// Six to 63 characters with no leading or trailing whitespace: "abcdef" passes, " abcdef"
		/// fails the Trim check, and a 64-character string fails the length check.
		/// </summary>
		public static bool IsValidPassword(string password)
		{
			return !string.IsNullOrEmpty(password) &&
				password == password.Trim() && password.Length >= 6 && password.Length < 64;
		}

		public enum UsernameAvailabilityResults { Available, InUse, Error }
		public void CheckIfUserNameIsAvailable(string name, bool useChildDatabase,
			Action<Names.UsernameAvailabilityResults> onFinish)
		{
			// Switching back ends here would pull the database out from under a signed-in or
			// authenticating user.
			if (UserIsSignedIn || IsAuthenticating)
			{
				Elog<Account>.Error("Cannot get username availability options if signed in!");
				onFinish(Names.UsernameAvailabilityResults.Error);
				return;
			}

			SetupFirebaseApp(useChildDatabase, () =>
				OzobaseManager.Inst.Names.CheckIfNameIsAvailable(Names.Domains.Usernames,
					name, onFinish));
		}


		public static IDatabaseReference DatabaseRoot { get { return OzobaseManager.Inst.Account.UserDatabase.RootReference; } }

		/// <summary>
		/// UserAuth and UserDatabase resolve through IsChildAccount, so they follow the active back
		/// end and are null while its app has not been created.
		/// </summary>
		private IApp UserApp { get { return IsChildAccount ? childApp : adultApp; } }
		private IAuth UserAuth { get { return UserApp == null ? null : Auth.GetInst(UserApp); } }
		private IDatabase UserDatabase { get { return UserApp == null ? null : Database.GetInst(UserApp); } }

		private void SetupFirebaseApp(bool useChildDatabase, Action onComplete)
		{
			// When the type already matches, nothing is torn down and onComplete runs at once; in
			// both branches it runs synchronously.
			if (useChildDatabase != IsChildAccount)
			{
				if (UserApp != null)
				{
					// Handlers are removed from the outgoing app before SetupFirebaseAppUnsafe
					// adds them to the incoming one, so events come only from the active back end.
					UserAuth.OnAuthStateChange -= OnAuthStateChange;
					connectionQuery.OnValueChange -= OnConnectionChanged;
					connectionQuery = null;
				}

				SetupFirebaseAppUnsafe(useChildDatabase);

				onComplete();
			}
			else
				onComplete();
		}

		/// <summary>
		/// Named unsafe because it unhooks nothing itself; it is called directly only from the
		/// constructor, where nothing is hooked yet.
		/// </summary>
		void SetupFirebaseAppUnsafe(bool useChildDatabase)
		{
			string databaseString = useChildDatabase ? "child" : "adult";
			Elog<Account>.Info("switching to " + databaseString + " database");

			var dbNode = Config.Root.Child("firebase").Child("database", databaseString);
			var nodeWithPlatform = dbNode.PlatformChild;

			AppOptions ops = new AppOptions()
			{
				AppId = nodeWithPlatform.Str("appid", string.Empty),
				ApiKey = nodeWithPlatform.Str("apikey", string.Empty),
				DatabaseUrl = nodeWithPlatform.Str("url", string.Empty),
				AuthDomain = nodeWithPlatform.Str("authdomain", string.Empty),
				GcmSenderId = nodeWithPlatform.Str("gcmsenderid", string.Empty),
				ClientId = nodeWithPlatform.Str("clientid", string.Empty),
				StorageBucket = nodeWithPlatform.Str("storagebucket", string.Empty),
			};

			// Each app type is created once and reused on later switches; the options are read
			// every time but ignored when the app already exists.
			if (useChildDatabase && childApp == null)
				childApp = App.Create(ops);
			else if (!useChildDatabase && adultApp == null)
				adultApp = App.Create(ops);

			UsernameEmailSuffix = dbNode.Str("usernameEmailSuffix", string.Empty);

			// Must be set before UserAuth and ConnectedRef below, since both resolve the app
			// through IsChildAccount.
			IsChildAccount = useChildDatabase;
			PlayerPrefs.SetInt(LastDatabaseAppTypeKey, useChildDatabase ? 1 : 0);
			PlayerPrefs.Save();

			SetDatabaseLogLevel();

			UserAuth.OnAuthStateChange += OnAuthStateChange;
			connectionQuery = ConnectedRef;
			connectionQuery.OnValueChange += OnConnectionChanged;
		}

		const string LastDatabaseAppTypeKey = "OzobaseAccount_LastAppDatabaseType";

		private void Authenticate(
			Action<string, string, Action<AuthResult, AuthError>> authenitcate,
			string username, string password, bool childAccount, Action<Errors> onResult)
		{
			// Only one authentication may run at a time; a second call is answered with Unknown
			// instead of being queued.
			if (IsAuthenticating)
			{
				Debug.LogError("Account is busy!");
				onResult(Errors.Unknown);
				return;
			}

			IsAuthenticating = true;

			// Signs out whoever is signed in first, so subscribers see AboutToSignOut before the
			// back end may be switched.
			SignOut();

			SetupFirebaseApp(childAccount, () =>
				authenitcate(UsernameToEmail(username), password, (authResult, authError) =>
				{
					// Cleared before the result is reported, so onResult may start another
					// authentication at once.
					IsAuthenticating = false;
					if (authError == null)
					{
						Elog<Account>.Info("User " + username + " authenticated with child: " + childAccount);
						// On success the caller hears None only after the profile step completes;
						// the ok value it passes is not checked.
						OzobaseManager.Inst.Users.EnsureUserProfileIsSetup(authResult.User.UserInfo.Uid,
							username, ok => onResult(Errors.None));
					}
					else
					{
						Elog<Account>.Info("User " + username + " failed authentication with child: " + childAccount
							+ ", because: " + (authError.Message ?? string.Empty));
						onResult(GetError(authError));
					}
				}));
		}

		private string UsernameToEmail(string username)
		{
			// The username is normalized and the configured suffix appended to form the address
			// the auth service stores.
			return Names.NormalizedName(username) + UsernameEmailSuffix;
		}

		private void SignInWithEmailAndPasswordInternal(string email, string password,
			Action<AuthResult, AuthError> onComplete)
		{
			UserAuth.SignInWithEmailAndPassword(email, password, onComplete);
		}

		private void CreateUserWithEmailAndPasswordInternal(string email, string password,
			Action<AuthResult, AuthError> onComplete)
		{
			UserAuth.CreateUserWithEmailAndPassword(email, password, onComplete);
		}

		private void SetDatabaseLogLevel()
		{
			var firebaseNode = Config.Root.Child("firebase");
			// Falls back to Error when the key is missing or its value is no LogLevels name;
			// parsing ignores case, so "Warning" and "warning" both match.
			LogLevels level = LogLevels.Error;
			if (firebaseNode.Has("logLevel"))
			{
				string logLevelStr = firebaseNode.Str("logLevel", "error");
				try
				{
					level = (LogLevels)Enum.Parse(typeof(LogLevels), logLevelStr, true);
				}
				catch
				{
					Debug.LogWarning("Ozobase: could not set log level to: " + logLevelStr);
				}
			}
			UserDatabase.SetLogLevel(level);
		}

		private void OnAuthStateChange(EvFirebase.IAuth auth)
		{
			bool signedIn = auth.CurrentUser != null;
			string userId = signedIn ? auth.CurrentUser.UserInfo.Uid : string.Empty;
			// Raises an event only when the signed-in state or the user actually changes, so
			// repeated notifications with no change stay silent.
			if (signedIn != UserIsSignedIn || userId != UserId)
			{
				UserIsSignedIn = signedIn;
				UserId = userId;
				// The suffix is stripped from the stored email to recover the username; with no
				// configured suffix the full email is used as is.
				Username = !signedIn ? string.Empty : string.IsNullOrEmpty(UsernameEmailSuffix) ? auth.CurrentUser.UserInfo.Email
					: auth.CurrentUser.UserInfo.Email.Replace(UsernameEmailSuffix, string.Empty);

				authChangedEvents(signedIn ? Changes.SignedIn : Changes.SignedOut);
			}
		}

		private void OnConnectionChanged(IDataSnapshot snapshot)
		{
			// Connected starts false, so the first true from the server raises the event, and
			// repeated identical values stay silent.
			bool oldValue = Connected;
			Connected = snapshot.DeserializeObject<bool>();
			if (Connected != oldValue)
				connectionChanged(Connected);
		}

		/// <summary>
		/// .info/connected is the Firebase path that reports whether this client currently holds a
		/// connection to the database.
		/// </summary>
		private IDatabaseReference ConnectedRef { get { return UserDatabase.RootReference.Child(".info/connected"); } }


		/// <summary>
		/// Starting each event with an empty handler means invoking it never fails on null even
		/// with no subscribers.
		/// </summary>
		private event Action<Changes> authChangedEvents = _ => { };
		private event Action<bool> connectionChanged = _ => { };
	}


	/// <summary>
	/// Each method forwards straight to the matching database call; passing skipLambda as true
	/// sends null in place of onComplete, so no completion callback runs.
	/// </summary>
	public static class AccountExtentions
	{
		public static void SingleValueChangeIfConnected(this IDatabaseQuery query, Action<IDataSnapshot, DatabaseError> onValue)
		{
			query.SingleValueChange(onValue);
		}

		public static void SetJsonValueIfConnected(this IDatabaseReference refer, string json,
			Action<IDatabaseReference, DatabaseError> onComplete = null, bool skipLambda = false)
		{
			refer.SetJsonValue(json, skipLambda ? null : onComplete);
		}

		public static void RemoveValueIfConnected(this IDatabaseReference refer,
			Action<DatabaseError> onComplete = null, bool skipLambda = false)
		{
			refer.RemoveValue(skipLambda ? null : onComplete);
		}

		public static void UpdateJsonChildrenifConnected(this IDatabaseReference refer, IDictionary<string, string> 
			children, Action<IDatabaseReference, DatabaseError> onComplete = null, bool skipLambda = false)
		{
			refer.UpdateJsonChildren(children, skipLambda ? null : onComplete);
		}

		public static void SerializeObjectIfConnected(this IDatabaseReference fb, object obj, Action<IDatabaseReference, DatabaseError> onComplete = null, bool skipLambda = false)
		{
			FirebaseExtensions.SerializeObject(fb, obj, skipLambda ? null : onComplete);
		}
	}
}
