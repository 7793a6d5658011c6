/*
 * Stores user-made content as a base64 binary under content/data/{id}, and gives each viewer an
 * entry under content/viewers/{user}/views/{id} holding display attributes, a share time and
 * per-list timestamps. Create writes the data node first, then shares it with the creator plus any
 * other ids. Share reads the stored attributes and adds viewers. Delete removes the caller's view
 * and viewer mark, then deletes the data only if no viewer marks remain. Each share writes the
 * recipients' views and the data's viewer marks in one multi-path update from the content root, so
 * both sides change together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using EvFirebase;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Jalvavel.Ozobase
{
    public class UserContent
    {
        //--------------------------------------------------------------------------------
        // Public Fields
        //--------------------------------------------------------------------------------

        public event Action<DatabaseChildUpdateTypes, string, ViewAttributes, string> AllContent
        {
            // Delivers the current user's views ordered by shareTime, with the query rebuilt from
            // the current user id on each add and remove.
            add { FirebaseChildSubscriptions<ViewAttributes>.Subscribe(AllContentQuery, value); }
            remove { FirebaseChildSubscriptions<ViewAttributes>.UnSubscribe(AllContentQuery, value); }
        }

        //--------------------------------------------------------------------------------
        // Public Enums and Structs
        //--------------------------------------------------------------------------------

        [JsonConverter(typeof(StringEnumConverter))]
        public enum Types
        {
            /// <summary>
            /// StringEnumConverter makes Newtonsoft write these members by name rather than by
            /// number.
            /// </summary>
            recording,
            blockly
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum Lists
        {
            /// <summary>
            /// Member names become keys under each view's lists map and appear in the list query's
            /// order path.
            /// </summary>
            userSandbox,
            friendSandbox
        }

        /// <summary>
        /// Holds the shape of one viewer entry. ShareInternal fills shareTime and lists with server
        /// timestamp placeholders at write time.
        /// </summary>
        public struct ViewAttributes
        {
            public Types type;
            public string name;
            public string creator;
            public string sharedBy;
            public string description;

            public long createTime;

            public long shareTime;

            /// <summary>
            /// Maps each list the content was added to onto the time it was added. A view with no
            /// entry for a list has no value at that list's order path, so StartAt(0) in the list
            /// query leaves it out.
            /// </summary>
            public Dictionary<Lists, long> lists;
        }
        
        //--------------------------------------------------------------------------------
        // Public Interface
        //--------------------------------------------------------------------------------

        public void SubscribeToList(Lists list, int limit, Action<DatabaseChildUpdateTypes, string, ViewAttributes, string> onUpdate)
        {
            // The subscription is registered under the list's name as its key, which is what
            // UnSubscribeFromList uses. limit keeps the most recently added views for that list.
            FirebaseChildSubscriptions<ViewAttributes>.Subscribe(
                query:      SubscribeToListQuery(list, limit),
                key:        list.ToString(),
                action:     onUpdate);
        }

        public void UnSubscribeFromList(Lists list, Action<DatabaseChildUpdateTypes, string, ViewAttributes, string> onUpdate)
        {
            // Unsubscribes by the list-name key alone; no query needs to be rebuilt.
            FirebaseChildSubscriptions<ViewAttributes>.UnSubscribe(list.ToString(), onUpdate);
        }

        // Create
        public void Create(Types type, string contentId, string name, string description, IEnumerable<Lists> lists, byte[] content, IEnumerable<string> shareWithIds, Action<string> onComplete)
        {
            // A null lists argument is treated as no lists.
            if(lists == null)
                lists = new Lists[0];

            // A null or empty contentId gets a fresh GUID; otherwise the given id addresses the
            // data node.
            IDatabaseReference dataRef = DataRef(string.IsNullOrEmpty(contentId) ? Guid.NewGuid().ToString() : contentId);
            // From here on, contentId is the key actually written, and it is what ShareInternal
            // and onComplete receive.
            contentId = dataRef.Key;

            Elog<UserContent>.Spam("Creating " + type + " with id " + contentId);

            var          creator = OzobaseManager.Inst.Account.UserId;
            // createTime comes from the local UTC clock, while shareTime later comes from the
            // server. These attributes are stored in the data node and copied into every view.
            var dataContentAttribs = new DataContent.Attributes() { creator = creator, type = type, createTime = Util.FirebaseTimeFrom(DateTime.UtcNow) };

            // content must not be null, since Convert.ToBase64String throws on null.
            dataRef.SerializeObjectIfConnected(
                new DataContent() { attributes = dataContentAttribs, binary = Convert.ToBase64String(content) },
                (rf, error) =>
                {
                    if(error == null)
                    {
                        //Share with self, by default...
                        IEnumerable<string> recipients = shareWithIds == null ? new string[] { creator } : Jalvavel.Util.Combine(new string[] { creator }, shareWithIds);

                        ShareInternal(
                            contentId:      contentId,
                            shareWithIds:   recipients,
                            name:           name,
                            description:    description,
                            attribs:        dataContentAttribs,
                            lists:          lists,
                            onComplete:     (ok) =>
                            {
                                Elog<UserContent>.Spam("Finished uploading content: " + ok);
                                if(onComplete != null)
                                    onComplete(ok ? contentId : null);
                            });
                    }
                    else
                    {
                        // When the data write fails, no sharing is attempted.
                        Elog<UserContent>.Warning("Set data content failed: " + error.Message);
                        if(onComplete != null)
                            onComplete(null);                
                    }
                 }, skipLambda: false);
        }

        /// <summary>
        /// Creates content with no lists, shared only with its creator.
        /// </summary>
        public void Create(Types type, string contentId, string name, string description, byte[] content, Action<string> onComplete)
        {
            Create(type, contentId, name, description, null, content, null, onComplete);
        }

        /// <summary>
        /// Removes only the current user's view and viewer mark. Other viewers keep their access,
        /// and the data survives while any viewer mark remains.
        /// </summary>
        public void Delete(string contentId, Action<bool> onComplete)
        {
            var userId = OzobaseManager.Inst.Account.UserId;

            // The JSON text "null" deletes each path in the multi-path update, so the view and the
            // mark disappear together.
            var childPaths = new Dictionary<string, string>()
            {
                { "viewers/" + userId + "/views/" + contentId,  "null" },
                { "data/" + contentId + "/viewers/" + userId,   "null" }
            };

            ContentRootRef.UpdateJsonChildrenifConnected(childPaths,
                (vref, verr)=>
                {
                    if(verr == null)
                    {
                        //No more viewers, delete the underlying data object
                        CheckAndDeleteContent(contentId, onComplete);
                    }
                    else if(onComplete != null)
                    {
                        onComplete(false);
                    }
                },
            skipLambda: false);
        }

        /// <summary>
        /// Reads the stored attributes first, so the new views carry the original type, creator and
        /// createTime. Reports false if the content is missing or the read fails.
        /// </summary>
        public void Share(string contentId, IEnumerable<string> shareWithIds, string name, string description, IEnumerable<Lists> lists, Action<bool> onComplete)
        {
            if(lists == null)
                lists = new Lists[0];

            DataRef(contentId).Child("attributes").SingleValueChangeIfConnected((attribSS, attribErr)=>
            {
                if (attribErr == null && attribSS.Exists)
                {
                    // sharedBy is set to the current user, who may differ from the creator.
                    ShareInternal(contentId, shareWithIds, name, description, attribSS.DeserializeObject<DataContent.Attributes>(), lists, onComplete);
                }
                else if(onComplete != null)
                {
                    onComplete(false);
                }
            });
        }

        public void Fetch(string contentId, Action<byte[]> onComplete)
        {
            // onComplete must not be null, because it is invoked unconditionally.
            DataRef(contentId).Child("binary").SingleValueChangeIfConnected((snap, err)=>
            {
                // onComplete is always called here, with null on an error or a missing binary.
                var binary = (err != null) ? null : snap.DeserializeObject<string>();
                onComplete((binary == null) ? null : Convert.FromBase64String(binary));
            });
        }

        //--------------------------------------------------------------------------------
        // Private Impl
        //--------------------------------------------------------------------------------

        private static IDatabaseReference ContentRootRef        { get { return Account.DatabaseRoot.Child("content"); } }

        /// <summary>
        /// Each content item's attributes, binary and viewer marks live under this node.
        /// </summary>
        private static IDatabaseReference DataRef(string contentId)     { return Account.DatabaseRoot.Child("content/data").Child(contentId); }

        private static IDatabaseReference ViewerRootRef             { get { return Account.DatabaseRoot.Child("content/viewers"); } }
        private static IDatabaseReference ViewerRef(string viewerId)    { return Account.DatabaseRoot.Child("content/viewers").Child(viewerId); }
        private static IDatabaseReference ViewerInfoRef(string viewerId)    { return Account.DatabaseRoot.Child("content/viewers").Child(viewerId).Child("views"); }
        private static IDatabaseReference ViewerList(string viewerId, string list)  { return ViewerRef(viewerId).Child("list").Child(list); }

        /// <summary>
        /// Used by the AllContent event and always resolves for the user signed in at the moment of
        /// access.
        /// </summary>
        private static IDatabaseQuery AllContentQuery   { get { return ViewerInfoRef(OzobaseManager.Inst.Account.UserId).OrderByChild("shareTime"); } }
        
        private static IDatabaseQuery SubscribeToListQuery(Lists list, int limit)
        {
            var userId = OzobaseManager.Inst.Account.UserId;
            // For userSandbox with limit 20, the query orders the current user's views by
            // lists/userSandbox, keeps only those with a value of at least 0 and returns the 20
            // with the latest timestamps.
            return ViewerInfoRef(userId).OrderByChild("lists/" + list.ToString()).LimitToLast(limit).StartAt(0);
        }

        /// <summary>
        /// Builds one attributes JSON that is shared by every recipient, then writes every view and
        /// viewer mark in a single update from the content root.
        /// </summary>
        private static void ShareInternal(string contentId, IEnumerable<string> shareWithIds, string name, string description, DataContent.Attributes attribs, IEnumerable<Lists> lists, Action<bool> onComplete)
        {   
            // Each requested list is stamped with the server time. A list repeated in lists makes
            // Dictionary.Add throw.
            var createTimeTables = new Dictionary<string, object>();
            foreach(var list in lists)
                createTimeTables.Add(list.ToString(), ServerValue.TimestampObj);

            // The typed serialization writes shareTime as 0 and lists as null. Both are replaced
            // just below.
            string shareAttribs = JsonConvert.SerializeObject(
                new ViewAttributes()
                {
                    name            = name,
                    description     = description,
                    sharedBy        = OzobaseManager.Inst.Account.UserId,
                    type            = attribs.type,
                    createTime      = attribs.createTime,
                    creator         = attribs.creator
                });

            // The server timestamp placeholders are objects that the long and dictionary fields
            // cannot hold, so they are patched into the JSON text instead.
            shareAttribs = Util.PatchJsonString(shareAttribs, new Dictionary<string, object>()
            {
                { "shareTime", ServerValue.TimestampObj },
                { "lists", createTimeTables }
            });

            var childPaths = new Dictionary<string, string>();
            // A repeated id is written once; every recipient's view and the data's viewer mark go
            // out in one atomic update.
            foreach(var id in shareWithIds)
            {
                childPaths["viewers/" + id + "/views/" + contentId] = shareAttribs;
                // The viewer mark is the server time of sharing. CheckAndDeleteContent looks for
                // these marks to decide whether the data may be removed.
                childPaths["data/"    + contentId + "/viewers/" + id] = ServerValue.TimestampJson;

                Elog<UserContent>.Spam("Sharing with: " + id);
            }

            // The last flag is true exactly when no onComplete was given.
            ContentRootRef.UpdateJsonChildrenifConnected(childPaths,
                (dvRef, dvErr)=>
                {
                    onComplete(dvErr == null);
                },
            onComplete == null);
        }

        /// <summary>
        /// Reports true when viewers remain and nothing is deleted, deletes the whole data node
        /// when none remain, and reports false on a read error.
        /// </summary>
        private static void CheckAndDeleteContent(string contentId, Action<bool> onComplete)
        {
            DataRef(contentId).Child("viewers").SingleValueChangeIfConnected((vsnap, verr)=>
            {
                if(verr == null)
                {
                    if(!vsnap.Exists)
                    {
                        Elog<UserContent>.Spam("no more viewers for : " + contentId + ", deleting...");
                        // Removes the entire data node, including the attributes and binary.
                        DataRef(contentId).RemoveValueIfConnected((rerr)=>{ onComplete(rerr == null); }, onComplete == null);
                    }
                    else if(onComplete != null)
                    {
                        onComplete(true);
                    }
                }
                else if(onComplete != null)
                {
                    onComplete(false);
                }
            });
        }

        private static string ConcatList(IEnumerable<string> lists)
        {   
            var sb = new StringBuilder();
            sb.Append(lists, "|");

            return sb.ToString();
        }

        private static IEnumerable<string> DeconcatList(string concatedList)
        {
            return concatedList.Split('|');
        }

        /// <summary>
        /// Describes the node at content/data/{id}. The viewers child is written separately by
        /// ShareInternal and is not part of this struct.
        /// </summary>
        private struct DataContent
        {
            public Attributes attributes;
            public string binary;

            public struct Attributes
            {
                public Types type;
                public string creator;
                public long createTime;
            }
        }

        private struct SortAttributes
        {
            public uint shareTime;
            public string name;
        }
    }
}
