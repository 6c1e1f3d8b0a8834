using System.Linq;

namespace ExtensionMethods
{
    public static class StringExtensions
    {
        // A folder's name as the local part of an address: what a plain address can't hold is dropped.
        public static string StringToValidEmailAddress(this string Name)
        {
            return new string(Name.Where(c => c < 128 && (char.IsLetterOrDigit(c) || "!#$%&'*+-/=?^_`{|}~.".IndexOf(c) >= 0)).ToArray());
        }
    }
}
