/*
 * Delivers messages into per-user inboxes under message/inboxes and exposes the signed-in user's
 * inbox as an event whose query is ordered by timestamp. Sending sets the sender, swaps in a
 * server timestamp, takes a fresh push key for each recipient and writes every copy in one
 * multi-path update. Removing deletes a single message from the current user's inbox. The
 * references are rebuilt from Account.DatabaseRoot and the current user id on every access, so
 * they follow whoever is signed in when they are read.
 */
using System;
using System.Collections.Generic;
using EvFirebase;
using Newtonsoft.Json;

namespace Jalvavel.Ozobase
{
    public class Messaging
    {
        //--------------------------------------------------------------------------------
        // Public Fields
        //--------------------------------------------------------------------------------

        public event Action<DatabaseChildUpdateTypes, string, Message, string> Inbox
        {
            // Handlers go to the shared FirebaseChildSubscriptions registry, and the query is
            // rebuilt from the current user id on each add and remove.
            add { FirebaseChildSubscriptions<Message>.Subscribe(UserMesssagsOrderedByTimeQuery, value); }
            remove { FirebaseChildSubscriptions<Message>.UnSubscribe(UserMesssagsOrderedByTimeQuery, value); }
        }

        //--------------------------------------------------------------------------------
        // Public Enums
        //--------------------------------------------------------------------------------

        [Serializable]
        public struct Message
        {
            public string sender;
            public string text;

            /// <summary>
            /// Any value the caller sets is discarded by SendMessage, which writes a server
            /// timestamp instead.
            /// </summary>
            public long timestamp;
        }

        //--------------------------------------------------------------------------------
        // Public Interface
        //--------------------------------------------------------------------------------

        /// <summary> Sends a message to a list of users' inbox </summary>
        public void SendMessage(Message message, IEnumerable<string> recipients, Action<bool> onFinish = null)
        {
            // The caller's sender value is overwritten with the signed-in user's id.
            message.sender = OzobaseManager.Inst.Account.UserId;

            IDictionary<string, object> messageObj = Util.MakeDict(message);
            // The server timestamp placeholder replaces the local long, so inbox ordering uses the
            // server's clock.
            messageObj["timestamp"] = ServerValue.TimestampObj;

            // The JSON is built once, and the same text is stored for every recipient.
            string messageJson = JsonConvert.SerializeObject(messageObj);
            var childPaths = new Dictionary<string, string>();

            foreach(var recipient in recipients)
            {
                // Push only produces a new unique key here; nothing is written until the update
                // below.
                var messageKey = MeessagesRef.Child(recipient).Push().Key;

                // Paths are relative to MeessagesRef, for example "u1/<key1>" and "u2/<key2>". A
                // repeated recipient gets a second key and so receives two copies.
                childPaths.Add(recipient + "/" + messageKey, messageJson);
            }

            // All copies go out in one update. The last flag is true exactly when no onFinish was
            // given.
            MeessagesRef.UpdateJsonChildrenifConnected(childPaths,
            (dref, derr) =>
            {
                // onFinish receives true when the update reported no error.
                onFinish(derr == null);
            }, onFinish == null);
        }

        /// <summary> Marks a message as read, by simply removing it from the inbox. Any messages older than a certain amount of time will gradually get removed from the server. </summary>
        public void RemoveMessage(string messageId)
        {
            // Only the signed-in user's inbox is affected, and no completion callback is
            // requested.
            UserMessagesRef.Child(messageId).RemoveValueIfConnected(null, false);
        }

        //--------------------------------------------------------------------------------
        // Private Impl
        //--------------------------------------------------------------------------------

        public static IDatabaseReference MeessagesRef                           { get { return Account.DatabaseRoot.Child("message/inboxes"); } }
        /// <summary>
        /// Resolves to message/inboxes/{current user id}.
        /// </summary>
        public static IDatabaseReference UserMessagesRef                        { get { return MeessagesRef.Child(OzobaseManager.Inst.Account.UserId); } }

        /// <summary>
        /// Orders the current user's inbox by the timestamp child that SendMessage fills with
        /// server time.
        /// </summary>
        public static IDatabaseQuery UserMesssagsOrderedByTimeQuery             { get { return UserMessagesRef.OrderByChild("timestamp"); } }
    }
}
