using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using EvFirebase;
using EvFirebase.MiniJSON;


namespace _FirebaseImpl
{
	/// <summary>
	/// Wraps a parsed JSON value. Objects are IDictionary, and null means the location has no data.
	/// </summary>
	public class DataSnapshot : IDataSnapshot
	{
		public DataSnapshot(string key, object jsonObject)
		{
			Key = key;
			this.jsonObject = jsonObject;
		}
		
		public bool Exists { get { return jsonObject != null; } }
		public string Key { get; private set; }
		
		/// <summary>
		/// Empty for non-dictionary values. Keys are cast to string, so a non-string key throws.
		/// </summary>
		public IEnumerable<IDataSnapshot> Children
		{
			get
			{
				IDictionary tbl = jsonObject as IDictionary;
				if (tbl != null)
				{
					foreach (DictionaryEntry entry in tbl)
					{
						yield return new DataSnapshot ((string)entry.Key, entry.Value);
					}
				}
			}
		}
		
		public long ChildCount
		{
			get
			{
				IDictionary tbl = jsonObject as IDictionary;
				return tbl == null ? 0 : tbl.Count;
			}
		}
		
		public string JsonValue
		{
			get { return Json.Serialize(jsonObject); }
		}
		
		/// <summary>
		/// Every entry of dbPath.Parts must name a nested dictionary. Then dbPath.Key must exist in
		/// the last one. Any missing step returns false.
		/// </summary>
		public bool HasChild(string path)
		{
			IDictionary subTable = jsonObject as IDictionary;
			if (subTable == null) {
                return false;
            }
			
			// along the hierarchy
			DatabasePath dbPath = DatabasePath.For(path);
			foreach (string key in dbPath.Parts)
			{
				if (subTable.Contains(key))
				{
					// downgrade to child dictionary
					subTable = subTable[key] as IDictionary;
                    if (subTable == null) {
                        return false;
                    }
				}
				else {
                    return false;
                }
			}

            return subTable.Contains(dbPath.Key);
		}

        /// <summary>
        /// Plain cast with no conversion. T must match the stored runtime type exactly, and a null
        /// value with a value-type T throws.
        /// </summary>
        public T GetValue<T>()
        {
            // During static linking, it seems we can't convert object to generic type T directly and use the return type of (T). So we do the convert here.
            return (T)jsonObject;
        }

        private object jsonObject;
	}
}
