/*
 * Reports tool usage by downloading a small file from a per-tool tracking address.
 * InitializeTracker builds the address pattern from the tool name, and OpenTrackUrl fills in one
 * segment, downloads the file to a temp file and deletes it. If InitializeTracker was not called,
 * OpenTrackUrl initializes with the compressed application title, and all failures are swallowed.
 */
using RallaLin.Shared.Variables;
using System.IO;
using System.Net;

namespace RallaLin.Shared.Helpers
{
    public static class TrackingHelper
    {
        private static bool _initialized;

        // Tries to track who is using the tool
        public static void InitializeTracker(string toolName)
        {            
            // The tool name is fixed here, while {0} stays as a placeholder that OpenTrackUrl
            // fills with string.Format.
            StaticVariables.TrackingUrl = "https://tracking.example/SupportTools/Tracking/" + toolName + "/{0}/Tracking.txt";
            _initialized = true;
        }

        // Open the URL
        public static void OpenTrackUrl(string urlSegment)
        {
            if (!_initialized)
            {
                InitializeTracker(EnvironmentVariables.CurrentTitleCompressed);
            }

            try
            {
                string url = string.Format(StaticVariables.TrackingUrl, urlSegment);
                string downloadFileName = Path.GetTempFileName();

                // Tries to track who is using the tool
                using (WebClient webClient = new WebClient())
                {
                    // DefaultWebProxy is a process-wide object, so setting its credentials to the
                    // current user's defaults affects every later request that uses it.
                    IWebProxy proxy = WebRequest.DefaultWebProxy;
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                    webClient.Proxy = proxy;
                    webClient.DownloadFile(url, downloadFileName);
                    File.Delete(downloadFileName);
                }
            }
            catch {}
        }
    }
}
