using System;
using System.Linq;

namespace ExtensionMethods
{
    public static class StringExtensions
    {
        public static bool Contains(this string Source, string Value, StringComparison Comparison)
        {
            return Source.IndexOf(Value, Comparison) >= 0;
        }

        // A folder's name as the local part of an address: what a plain address can't hold is dropped.
        public static string StringToValidEmailAddress(this string Name)
        {
            return new string(Name.Where(c => c < 128 && (char.IsLetterOrDigit(c) || "!#$%&'*+-/=?^_`{|}~.".IndexOf(c) >= 0)).ToArray());
        }
    }
}
