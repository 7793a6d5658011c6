/*
 * Keeps friendship state as mirrored records under friend/relationships/<user>/<other>, one for
 * each side. Each invite, accept or removal writes both sides in a single multi-path update from
 * the friend/relationships root. The Relationships event subscribes to the signed-in user's
 * subtree.
 */
using EvFirebase;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace Jalvavel.Ozobase {

    public class Friends {

        public struct Relationship
        {
            /// <summary>
            /// StringEnumConverter stores the state as its member name, which matches the quoted
            /// strings UpdateRelationship writes, such as "inviteOut".
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public enum States { none, inviteOut, inviteIn, friend }
            public States state;
            public long updated;
            public long viewed;
        }

        /// <summary>
        /// add and remove look up the signed-in user each time, so a handler must be removed while
        /// the same user is signed in for it to match.
        /// </summary>
        public event Action<DatabaseChildUpdateTypes, string, Relationship, string> Relationships
        {
            add { FirebaseChildSubscriptions<Relationship>.Subscribe(OurRelationshipsRef, value); }
            remove { FirebaseChildSubscriptions<Relationship>.UnSubscribe(OurRelationshipsRef, value); }
        }

        public void SendInvite(string friendId, Action<bool> onFinish)
        {
            // We hold inviteOut and the friend holds inviteIn.
            UpdateRelationship(friendId, "inviteOut", "inviteIn", onFinish);
        }

        public void AcceptInvite(string friendId, Action<bool> onFinish)
        {
            UpdateRelationship(friendId, "friend", "friend", onFinish);
        }

        /// <summary>
        /// Unfriend, CancelInvite and RejectInvite all delete both records.
        /// </summary>
        public void Unfriend(string friendId, Action<bool> onFinish)
        {
            RemoveRelationship(friendId, onFinish);
        }

        public void CancelInvite(string friendId, Action<bool> onFinish)
        {
            RemoveRelationship(friendId, onFinish);
        }

        public void RejectInvite(string friendId, Action<bool> onFinish)
        {
            RemoveRelationship(friendId, onFinish);
        }

        public void MarkRelationshipAsViewed(string friendId)
        {
            // Only our side's viewed time changes; the other record keeps its own.
            OurRelationshipsRef.Child(friendId).Child("viewed").SetJsonValueIfConnected(ServerValue.TimestampJson, null, false);
        }

        private static void UpdateRelationship(string friendId, string ourState, string theirState, Action<bool> onFinish)
        {
            var myId = OzobaseManager.Inst.Account.UserId;
            // Example: u1 inviting u2 writes u1/u2/state = "inviteOut" and u2/u1/state =
            // "inviteIn", each with a server-time updated.
            var myRel = myId + '/' + friendId;
            var theirRel = friendId + '/' + myId;
            var children = new Dictionary<string, string>()
            {
                {myRel + "/state", '\"' + ourState + '\"'},
                {theirRel + "/state", '\"' + theirState + '\"'},
                {myRel + "/updated", ServerValue.TimestampJson},
                {theirRel + "/updated", ServerValue.TimestampJson}
            };

            FriendsRef.UpdateJsonChildrenifConnected(children, (resref, reserr) => onFinish(reserr == null), onFinish == null);
        }

        private static void RemoveRelationship(string friendId, Action<bool> onFinish)
        {
            var myId = OzobaseManager.Inst.Account.UserId;
            var myRel = myId + '/' + friendId;
            var theirRel = friendId + '/' + myId;
            // Writing JSON null to both paths deletes the two records together.
            var children = new Dictionary<string, string>()
            {
                {myRel, "null"},
                {theirRel, "null"}
            };

            FriendsRef.UpdateJsonChildrenifConnected(children, (resref, reserr) => onFinish(reserr == null), onFinish == null);
        }

        private static IDatabaseReference FriendsRef { get { return Account.DatabaseRoot.Child("friend/relationships"); } }
        private static IDatabaseReference OurRelationshipsRef { get { return FriendsRef.Child(OzobaseManager.Inst.Account.UserId); } }
    }
}
