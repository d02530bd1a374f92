/*
 * Checks whether a file carries a valid Authenticode signature by calling WinVerifyTrust through
 * P/Invoke, and reports the outcome as a bool plus a status text. The file-info struct is copied
 * into unmanaged memory and the trust-data struct points at that copy; the copy is released once
 * the native call returns or throws.
 */
using System.Runtime.InteropServices;

namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    /// <summary>
    /// Authenticode check of a signed file (WinVerifyTrust). Off Windows no check is possible, and the
    /// file is reported as not verified.
    /// </summary>
    public static class FileSignatureHelper
    {
        /// <summary>
        /// A readonly field cannot be passed by reference, so each call copies this into a local
        /// before the native call.
        /// </summary>
        private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        public static bool VerifyEmbeddedSignature(string filePath, out string status)
        {
            if (!File.Exists(filePath))
            {
                status = "File not found";
                return false;
            }

            if (!OperatingSystem.IsWindows())
            {
                status = "Not verified: Authenticode verification needs Windows";
                return false;
            }

            // cbStruct holds the marshalled size so the native side can tell which layout it was
            // given; hFile and pgKnownSubject stay zero, so the file is named only by its path.
            var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = filePath };
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = 2, // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = fileInfoPtr,
                    dwStateAction = 0,
                    dwProvFlags = 0x1000 // WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                Guid action = WintrustActionGenericVerifyV2;
                // Only zero counts as valid; any other result is reported as eight hex digits, so
                // -1 gives "0xFFFFFFFF".
                int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                status = result == 0 ? "Valid" : $"0x{result:X8}";
                return result == 0;
            }
            finally
            {
                // Frees the unmanaged copy of the path string that StructureToPtr made; it has to
                // run before the block holding the struct is freed.
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Both structs use sequential layout with Unicode strings so that their fields match the
        /// native structures in order; reordering, adding or removing a field breaks the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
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
    }
}
