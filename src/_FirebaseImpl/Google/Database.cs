/*
 * Wraps FirebaseDatabase behind IDatabase, handing out references through the DatabaseReference
 * proxy and passing connection and write calls straight through.
 */
using UnityEngine;
using Firebase;
using EvFirebase;


namespace _FirebaseImpl.Google
{
	public class Database : ProxyObj<Firebase.Database.FirebaseDatabase, Database>, IDatabase
	{
		public Database() {}
	
		/// <summary>
		/// Persistence always reads as off, and assigned values are dropped.
		/// </summary>
		public bool PersistenceEnabled { 
			get { return false;}
			set { }
		}
		
		// PC SDK supports only in-memory cache
		public uint PersistenceCacheSize {
			get { return 0; }
			set {}
		}
	
		public IDatabaseReference RootReference {
			get { return DatabaseReference.GetRefProxy(Obj.RootReference); }
		}
		
		public IDatabaseReference Reference(string path) 
        {                       
            // A null or empty path gives the root reference.
            if (string.IsNullOrEmpty(path)) {
                return RootReference;
            }

            return DatabaseReference.GetRefProxy(Obj.GetReference(path));
		}
		
		public void GoOffline() {
			Obj.GoOffline();
		}
		
		public void GoOnline() {
			Obj.GoOnline();
		}

		public void PurgeOutstandingWrites()  {
			Obj.PurgeOutstandingWrites();			
		}
		
		public void SetLogLevel(LogLevels logLevel) {
			// Error is the default, so LogLevels values other than Warning, Info and Debug map to
			// it.
			Firebase.LogLevel fbLogLevel = Firebase.LogLevel.Error;
			switch(logLevel) {
				case LogLevels.Warning:
					fbLogLevel = Firebase.LogLevel.Warning;
					break;
				case LogLevels.Info:
					fbLogLevel = Firebase.LogLevel.Info;
					break;
				case LogLevels.Debug:
					fbLogLevel = Firebase.LogLevel.Debug;
					break;
			}
			
			// The level is set on FirebaseApp as a whole, not on this database alone.
			Firebase.FirebaseApp.SetLogLevel(fbLogLevel);
		}

		public static IDatabase Inst {
			get { return GetProxy(Firebase.Database.FirebaseDatabase.DefaultInstance);  }
		}
		
		public static IDatabase GetInst(IApp app) {
			// Fails the cast if app is not this namespace's App.
			return app == null ? null : GetProxy(Firebase.Database.FirebaseDatabase.GetInstance(((App)app).Obj));
		}
	}
}
