/*
 * Wraps the database's bit node: Register records a serial number against the signed-in user, and
 * the subscription pair watches profiles whose owner field equals a given owner id.
 */
using EvFirebase;
using System;
using System.Collections.Generic;

namespace Jalvavel.Ozobase {

    public class Bits {

        public void SubscribeToOwnersBots(string ownerId, Action<DatabaseChildUpdateTypes, string, Profile, string> onBot)
        {
            // The owner id also serves as the subscription key, so unsubscribing needs the same
            // owner id and the same handler instance.
            FirebaseChildSubscriptions<Profile>.Subscribe(ProfilesRef.OrderByChild("owner").EqualTo(ownerId), ownerId, onBot);
        }

        public void UnSubscribeFromOwnersBots(string ownerId, Action<DatabaseChildUpdateTypes, string, Profile, string> onBot)
        {
            FirebaseChildSubscriptions<Profile>.UnSubscribe(ownerId, onBot);
        }

        public struct Profile
        {
            public string owner;
        }

        public void Register(string serialNumber)
        {
            var userId = OzobaseManager.Inst.Account.UserId;
            // Both paths are set in one UpdateJsonChildren call on the bit root: a server
            // timestamp under registrations/<serial>/<user>, and the user id as the profile's
            // owner.
            var nodesAndValues = new Dictionary<string, string>()
            {
                {"registrations/" + serialNumber + "/" + userId, EvFirebase.MiniJSON.Json.Serialize(ServerValue.TimestampObj)},
                {"profiles/" + serialNumber + "/" + "owner", EvFirebase.MiniJSON.Json.Serialize(userId)},
            };

            BitsRoot.UpdateJsonChildren(nodesAndValues, null);
        }

        private static IDatabaseReference BitsRoot { get { return Account.DatabaseRoot.Child("bit"); } }
        private static IDatabaseReference ProfilesRef { get { return BitsRoot.Child("profiles"); } }
        private static IDatabaseReference ProfileRef(string botId) { return ProfilesRef.Child(botId); }
        private static IDatabaseReference RegistrationsRef(string botId) { return BitsRoot.Child("registrations").Child(botId); }
    }
}
