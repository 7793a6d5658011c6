/*
 * Collects writes meant for disconnect in one static UpdatableJsonValue shared by all instances
 * and apps, and ApplyChanges later sends them as a single root PATCH. Nothing is sent when a
 * change is recorded, so every callback fires at once with a null error.
 */
using System;
using EvFirebase;


namespace _FirebaseImpl.REST
{
    public class OnDisconnect : IOnDisconnect
    {
        private DatabaseReference reference;

        public OnDisconnect(DatabaseReference reference)
        {
            this.reference = reference;
        }

        public void Cancel(Action<IDatabaseReference, DatabaseError> onComplete = null) 
        {
            changes.Remove(this.reference.Path.ToString());

            if(onComplete != null) { onComplete(this.reference, null); }

        }

        public void SetJsonValue(string json, Action<IDatabaseReference, DatabaseError> onComplete = null)
        {
            changes.UpdateWithJson(this.reference.Path.ToString(), json);
            if(onComplete != null) { onComplete(this.reference, null); }
        }

        public void RemoveValue(Action<IDatabaseReference, DatabaseError> onComplete = null)
        {
            changes.UpdateWithValue(this.reference.Path.ToString(), null);
            if (onComplete != null) { onComplete(this.reference, null); }
        }

        public void UpdateJsonChildren(System.Collections.Generic.IDictionary<string, string> children, Action<IDatabaseReference, DatabaseError> onComplete = null)
        {
            foreach (var kv in children)
            {
                // Each child is recorded as its own set under this path, so its value replaces
                // only that child.
                this.reference.Child(kv.Key).OnDisconnect.SetJsonValue(kv.Value, null);
            }
            if (onComplete != null) { onComplete(this.reference, null); }
        }

        public static void ApplyChanges(Action<bool> onComplete, App app)
        {

            // When ChildJsonValues is null, no request is sent and onComplete is not called.
            // Otherwise the changes are sent at once, bypassing RequestQueue, and then cleared.
            var children = changes.ChildJsonValues;
            if(children != null)
            {
                ((DatabaseReference)Database.GetInst(app).RootReference).UpdateJsonChildrenNow(children);
                changes.Value = null;
                if(onComplete != null) { onComplete(true); }
            }
        }

        private static UpdatableJsonValue changes = new UpdatableJsonValue();
        
    }
}
