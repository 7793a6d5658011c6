/*
 * Exposes a Firebase app through the IApp proxy; Create first makes sure the main-thread callback
 * pump exists, then reuses the app named by the GCM sender id or creates one under that name from
 * the given options.
 */
using UnityEngine;
using System;
using Firebase;
using EvFirebase;


namespace _FirebaseImpl.Google
{
	public class App : ProxyObj<Firebase.FirebaseApp, App>, IApp
	{
		public App() {}
		
		public string Name {
			get { return Obj.Name; }
		}
		
		public static IApp Inst {
			get { return GetProxy(Firebase.FirebaseApp.DefaultInstance);  }
		}
		
		public static IApp Create(EvFirebase.AppOptions options) {
			AsyncCallbackMgr.ForceInit();

			var gcmSenderId = options.GcmSenderId;
			FirebaseApp fbAppInst = FirebaseApp.GetInstance(gcmSenderId);
			if (fbAppInst == null) {
				// ClientId is passed on as the analytics tracking id.
				fbAppInst = FirebaseApp.Create(new Firebase.AppOptions(){
					ApiKey = options.ApiKey,
					AppId = options.AppId,
					DatabaseUrl = new Uri(options.DatabaseUrl),
					GoogleAnalyticsTrackingId = options.ClientId,
					MessageSenderId =  options.GcmSenderId
				}, gcmSenderId);
			}

			return GetProxy(fbAppInst);
		}

		public static void Delete(IApp app, Action<bool> onComplete) 
        {
			onComplete(true);
		}	
	}
}
