/*
 * Adds navigation and writes to a query that has no parameters. Child, Parent, Root and Push only
 * build new references. SetJsonValue, RemoveValue and UpdateJsonChildren queue authenticated PUT
 * or PATCH requests on RequestQueue and report through onComplete. A transaction writes a lock
 * entry under restimpl/locks, reads the value, applies the caller's function and writes the
 * result, and it retries in a coroutine when the lock write or the read fails.
 */
using System;
using System.Collections;
using System.Text;

using EvFirebase;
using UnityEngine;


namespace _FirebaseImpl.REST
{
    public class DatabaseReference : DatabaseQuery, IDatabaseReference
    {
        /// <summary>
        /// References carry an empty parameter dictionary, so their QueryId is just Url and all
        /// listeners on one location share a stream.
        /// </summary>
        public DatabaseReference(App app, string path) : base(app, new DatabasePath(path), new System.Collections.Generic.Dictionary<string, string>())
        {
        }

        public DatabaseReference(App app, DatabasePath path) : base(app, path, new System.Collections.Generic.Dictionary<string, string>())
        {
        }

        public string Key { get { return Path.Key; } }

        public IDatabaseReference Parent
        {
            get
            {
                // Null at the root, where the path has no parent.
                return (Path.Parent == null) ? null : new DatabaseReference(this.AppInst, Path.Parent);
            }
        }

        public IDatabaseReference Root
        {
            get
            {
                return new DatabaseReference(this.AppInst, "");
            }
        }

        public IDatabaseReference Child(string path)
        {
            return new DatabaseReference(this.AppInst, this.Path.Child(path));
        }

        public IOnDisconnect OnDisconnect { get { return new OnDisconnect(this); } }

        public void SetJsonValue(string json, Action<IDatabaseReference, DatabaseError> onComplete)
        {
            RequestQueue.Enqueue(delegate ()
            {
                Http.RequestWithAuth(Http.Methods.PUT, Url, json, this.AuthToken, delegate (Http.Result result)
                {
                    if (onComplete != null)
                    {
                        if (result.Success)
                        {
                            onComplete(this, null);
                        }
                        else
                        {
                            onComplete(this, WebHack.DatabaseErrorFromResult(result));
                        }
                    }
                });
            });
        }

        // this will push a child named with a newly generated guid.
        public IDatabaseReference Push()
        {
            // Only builds a reference to a child named by a random GUID; nothing is written until
            // a value is set on it.
            return Child(System.Guid.NewGuid().ToString());
        }

        public void RemoveValue(Action<DatabaseError> onComplete)
        {
            // A removal is a PUT of the JSON literal null.
            this.SetJsonValue("null", delegate (IDatabaseReference dref, DatabaseError derr)
            {
                if (onComplete != null) { onComplete(derr); }
            });
        }

        public void UpdateJsonChildren(System.Collections.Generic.IDictionary<string, string> children, Action<IDatabaseReference, DatabaseError> onComplete)
        {
            RequestQueue.Enqueue(delegate ()
            {
                // A PATCH writes only the listed children and leaves the other children of this
                // location as they are.
                Http.RequestWithAuth(Http.Methods.PATCH, this.Url, MakePatchJson(children), this.AuthToken, delegate (Http.Result result)
                {
                    if (onComplete != null)
                    {
                        if (onComplete != null)
                        {
                            if (result.Success)
                            {
                                onComplete(this, null);
                            }
                            else
                            {
                                onComplete(this, WebHack.DatabaseErrorFromResult(result));
                            }
                        }
                    }
                });
            });
        }

        public void RunJsonTransaction(Func<string, string> func, Action<IDatabaseReference, DatabaseError> onComplete)
        {
            RequestQueue.Enqueue(delegate ()
            {
                CoroutineRunner.Run(this.RunJsonTransactionCR(func, onComplete));
            });
        }

        public override string ToString()
        {
            return this.Path.RestUrl(this.AppInst.Options.DatabaseUrl);
        }

        // this is used only by the connection data sensing, which bypasses the queue
        public void UpdateJsonChildrenNow(System.Collections.Generic.IDictionary<string, string> children)
        {
            // Sent immediately, without RequestQueue and without a completion callback.
            Http.RequestWithAuth(Http.Methods.PATCH, this.Url, MakePatchJson(children), this.AuthToken, null);
        }

        /// <summary>
        /// Makes up to 10 attempts, 0.1 seconds apart. Each attempt writes the server timestamp to
        /// a lock node named after the path with slashes turned into colons, so users/42 uses
        /// restimpl/locks/users:42. It then reads the current value, passes its JSON to func and
        /// PUTs the JSON that func returns. A failed lock write or read ends the attempt and starts
        /// a retry. Once the final write returns, with or without an error, onComplete gets that
        /// result and the lock is cleared. After 10 failed attempts onComplete gets MAX_RETRIES and
        /// a null reference.
        /// </summary>
        private IEnumerator RunJsonTransactionCR(Func<string, string> func, Action<IDatabaseReference, DatabaseError> onComplete)
        {
            string pathKey = this.Path.ToString().Replace('/', ':');

            IDatabaseReference lockRef = Database.GetInst(this.AppInst).RootReference.Child("restimpl/locks").Child(pathKey);

            bool callbackHandled = false;
            for(int itr = 0; itr < 10; itr++)
            {
                bool working = true;

                lockRef.SetJsonValue(ServerValue.TimestampJson, delegate (IDatabaseReference lockref, DatabaseError lockerror)
                {
                    if (lockerror == null)
                    {
                        this.SingleValueChange(delegate (IDataSnapshot snapshot, DatabaseError error)
                        {
                            if (error == null)
                            {
                                this.SetJsonValue(func(snapshot.JsonValue), delegate (IDatabaseReference setref, DatabaseError seterror)
                                {
                                    lockRef.SetJsonValue("null", null);  // fire and forget
                                    callbackHandled = true;
                                    working = false;
                                    if (onComplete != null) { onComplete(setref, seterror); }
                                });
                            }
                            else
                            {
                                working = false;
                            }

                        });
                    }
                    else
                    {
                        working = false;
                    }
                });

                // The callbacks only set working to false, so the coroutine checks it once per
                // frame until the current attempt has finished.
                while (working)
                {
                    yield return null;
                }

                if(callbackHandled)
                {
                    break;
                }

                yield return new UnityEngine.WaitForSeconds(0.1f);
            }

            if((callbackHandled == false) && (onComplete != null))
            {
                onComplete(null, new DatabaseError(DatabaseError.Codes.MAX_RETRIES, "Max Retries", "Max Retries"));
            }
        }

        /// <summary>
        /// Keys are escaped and quoted, but values are inserted as given, so they must already be
        /// JSON. The pairs score→5 and name→"Al" give {"score":5,"name":"Al"}, and an empty
        /// dictionary gives {}.
        /// </summary>
        private static string MakePatchJson(System.Collections.Generic.IDictionary<string, string> children)
        {
            StringBuilder b = new StringBuilder();
            b.Append('{');
            bool first = true;
            foreach (var kv in children)
            {
                if (first) { first = false; } else { b.Append(','); }
                b.Append('"');
                b.Append(JsonSafeString(kv.Key));
                b.Append("\":");
                b.Append(kv.Value);
            }
            b.Append('}');
            return b.ToString();
        }

        private static string JsonSafeString(string str)
        {
            // Backslashes are doubled before quotes are escaped; the other order would also double
            // the backslash just added for each quote. For example, a"b becomes a\"b.
            str = str.Replace("\\", "\\\\");
            str = str.Replace("\"", "\\\"");
            return str;
        }
    }
}
