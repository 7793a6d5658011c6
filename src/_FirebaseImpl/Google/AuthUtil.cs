/*
 * Turns finished Firebase auth tasks into this library's result and error values.
 */
using UnityEngine;
using System;
using System.Threading.Tasks;
using EvFirebase;

namespace _FirebaseImpl.Google
{
    public static class AuthUtil
    {
        public static AuthError GetError(Task task) {
			// A task that is still running can reach here when a main-thread continuation fires on
			// its timeout.
			if (!task.IsCompleted) {
				Debug.LogWarning("AuthError: was canceled or not completed");
				return new AuthError(AuthError.Codes.UNKNOWN_ERROR, "cancelled or not completed");
			}
            else if (task.IsFaulted || task.IsCanceled) {
				var ex = Util.GetFirebaseExeption(task);
				if (ex != null) {
					Debug.LogWarning("AuthError: " + ex.ErrorCode + ", " + ex.Message);

					// Messages are matched by substring in this order, so one naming a missing
					// user wins over one that also mentions a password; network errors keep the
					// UNKNOWN_ERROR code.
					if ( ex.Message.Contains("no user record corresponding to this identifier")) {
						return new AuthError(AuthError.Codes.EMAIL_NOT_FOUND, "user not found");
					}
					else if ( ex.Message.Contains("password")) {
						return new AuthError(AuthError.Codes.INVALID_PASSWORD, "invalid password");
					}	
					else if ( ex.Message.Contains("Network error")) {
						return new AuthError(AuthError.Codes.UNKNOWN_ERROR, "network error");
					}		
					else {
						return new AuthError( AuthError.Codes.UNKNOWN_ERROR, "unknown error");
					}			
				}
				else if (task.IsCanceled) {
					Debug.LogWarning("AuthError: was canceled");
					return new AuthError(AuthError.Codes.UNKNOWN_ERROR, "cancelled");
				}
				
				Debug.LogWarning("AuthError: unknown" );
				return new AuthError(AuthError.Codes.UNKNOWN_ERROR, "unknown");			
            }
            
            // Null means the task succeeded.
            return null;
        }
        
        public static AuthResult GetResult(Task<Firebase.Auth.FirebaseUser> task) {
            // Result is read only for a successful task, since reading it on a faulted or
            // cancelled task throws.
            return new AuthResult( User.GetProxy(!task.IsCompleted || task.IsFaulted || task.IsCanceled ? null : task.Result));
        }
    }
}
