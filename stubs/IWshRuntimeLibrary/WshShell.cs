// Stand-in for the Windows Script Host Object Model (IWshRuntimeLibrary, a COM library that is
// not served here). It holds only what talviviautils calls: WshShell.SpecialFolders.Item, which
// resolves the special folder names through Environment.GetFolderPath.
using System;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public WshCollection SpecialFolders
        {
            get { return new WshCollection(); }
        }
    }

    public class WshCollection
    {
        public object Item(ref object pIndex)
        {
            switch (pIndex as string)
            {
                case "AllUsersDesktop":
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                case "AllUsersStartMenu":
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
                default:
                    return string.Empty;
            }
        }
    }
}
