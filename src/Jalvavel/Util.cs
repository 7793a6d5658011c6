// Small helpers shared by the registration steps and Ozobase.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Jalvavel
{
    public static class Util
    {
        private static readonly Regex emailTest = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        /// <summary>Accepts anything shaped like name@host.domain, without stricter rules.</summary>
        public static bool LiberalEmailTest(string email)
        {
            return !string.IsNullOrEmpty(email) && emailTest.IsMatch(email.Trim());
        }

        public static T[] ToArray<T>(IEnumerable<T> items) { return items.ToArray(); }

        public static IEnumerable<T> Combine<T>(IEnumerable<T> first, IEnumerable<T> second) { return first.Concat(second); }

        /// <summary>Appends the items joined by the separator.</summary>
        public static StringBuilder Append(this StringBuilder sb, IEnumerable<string> items, string separator)
        {
            return sb.AppendJoin(separator, items);
        }
    }
}
