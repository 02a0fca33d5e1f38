// Stand-in of the maker's library ClrLib: HTTP calls to the update servers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ClrLib.Logging.Intf;
using LocalizationClr;

namespace ClrLib
{
    public static class Web
    {
        /// <summary>An answer 401 or 403.</summary>
        public class ClientAuthException : WebException
        {
            public ClientAuthException(string message) : base(message) { }
        }

        /// <summary>An answer 407.</summary>
        public class ProxyAuthException : WebException
        {
            public ProxyAuthException(string message) : base(message) { }
        }

        /// <summary>No server could deliver a download.</summary>
        public class ConnectionLostException : WebException
        {
            public ConnectionLostException(string message) : base(message) { }
        }

        /// <summary>Milliseconds a request may take.</summary>
        public static int iTimeOut = 30000;

        /// <summary>Servers that did not answer; the calls that take a list of servers pass them over.</summary>
        public static List<string> UnreachableServers = new List<string>();

        public static string sHttpGetText(LoggerInterface logger, string url)
        {
            return sHttpGetText(logger, url, null, false);
        }

        /// <summary>
        /// GETs url with the parameters as its query string and returns the answer's text.
        /// </summary>
        public static string sHttpGetText(LoggerInterface logger, string url, Hashtable parameters, bool withoutProxy)
        {
            if (parameters != null && parameters.Count > 0)
            {
                url += (url.Contains("?") ? "&" : "?") + string.Join("&", parameters.Keys.Cast<object>().Select(key =>
                    Uri.EscapeDataString(key.ToString()) + "=" + Uri.EscapeDataString(Convert.ToString(parameters[key]))));
            }
            HttpWebRequest request = CreateRequest(url, withoutProxy);
            return ReadAnswer(logger, request);
        }

        /// <summary>
        /// Asks url/page on each reachable server in turn and returns the first answer.
        /// </summary>
        public static string sHttpGetText(LoggerInterface logger, ref List<string> urls, string page, ref Hashtable parameters)
        {
            Hashtable query = parameters;
            return FirstAnswering(logger, urls, url => sHttpGetText(logger, url + "/" + page, query, false));
        }

        /// <summary>
        /// POSTs body to url/page on the first reachable server that takes it and returns its answer.
        /// </summary>
        public static string sHttpPost(LoggerInterface logger, List<string> urls, string page, string body)
        {
            return FirstAnswering(logger, urls, url =>
            {
                HttpWebRequest request = CreateRequest(url + "/" + page, false);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                return ReadAnswer(logger, request);
            });
        }

        /// <summary>
        /// Downloads url/relativePath into destination from the first reachable server, reporting
        /// progress. A server that fails is marked unreachable; when all fail, ConnectionLostException.
        /// </summary>
        public static void GetBinaryViaHttp(List<string> urls, string relativePath, string destination,
            DownloadProgressChangedEventHandler progress, LoggerInterface logger)
        {
            foreach (string url in urls.Where(u => !UnreachableServers.Contains(u)).ToList())
            {
                try
                {
                    using (var client = new WebClient())
                    using (var done = new ManualResetEvent(false))
                    {
                        Exception error = null;
                        client.DownloadProgressChanged += progress;
                        client.DownloadFileCompleted += (sender, e) => { error = e.Error; done.Set(); };
                        client.DownloadFileAsync(new Uri(url + "/" + relativePath), destination);
                        done.WaitOne();
                        if (error != null)
                        {
                            throw error;
                        }
                    }
                    return;
                }
                catch (Exception e)
                {
                    logger.Error("Download of " + url + "/" + relativePath + " failed: " + e.Message);
                    UnreachableServers.Add(url);
                }
            }
            throw new ConnectionLostException("No server delivered " + relativePath);
        }

        /// <summary>
        /// Checks that the servers answer page; those that don't are marked unreachable. WebException
        /// when none answers.
        /// </summary>
        public static void vInitInternetConnection(LoggerInterface logger, IFileSystem fileSystem, ILocalizationWrapper localization,
            List<string> urls, string page, string iniPath, bool silent)
        {
            foreach (string url in urls)
            {
                try
                {
                    sHttpGetText(logger, url + "/" + page);
                }
                catch (WebException e)
                {
                    logger.Warn("Server unreachable: " + url + " (" + e.Message + ")");
                    if (!UnreachableServers.Contains(url))
                    {
                        UnreachableServers.Add(url);
                    }
                }
            }
            if (urls.All(UnreachableServers.Contains))
            {
                throw new WebException("No update server answers");
            }
        }

        /// <summary>
        /// Puts all servers but the first in a random order.
        /// </summary>
        public static void vShuffleAllButFirst(ref List<string> urls)
        {
            var random = new Random();
            for (int i = urls.Count - 1; i > 1; i--)
            {
                int j = random.Next(1, i + 1);
                string swap = urls[i];
                urls[i] = urls[j];
                urls[j] = swap;
            }
        }

        private static string FirstAnswering(LoggerInterface logger, List<string> urls, Func<string, string> call)
        {
            WebException last = new WebException("No update server answers");
            foreach (string url in urls.Where(u => !UnreachableServers.Contains(u)).ToList())
            {
                try
                {
                    return call(url);
                }
                catch (WebException e)
                {
                    logger.Warn("Server failed: " + url + " (" + e.Message + ")");
                    last = e;
                }
            }
            throw last;
        }

        private static HttpWebRequest CreateRequest(string url, bool withoutProxy)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = iTimeOut;
            if (withoutProxy)
            {
                request.Proxy = null;
            }
            return request;
        }

        private static string ReadAnswer(LoggerInterface logger, HttpWebRequest request)
        {
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException e)
            {
                var status = (e.Response as HttpWebResponse)?.StatusCode;
                logger.Error(request.RequestUri + ": " + e.Message);
                if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
                {
                    throw new ClientAuthException(e.Message);
                }
                if (status == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    throw new ProxyAuthException(e.Message);
                }
                throw;
            }
        }
    }
}
