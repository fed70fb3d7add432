namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Both URLs are built from ServerUrl. The environment variable is read once, when the class
    /// initialises.
    /// </summary>
    public static class AppConfig
    {
        // Base Server URL
        // Update this value if the server moves; CAPTAIN_SERVER_URL, when set, takes its place
        public static string ServerUrl = System.Environment.GetEnvironmentVariable("CAPTAIN_SERVER_URL") ?? "http://203.0.113.10:5000";

        /// <summary>
        /// Gets the URL for the EPM API
        /// </summary>
        public static string GetApiUrl()
        {
            return $"{ServerUrl}/api";
        }

        /// <summary>
        /// Gets the URL for the Analytics API
        /// </summary>
        public static string GetAnalyticsUrl()
        {
            return $"{ServerUrl}/api/analytics";
        }
    }
}
