using System;

namespace AirCatch
{
    // A user folder: mail to its name's address is filed into it.
    public class Folder
    {
        public string Name;
        // "*", or the senders (the part of their address before '@') that may file into it.
        public string Permission = "*";
        public bool UseSubFolder;
        public string SubFolderName = "";
        // 1 for a configured folder, 2 and 3 for its subfolders.
        public int Level = 1;

        public Folder Copy()
        {
            try
            {
                return (Folder)MemberwiseClone();
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("Folder:Copy : " + ex.Message);
            }
            return null;
        }
    }
}
