/*
 * Finds a working base URL for a server by sending HEAD requests, first over HTTPS on port 443 and
 * then over HTTP on port 8080, and returns the first URL that answers. If neither answers, the
 * HTTPS URL is still returned. Before probing, a process-wide certificate callback is installed
 * that accepts only certificates without policy errors.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace talvivia.utils
{
    public class ServerHTTPConfig
    {
        private static string RootURLSSL = "https://{0}:443/{1}";
        private static string RootURLNoSSL = "http://{0}:8080/{1}";

        public static string GetExactURL(string pServerIP, string pPath)
        {
            return DeterminePath(pServerIP, pPath, RootURLSSL, RootURLNoSSL);
        }

        public static string GetStemURL(string pServerIP, string pStem)
        {
            // The stem form appends a slash after the path, so a stem of svc makes the URL end in
            // /svc/.
            string lSSLExactUrlBase = RootURLSSL + "/";
            string lNoSSLExactUrlBase = RootURLNoSSL + "/";

            return DeterminePath(pServerIP, pStem, lSSLExactUrlBase, lNoSSLExactUrlBase);
        }

        private static string DeterminePath(string pServerIP, string pPath, string pBaseSSL, string pBaseNoSSL)
        {
            // This assignment replaces the callback for every later HTTPS request in the process,
            // not only for these probes.
            ServicePointManager.ServerCertificateValidationCallback
            = new RemoteCertificateValidationCallback(ValidateRemoteCertificate);

            string lPath = pPath;
            if ((lPath == null) || (lPath.Length == 0))
                lPath = "";

            // first try ssl
            string lTestSSLUrl = string.Format(pBaseSSL, pServerIP, pPath);
            Logger.Instance.Info("Attempting: " + lTestSSLUrl);
            bool lSSLSuccess = AttemptConnection(lTestSSLUrl);
            if (lSSLSuccess)
            {
                return lTestSSLUrl;
            }

            // then try no ssl
            string lTestNoSSLUrl = string.Format(pBaseNoSSL, pServerIP, pPath);
            Logger.Instance.Info("Attempting: " + lTestNoSSLUrl);
            bool lNoSSLSuccess = AttemptConnection(lTestNoSSLUrl);
            if (lNoSSLSuccess)
            {
                return lTestNoSSLUrl;
            }

            // Neither probe answered, so the HTTPS form is returned without having been confirmed.
            return lTestSSLUrl;
        }

        // return TRUE if url responds to a HEAD request
        private static bool AttemptConnection(string pUri)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pUri);
                req.Method = "HEAD";
                req.KeepAlive = false;
                req.Proxy = null; // do not inherit the default proxy
                // Each probe waits at most 3000 ms, so a server that answers neither way costs up
                // to about six seconds before the fallback.
                req.Timeout = 3000; // 3 second timeout

                // ResponseUri is the address after any redirects, so a server that redirects to
                // /tweb/ is refused even though it answered.
                using (var response = (HttpWebResponse)req.GetResponse())
                {
                    // reject if response path is /tweb/
                    if (response.ResponseUri.AbsolutePath.Equals("/tweb/"))
                    {
                        Logger.Instance.Error("Connection to " + pUri + " returned /tweb/, rejecting connection.");
                        return false;
                    }
                    return true;
                }
            }
            catch (WebException)
            {
                // Only WebException is caught. Other exceptions, such as a malformed URI from
                // WebRequest.Create, reach the caller.
                Logger.Instance.Error("Failed to connect to RMS Server at " + pUri);
                return false;
            }
        }

        private static bool ValidateRemoteCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
