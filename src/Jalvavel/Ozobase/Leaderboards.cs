/*
 * Keeps per-user scores under the database's leaderboards node, keyed by leaderboard id and then
 * by user id. Subscribing and unsubscribing hand a whole leaderboard's child-change callbacks to
 * the shared FirebaseChildSubscriptions registry. A score write runs a JSON transaction on the
 * user's node, so the stored entry is read and merged with the incoming one inside the transaction
 * according to the chosen update type.
 */
using EvFirebase;
using UnityEngine;
using System;

namespace Jalvavel.Ozobase
{
    //--------------------------------------------------------------------------------
    // Public API
    //--------------------------------------------------------------------------------

    public class Leaderboards
    {
        //--------------------------------------------------------------------------------
        // Public Enums and Structs
        //--------------------------------------------------------------------------------

        public enum UpdateTypes
        {
            /// <summary>
            /// The incoming entry replaces the stored one as is; the switch below has no branch for
            /// this member.
            /// </summary>
            Value,
            /// <summary>
            /// The incoming score is added to the stored score.
            /// </summary>
            Accumulate,
            Min,
            Max
        }

        //--------------------------------------------------------------------------------
        // Public Interface
        //--------------------------------------------------------------------------------

        public void SubscribeToLeaderboard(string leaderboard, Action<DatabaseChildUpdateTypes, string, Entry, string> action)
        {
            // The reference is rebuilt from the id on each call, so unsubscribing must pass the
            // same leaderboard id and the same action.
            FirebaseChildSubscriptions<Entry>.Subscribe(Leaderboardref(leaderboard), action);
        }

        public void UnSubscribeFromLeaderboard(string leaderboard, Action<DatabaseChildUpdateTypes, string, Entry, string> action)
        {
            FirebaseChildSubscriptions<Entry>.UnSubscribe(Leaderboardref(leaderboard), action);
        }

        /// <summary>
        /// Only the score is merged; botId and userId always come from the given entry. With a
        /// stored score of 40 and an incoming score of 25, the stored result is 25 for Value, 65
        /// for Accumulate, 25 for Min and 40 for Max.
        /// </summary>
        public void SetLeaderboardScore(string leaderboard, string uid, UpdateTypes updateType, Entry entry)
        {
            Leaderboardref(leaderboard).Child(uid).RunJsonTransaction( jsonIn =>
                {
                    // A missing node arrives as the literal JSON text "null", so the first write
                    // for a user stores the entry as given, whatever the update type. Each run
                    // starts again from the given entry.
                    var newEntry = entry;
                    if(jsonIn != "null")
                    {
                        // Only the stored score is read from this parsed entry.
                        var currentEntry = JsonUtility.FromJson<Entry>(jsonIn);
                        
                        switch(updateType)
                        {
                            case UpdateTypes.Accumulate:
                                newEntry.score += currentEntry.score;
                                break;
                            case UpdateTypes.Min:
                                newEntry.score = Math.Min(newEntry.score, currentEntry.score);
                                break;
                            case UpdateTypes.Max:
                                newEntry.score = Math.Max(newEntry.score, currentEntry.score);
                                break;
                        }
                    }

                    // The returned JSON becomes the node's new value when the transaction commits.
                    return JsonUtility.ToJson(newEntry);
                }, (result, error)=>
                {
                    // A failure is only logged; the caller gets no callback and cannot learn the
                    // outcome.
                    if(error != null)
                        Debug.LogWarning("Could not set leaderboard value!");
                }
            );
        }

        /// <summary>
        /// JsonUtility reads and writes only the public fields of serializable types, and the
        /// transaction above depends on it for both directions.
        /// </summary>
        [Serializable]
        public struct Entry
        {
            public string botId;
            public string userId;
            public double score;
        }

        //--------------------------------------------------------------------------------
        // Private Interface
        //--------------------------------------------------------------------------------

        private static IDatabaseReference Leaderboardref(string leaderboardId) { return Account.DatabaseRoot.Child("leaderboards").Child(leaderboardId); }
    }
}
