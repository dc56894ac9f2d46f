namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// Win32 constants passed to the native method wrappers.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// GetAncestor flags: which ancestor of a window to return.
        /// </summary>
        public enum GA : uint
        {
            /// <summary>The parent window (not the owner).</summary>
            PARENT = 1,

            /// <summary>The root window, by walking the chain of parents.</summary>
            ROOT = 2,

            /// <summary>The owned root window, by walking parents and owners.</summary>
            ROOTOWNER = 3,
        }
    }
}
