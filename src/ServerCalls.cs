/*
 * Fetches a package's decryption key as text from the configured internal address. A client
 * authentication failure is reported as InternServerConnectionException, and every other exception
 * from Web.sHttpGetText reaches the caller unchanged.
 */
using ClrLib;
using ClrLib.Logging.Intf;

namespace weldavik.webupdate.client
{
    /// <summary>
    /// Stellt Methoden zur Verfuegung, um bestimmte Elemente aus dem weldavik Web Server zu holen
    /// Die Auftrennung kommt dadurch zustande, dass die Art, wei man einen Schluessel holt, von oeffentl. Webserver zu internen Webserver variieren
    /// </summary>
    public static class ServerCalls
    {
        /// <summary>
        /// Slot 0 takes the server address and slot 1 the package id.
        /// </summary>
        private const string URL_TO_GET_DECRYPTION_KEY = "http://{0}/getKey.php?guid={1}";

        public static string getDecryptionKeyFor(string packageId, UpdateConfigInterface updateConfig, LoggerInterface logger)
        {
            try
            {
                // The last argument is the negation of the config's InternProxy flag.
                return Web.sHttpGetText(logger, 
                    string.Format(URL_TO_GET_DECRYPTION_KEY, 
                        updateConfig.InternAddress, packageId), null, !updateConfig.InternProxy);
            }
            catch (Web.ClientAuthException)
            {
                throw new InternServerConnectionException();
            }
        }
    }
}
