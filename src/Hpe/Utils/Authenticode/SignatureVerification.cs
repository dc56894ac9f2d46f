using System;
using System.Runtime.InteropServices;

namespace Google.Hpe.Utils.Authenticode
{
    /// <summary>
    /// Checks a file's Authenticode signature with WinVerifyTrust (the generic verify action):
    /// the file must carry a valid signature that chains to a trusted root, with no user
    /// interface shown and revocation checked along the whole chain.
    /// </summary>
    public static class SignatureVerification
    {
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeWholeChain = 1;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionVerify = 1;
        private const uint WtdStateActionClose = 2;
        private const int TrustENoSignature = unchecked((int)0x800B0100);
        private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
        private const int TrustEProviderUnknown = unchecked((int)0x800B0001);

        private static readonly Guid _genericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// The outcome of a verification.
        /// </summary>
        public enum Result
        {
            /// <summary>The signature is valid and trusted.</summary>
            Success,

            /// <summary>The file carries no signature.</summary>
            NotSigned,

            /// <summary>The signature is invalid, untrusted or revoked, or the file can't be read.</summary>
            Failed,
        }

        public static Result VerifyAuthenticodeSignature(string filePath)
        {
            Require.NotEmpty(filePath);
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = filePath,
            };
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WtdUiNone,
                    fdwRevocationChecks = WtdRevokeWholeChain,
                    dwUnionChoice = WtdChoiceFile,
                    pFile = fileInfoPtr,
                    dwStateAction = WtdStateActionVerify,
                };
                Guid action = _genericVerifyV2;
                int status = NativeMethods.WinVerifyTrust(new IntPtr(-1), ref action, ref data);

                // The verify step leaves state behind that must be released with a close call.
                data.dwStateAction = WtdStateActionClose;
                NativeMethods.WinVerifyTrust(new IntPtr(-1), ref action, ref data);

                return status switch
                {
                    0 => Result.Success,
                    TrustENoSignature or TrustESubjectFormUnknown or TrustEProviderUnknown => Result.NotSigned,
                    _ => Result.Failed,
                };
            }
            finally
            {
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;

            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        private static class NativeMethods
        {
            [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
            public static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);
        }
    }
}
