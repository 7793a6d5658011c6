/*
 * Groups small database features: reading and watching title-wide settings under evoApp/settings,
 * watching the childInfo/messageOptions value, and pushing feedback and debug records stamped with
 * server time. One-shot reads hand the caller a parsed value, or null when the read reports an
 * error. Watches go through the shared FirebaseValueSubscriptions registry, keyed by reference.
 * Writes push a new child, so each submission gets its own key and earlier ones are never
 * overwritten.
 */
using EvFirebase;
using EvFirebase.MiniJSON;
using System;

namespace Jalvavel.Ozobase
{
    public class Misc
    {
        //--------------------------------------------------------------------------------
        // Public Fields
        //--------------------------------------------------------------------------------

        public event Action<string, string> ChildMessageOptions
        {
            // Values at this node are delivered to handlers as strings.
            add { FirebaseValueSubscriptions<string>.Subscribe(ChildMessageOptionsRef, value); }
            remove { FirebaseValueSubscriptions<string>.UnSubscribe(ChildMessageOptionsRef, value); }
        }
        
        //--------------------------------------------------------------------------------
        // Public Interface
        //--------------------------------------------------------------------------------

        public void SubscribeToTitleSetting(string key, Action<string, string> onResult)
        {
            // Watches the same node that GetTitleSetting reads once, evoApp/settings/{key}.
            FirebaseValueSubscriptions<string>.Subscribe(TitleSettingRef(key), onResult);
        }

        public void UnsubscribeFromTitleSetting(string key, Action<string, string> onResult)
        {
            FirebaseValueSubscriptions<string>.UnSubscribe(TitleSettingRef(key), onResult);
        }

        /// <summary> Gets a title wide setting from the setting root by key </summary>
        public void GetTitleSetting(string titleSetting, Action<string> onResult)
        {
            // JsonValue holds the node's JSON text, so a stored JSON string such as "\"on\"" is
            // unwrapped to on. The callback receives null when the read reports an error.
            TitleSettingsRef.Child(titleSetting).SingleValueChangeIfConnected((snap, err)=>
            {
                if (err == null)
                {
                    onResult(Newtonsoft.Json.JsonConvert.DeserializeObject<string>(snap.JsonValue));
                }
                else
                {
                    onResult(null);
                }
            });
        }

        public void GetAllTitleSettings(Action<System.Collections.Generic.Dictionary<string, string>> onResult)
        {
            // Reads the whole settings node and parses it as a flat map from setting key to
            // string.
            TitleSettingsRef.SingleValueChangeIfConnected((snap, err) =>
            {
                if (err == null)
                {
                    onResult(Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(snap.JsonValue));
                }
                else
                {
                    onResult(null);
                }
            });
        }

        public void SubmitFeedback(FeedbackCategories category, string message)
        {
            var feedbackData = new System.Collections.Generic.Dictionary<string, object>()
                
            {   { "text",       message },
                { "sender",     OzobaseManager.Inst.Account.UserId },
                { "timestamp",  ServerValue.TimestampObj }
            };

            // The enum member's name becomes the path segment, giving feedback/categories/feedback
            // or feedback/categories/bug, so renaming a member moves where submissions land. No
            // completion callback is passed.
            Account.DatabaseRoot.Child("feedback/categories").Child(category.ToString()).Push().SerializeObject(feedbackData, null);
        }

        // FOR DEBUGGING ONLY!
        public void SubmitDebugEvent(System.Collections.Generic.IDictionary<string, object> info, string evoId = null)
        {
            // When nobody is signed in, the event is dropped without any notice.
            if (OzobaseManager.Inst.Account.UserIsSignedIn)
            {
                var debugData = new System.Collections.Generic.Dictionary<string, object>()
                {
                    { "timestamp",      ServerValue.TimestampObj},
                    { "buildVersion",   Config.Root.Child("build").Str("version", String.Empty) },
                    { "platform",       UnityEngine.Application.platform.ToString() },
                    { "deviceModel",    UnityEngine.SystemInfo.deviceModel },
                    { "userId",         OzobaseManager.Inst.Account.UserId },
                    { "evoId",          evoId ?? String.Empty }
                };

                // The caller's entries are copied in after the defaults, so a key such as
                // timestamp or userId in info replaces the default value.
                foreach(var kvp in info)
                    debugData[kvp.Key] = kvp.Value;
                
                // This record is serialized with MiniJSON rather than Newtonsoft, unlike the other
                // writes in this class.
                DebugRef.Push().SetJsonValue(Json.Serialize(debugData), null);
            }
        }

        /// <summary>
        /// Member names are used verbatim as database path segments.
        /// </summary>
        public enum FeedbackCategories
        {
            feedback,
            bug
        }

        //--------------------------------------------------------------------------------
        // Private Interface
        //--------------------------------------------------------------------------------

        private static IDatabaseReference ChildMessageOptionsRef    { get { return Account.DatabaseRoot.Child("childInfo/messageOptions"); } }
        /// <summary>
        /// Both the one-shot setting reads and the setting watches resolve under this node.
        /// </summary>
        private static IDatabaseReference TitleSettingsRef           { get { return Account.DatabaseRoot.Child("evoApp/settings"); } }
        private static IDatabaseReference TitleSettingRef(string settingKey) { return TitleSettingsRef.Child(settingKey); }
        /// <summary>
        /// Each debug event is pushed as a new child of this node.
        /// </summary>
        private static IDatabaseReference DebugRef { get { return Account.DatabaseRoot.Child("debugEvents/evoApp"); } }
    }
}
