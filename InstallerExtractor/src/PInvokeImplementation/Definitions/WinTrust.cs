/*
 * Describes the memory layouts that WinVerifyTrust reads and wraps its answer. WinTrustFileInfo
 * names the file. WinTrustData points at that file info and sets the user interface and revocation
 * choices. VerifyTrustResult holds the returned code.
 */
using System;
using System.Runtime.InteropServices;

namespace InstallerExtractor.PInvokeImplementation.Definitions.WinTrust
{
    /// <summary>
    /// The answer of WinVerifyTrust: 0 means the file is signed and trusted.
    /// </summary>
    internal sealed class VerifyTrustResult
    {
        public VerifyTrustResult(int code)
        {
            Code = code;
        }

        public int Code { get; }

        /// <summary>
        /// Any nonzero code counts as not confirmed.
        /// </summary>
        public bool RunConfirmed => Code == 0;
    }

    /// <summary>
    /// WINTRUST_FILE_INFO
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal sealed class WinTrustFileInfo
    {
        /// <summary>
        /// Sequential layout marshals fields in declaration order, so these fields must keep their
        /// order and count; only the marshaller reads them.
        /// </summary>
        private readonly uint _structSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
        private readonly string _filePath;
        private readonly IntPtr _file = IntPtr.Zero;
        private readonly IntPtr _knownSubject = IntPtr.Zero;

        public WinTrustFileInfo(string filePath)
        {
            _filePath = filePath;
        }
    }

    /// <summary>
    /// WINTRUST_DATA for one file, without a user interface.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal sealed class WinTrustData
    {
        private const uint UiNone = 2;
        private const uint RevokeNone = 0;
        private const uint RevokeWholeChain = 1;
        private const uint ChoiceFile = 1;

        /// <summary>
        /// The size is measured on the class itself, so the structure reports its own marshalled
        /// size.
        /// </summary>
        private readonly uint _structSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
        private readonly IntPtr _policyCallbackData = IntPtr.Zero;
        private readonly IntPtr _sipClientData = IntPtr.Zero;
        private readonly uint _uiChoice = UiNone;
        private readonly uint _revocationChecks;
        private readonly uint _unionChoice = ChoiceFile;
        /// <summary>
        /// Must point at an unmanaged WinTrustFileInfo that stays allocated for the whole call.
        /// </summary>
        private readonly IntPtr _fileInfo;
        private readonly uint _stateAction = 0;
        private readonly IntPtr _stateData = IntPtr.Zero;
        private readonly IntPtr _urlReference = IntPtr.Zero;
        private readonly uint _providerFlags = 0;
        private readonly uint _uiContext = 0;
        private readonly IntPtr _signatureSettings = IntPtr.Zero;

        public WinTrustData(IntPtr fileInfo, bool checkRevocation)
        {
            _fileInfo = fileInfo;
            // Revocation is checked for the whole chain only when checkRevocation is true.
            _revocationChecks = checkRevocation ? RevokeWholeChain : RevokeNone;
        }
    }
}
