namespace Flow.Core
{
    /// <summary>
    /// Names and bits that the follower and the audio service agree on.
    /// </summary>
    public static class GlobalDefinitions
    {
        /// <summary>
        /// Key under HKLM that holds the shared values: ModeStatus, SspStatus, IbnrStatus,
        /// MicStatus, UtilStatus and FollowerAppToClose.
        /// </summary>
        public const string AppSyncKey = @"SOFTWARE\Flow\AppSync";

        /// <summary>
        /// ORed into a stored mode when the user chose it, so the service keeps it rather than
        /// choosing one of its own.
        /// </summary>
        public const int OutputOvrdBit = 0x100;
    }
}
