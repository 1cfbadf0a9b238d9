namespace BW_CE30_DS_V0._0._0
{
    /// <summary>
    /// Global state shared by the windows and the acquirer
    /// </summary>
    public static class WinLanguage
    {
        public enum LanguageType
        {
            Chinese,
            English
        }

        /// <summary>
        /// The window opens in Chinese, its language button reading "EN".
        /// </summary>
        public static LanguageType CurrentLanguage = LanguageType.Chinese;

        /// <summary>
        /// While true the acquirer parses no frames, so the reply byte of a command stays in the
        /// buffer for CheckResponse.
        /// </summary>
        public static volatile bool IsCheckingResponse = false;

        /// <summary>
        /// The last start command, sent again after a calibration.
        /// </summary>
        public static byte[] CMDSent;
    }
}
