using System;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// Names the game whose details page the client is to open.
    /// </summary>
    public class OpenDetailsPageArgs : EventArgs
    {
        public OpenDetailsPageArgs(string packageName)
        {
            PackageName = packageName;
        }

        public string PackageName { get; }
    }
}
