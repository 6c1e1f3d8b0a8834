using System.Linq;
using Microsoft.Win32;




namespace CodeValidator
{
    public class LiteFunctions
    {
        /// <summary>
        /// Only 120 and 121 count as lite codes; keep this list in step with returnDataLinkTypes.
        /// </summary>
        public static bool isLiteCode(int productCode)
        {
            if ( productCode == 120 || 
                productCode == 121)
               return true;
            else
               return false;
        }

        // This is a simple function to return an array of strings, the full data link list,
        // from a code
        public static string[] returnDataLinkTypes(int productCode)
        {
           if (productCode == 120)
              return new string[2] { "Exchange", "SharePoint" };
           else if (productCode == 121)
              return new string[1] { "SpeedyScan" };

           // Any other code yields null, so callers must check before indexing.
           return null;
        }
    }
}
