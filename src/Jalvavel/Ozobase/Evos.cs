/*
 * Reads and writes per-robot records under the database's evo node: profiles with a name and an
 * owner, live statuses, and accumulated stats. Subscriptions hand handlers to shared subscription
 * registries keyed by reference or by owner id. Each Subscribe must be matched by an UnSubscribe
 * with the same key and handler. Writes go through the IfConnected helpers, and the methods that
 * take onFinish report success as a bool.
 */
using EvFirebase;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalvavel.Ozobase {

    public class Evos {
        public Evos() {
        }

        public void SubscribeToOwnersBots(string ownerId, Action<DatabaseChildUpdateTypes, string, Profile, string> onBot)
        {
            // Profiles are filtered in the query on their owner child.
            FirebaseChildSubscriptions<Profile>.Subscribe(ProfilesRef.OrderByChild("owner").EqualTo(ownerId), ownerId, onBot);
        }

        public void UnSubscribeFromOwnersBots(string ownerId, Action<DatabaseChildUpdateTypes, string, Profile, string> onBot)
        {
            FirebaseChildSubscriptions<Profile>.UnSubscribe(ownerId, onBot);
        }

        /// <summary>
        /// Reports false with a default Profile when the read fails; otherwise the snapshot is
        /// deserialized as a Profile.
        /// </summary>
        public void GetProfile(string botId, Action<bool, Profile> onResult)
        {
            ProfileRef(botId).SingleValueChangeIfConnected((snap, error) => {
                if (error == null)
                    onResult(true, snap.DeserializeObject<Profile>());
                else
                    onResult(false, default(Profile));
            });
        }

        public void SubscribeToProfile(string botId, Action<string, Profile> action)
        {
            FirebaseValueSubscriptions<Profile>.Subscribe(ProfileRef(botId), action);
        }

        public void UnSubscribeFromProfile(string botId, Action<string, Profile> action)
        {
            FirebaseValueSubscriptions<Profile>.UnSubscribe(ProfileRef(botId), action);
        }

        public void SubscribeToStatus(string botId, Action<string, Status> action)
        {
            FirebaseValueSubscriptions<Status>.Subscribe(StatusRef(botId), action);
        }

        public void UnSubscriveFromStatus(string botId, Action<string, Status> action)
        {
            FirebaseValueSubscriptions<Status>.UnSubscribe(StatusRef(botId), action);
        }

        public void SubscribeToStats(string botId, Action<string, Stats> action)
        {
            FirebaseValueSubscriptions<Stats>.Subscribe(StatsRef(botId), action);
        }

        public void UnSubscriveFromStats(string botId, Action<string, Stats> action)
        {
            FirebaseValueSubscriptions<Stats>.UnSubscribe(StatsRef(botId), action);
        }

        /// <summary>
        /// A null or empty userId deletes the whole profile node, name included, rather than only
        /// the owner. Any other value replaces only the owner child. The trailing flag passed along
        /// is true exactly when no onFinish was supplied.
        /// </summary>
        public void PassOwnership(string botId, string userId, Action<bool> onFinish = null)
        {
            if (string.IsNullOrEmpty(userId))
            {
                ProfileRef(botId).RemoveValueIfConnected(error => {
                    onFinish(error == null);
                }, onFinish == null);
            }
            else
            {
                ProfileRef(botId).Child("owner").SerializeObjectIfConnected(userId, (rf, error) => {
                    onFinish(error == null);
                }, onFinish == null);
            }
        }

        /// <summary>
        /// Writes name, owner (the signed-in user) and a server timestamp as claimedTime in one
        /// multi-child update.
        /// </summary>
        public void ClaimOwnership(string botId, string botName, Action<bool> onFinish = null)
        {
            var children = new Dictionary<string, string>()
            {
                {"name", EvFirebase.MiniJSON.Json.Serialize(botName)},
                {"owner", EvFirebase.MiniJSON.Json.Serialize(OzobaseManager.Inst.Account.UserId)},
                {"claimedTime", ServerValue.TimestampJson}
            };
            
            ProfileRef(botId).UpdateJsonChildrenifConnected(children, (rf, error) => {
                onFinish(error == null);
            }, onFinish == null);
        }

        public void SetName(string botId, string name, Action<bool> onFinish = null)
        {
            ProfileRef(botId).Child("name").SetJsonValueIfConnected(EvFirebase.MiniJSON.Json.Serialize(name), (rf, error) => {
                onFinish(error == null);
            }, onFinish == null);
        }

        /// <summary>
        /// Sets the whole status node, then registers a disconnect action that deletes only
        /// connectedTo, so after the client drops, battery remains and connectedTo disappears. Each
        /// call registers that action again.
        /// </summary>
        public void UpdateStatus(string botId, double battery)
        {
            var statusRf = StatusRef(botId);
            var status = new Status { connectedTo = OzobaseManager.Inst.Account.UserId, battery = battery };
            statusRf.SerializeObjectIfConnected(status, null, false);
            statusRf.Child("connectedTo").OnDisconnect.RemoveValue(null);
        }

        /// <summary>
        /// Adds the given counts onto the stored ones inside a transaction. A missing node arrives
        /// as the JSON text "null" and counts as all zeros; otherwise the stored JSON is parsed
        /// with JsonUtility, summed and written back. The sum is rebuilt from jsonIn on each call
        /// of the handler, so it still holds if the handler runs again on newer data. A failure
        /// only logs a warning.
        /// </summary>
        public void AccumulateStats(string botId, Stats stats)
        {
            StatsRef(botId).RunJsonTransaction(jsonIn => {
                var currentStats = jsonIn == "null" ? new Stats() : JsonUtility.FromJson<Stats>(jsonIn);
                var newStats = stats + currentStats;
                return JsonUtility.ToJson(newStats);
            },
            (result, error) => {
                if (error != null)
                    Debug.LogWarning("Could not set bot stats!");
            });
        }

        public struct Stats
        {
            public double l_distance, r_distance, distance_line;
            public long intr_left_fwd, intr_left_fwd_right, intr_fwd_rt, intr_y_split, intr_y_merge_l, intr_y_merge_r, calibrations,
                colors_line, colors, color_codes, obs_front, evos, obs_rear, audios, led_0, led_1, led_2, led_3, led_4,
                led_5, led_6, led_7, led_8, led_9, led_10, power_cycle, set_down, picked_up;

            /// <summary>
            /// Adds the two values field by field: distances as doubles and every counter as a
            /// long; for example, evos 2 + 3 gives 5. A field absent from the stored JSON parses as
            /// 0 and so adds nothing.
            /// </summary>
            public static Stats operator +(Stats s1, Stats s2)
            {
                return new Stats
                {
                    l_distance = s1.l_distance + s2.l_distance,
                    r_distance = s1.r_distance + s2.r_distance,
                    distance_line = s1.distance_line + s2.distance_line,
                    intr_left_fwd = s1.intr_left_fwd + s2.intr_left_fwd,
                    intr_left_fwd_right = s1.intr_left_fwd_right + s2.intr_left_fwd_right,
                    intr_fwd_rt = s1.intr_fwd_rt + s2.intr_fwd_rt,
                    intr_y_split = s1.intr_y_split + s2.intr_y_split,
                    intr_y_merge_l = s1.intr_y_merge_l + s2.intr_y_merge_l,
                    intr_y_merge_r = s1.intr_y_merge_r + s2.intr_y_merge_r,
                    calibrations = s1.calibrations + s2.calibrations,
                    colors_line = s1.colors_line + s2.colors_line,
                    colors = s1.colors + s2.colors,
                    color_codes = s1.color_codes + s2.color_codes,
                    obs_front = s1.obs_front + s2.obs_front,
                    obs_rear = s1.obs_rear + s2.obs_rear,
                    evos = s1.evos + s2.evos,
                    audios = s1.audios + s2.audios,
                    led_0 = s1.led_0 + s2.led_0,
                    led_1 = s1.led_1 + s2.led_1,
                    led_2 = s1.led_2 + s2.led_2,
                    led_3 = s1.led_3 + s2.led_3,
                    led_4 = s1.led_4 + s2.led_4,
                    led_5 = s1.led_5 + s2.led_5,
                    led_6 = s1.led_6 + s2.led_6,
                    led_7 = s1.led_7 + s2.led_7,
                    led_8 = s1.led_8 + s2.led_8,
                    led_9 = s1.led_9 + s2.led_9,
                    led_10 = s1.led_10 + s2.led_10,
                    power_cycle = s1.power_cycle + s2.power_cycle,
                    set_down = s1.set_down + s2.set_down,
                    picked_up = s1.picked_up + s2.picked_up
                };
            }
        }

        public struct Profile
        {
            public string name;
            public string owner;
        }

        /// <summary>
        /// connectedTo holds the user id of the client that last wrote this status.
        /// </summary>
        public struct Status
        {
            public string connectedTo;
            public double battery;
        }

        private static IDatabaseReference EvosRoot { get { return Account.DatabaseRoot.Child("evo"); } }
        private static IDatabaseReference ProfilesRef { get { return EvosRoot.Child("profiles"); } }
        private static IDatabaseReference ProfileRef(string botId) { return ProfilesRef.Child(botId); }
        private static IDatabaseReference StatusRef(string botId) { return EvosRoot.Child("statuses").Child(botId); }
        private static IDatabaseReference StatsRef(string botId) { return EvosRoot.Child("stats").Child(botId); }
    }
}
