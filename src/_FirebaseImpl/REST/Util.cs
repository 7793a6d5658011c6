// Small collection helpers of the REST back end.
using System.Collections.Generic;
using System.Linq;

namespace _FirebaseImpl.REST
{
    public static class Util
    {
        /// <summary>A copy of dict with key set to value; dict is left unchanged.</summary>
        public static IDictionary<string, string> DictPlus(IDictionary<string, string> dict, string key, string value)
        {
            var result = new Dictionary<string, string>(dict);
            result[key] = value;
            return result;
        }

        /// <summary>The items not in others.</summary>
        public static IEnumerable<T> Except<T>(IEnumerable<T> items, ICollection<T> others)
        {
            return items.Where(item => !others.Contains(item)).ToList();
        }

        /// <summary>The items also in others.</summary>
        public static IEnumerable<T> Intersect<T>(IEnumerable<T> items, ICollection<T> others)
        {
            return items.Where(others.Contains).ToList();
        }
    }
}
