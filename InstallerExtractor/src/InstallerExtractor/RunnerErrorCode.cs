namespace InstallerExtractor
{
    /// <summary>
    /// Exit codes of the failed launch checks.
    /// </summary>
    internal enum RunnerErrorCode
    {
        NotEnough = ReturnCodes.NotEnoughMemory,
        DotNet = ReturnCodes.SxSAssemblyNotFound,
        NoRights = ReturnCodes.CustomErrorNoRights,
        InvalidCert = ReturnCodes.InvalidExeSignature,
        ProductInstall = ReturnCodes.AlreadyExists
    }
}
