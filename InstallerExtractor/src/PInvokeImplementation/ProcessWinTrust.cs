/*
 * Verifies a file's embedded signature. A file info structure is copied into unmanaged memory, and
 * WinVerifyTrust receives a WinTrustData that points at it; the code is logged and wrapped in a
 * VerifyTrustResult.
 */
using System;
using System.Runtime.InteropServices;
using InstallerExtractor.PInvokeImplementation.Definitions.WinTrust;

namespace InstallerExtractor.PInvokeImplementation
{
    /// <summary>
    /// Checks the embedded Authenticode signature of a file through WinVerifyTrust.
    /// </summary>
    internal static class ProcessWinTrust
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, WinTrustData data);

        public static VerifyTrustResult VerifyEmbeddedSignature(string fileName, bool checkRevocation)
        {
            var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(new WinTrustFileInfo(fileName), filePointer, false);
                var code = WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, new WinTrustData(filePointer, checkRevocation));
                // The code is logged as eight hex digits, so 0 appears as 0x00000000.
                LogWrapper.WriteLine($"WinVerifyTrust {fileName}: 0x{code:X8}");
                return new VerifyTrustResult(code);
            }
            finally
            {
                // DestroyStructure frees the unmanaged copy of the path string made by
                // StructureToPtr; FreeHGlobal then frees the block, even when the call threw.
                Marshal.DestroyStructure(filePointer, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(filePointer);
            }
        }
    }
}
