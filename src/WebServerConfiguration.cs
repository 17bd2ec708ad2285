namespace Configuration
{
    public static class WebServerConfiguration
    {
        /// <summary>
        /// The folder the pages are served from, set at start.
        /// </summary>
        public static string WebRoot;

        /// <summary>
        /// Joins with a backslash, the processor's separator, which the callers cut at.
        /// </summary>
        public static string GetRelativeAddress(string relative)
        {
            return WebRoot + "\\" + relative;
        }
    }
}
