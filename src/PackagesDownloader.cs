/*
 * Downloads and decrypts the update packages listed under the Updates element of the server's XML
 * document into the configured update directory. Download first decrypts again the newest package
 * file already on disk. It then sums the sizes still to fetch into a DownloadPackagesStatistic
 * shared with the progress handler, and fetches each package not yet present. A lost connection
 * lets the user retry or quit. Decryption uses either a fixed key or one fetched per package from
 * the server, and a failed key fetch ends the application through ExitApplicationException.
 */
using ClrLib;
using ClrLib.Util;
using weldavik.core.log;
using weldavik.webupdate.client.entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;

namespace weldavik.webupdate.client
{
    /// <summary>
    /// <para>Downloads the packages mentioned in the <code>XmlDocument</code> sent from the server</para>
    /// <para>The packages are saved to fully qualified path-name on the client</para>
    /// </summary>
    public class PackagesDownloader
    {
        /// <summary>
        /// Server answer whose Updates children each describe one package; it may be null, which
        /// the lookup and size methods treat as nothing to do.
        /// </summary>
        private readonly XmlDocument m_updatesXml;
        private readonly UpdateConfigInterface m_updateConfig;

        private readonly ShowMessageCallbacks m_showMessageCallbacks;
        private readonly ProgressBarCallbacks m_progressBarCallbacks;
        private readonly ApplicationCallbacks m_applicationCallbacks;

        /// <summary>
        /// Created fresh in each DownloadAllNeededPackages run and fed both by the per-chunk
        /// progress handler and by each completed package.
        /// </summary>
        private DownloadPackagesStatistic m_statisticForDownloadingPackages;

        /// <summary>
        /// Starts one day in the past so that the first progress update already passes the
        /// one-second throttle and sets the label.
        /// </summary>
        private DateTime m_lastTimeLabelWasUpdated = DateTime.Today - TimeSpan.FromDays(1);

        private readonly weldavik.core.log.ILogger m_log;

        public PackagesDownloader(XmlDocument updatesXmlDocument, UpdateConfigInterface updateConfig,
            ShowMessageCallbacks showMessageCallbacks, ProgressBarCallbacks progressBarCallbacks, ApplicationCallbacks applicationCallbacks)
        {
            m_log = LogManager.GetLogger(GetType());

            m_updatesXml = updatesXmlDocument;
            m_updateConfig = updateConfig;

            m_showMessageCallbacks = showMessageCallbacks;
            m_progressBarCallbacks = progressBarCallbacks;
            m_applicationCallbacks = applicationCallbacks;

            // Later package paths come from getFQN with the same config and are written into this
            // directory, so it is created up front.
            if (!Directory.Exists(updateConfig.UpdateDir))
            {
                Directory.CreateDirectory(updateConfig.UpdateDir);
            }
        }

        public void Download(List<string> urls)
        {
            // The newest intact package file left from an earlier run is decrypted before any new
            // download starts.
            UpdatingLastAlreadyDownloadedPackage();
            DownloadAllNeededPackages(urls);

            Thread.Sleep(100);
        }

        private void UpdatingLastAlreadyDownloadedPackage()
        {
            UpdatePackage updatePackage = GetLastAlreadyDownloadedUpdatePackage();
            if (updatePackage == null)
                return;

            DecryptUpdatePackageFile(updatePackage);
        }

        /// <summary>
        /// Only .upd files are considered, and a file counts as intact when its length is within
        /// 100 bytes of the expected FileSize. Of several intact files the one with the latest
        /// LastWriteTime wins. For example, an expected 5000 bytes with 4950 on disk qualifies,
        /// while 4800 does not. A null document, no Updates element, or no intact file returns
        /// null.
        /// </summary>
        private UpdatePackage GetLastAlreadyDownloadedUpdatePackage()
        {
            if (m_updatesXml == null)
                return null;

            if (m_updatesXml.SelectNodes("Updates").Count == 0)
                return null;

            FileInfo lastDownloadedFileInfo = null;
            UpdatePackage lastDownloadedUpdatePackage = null;

            foreach (XmlNode update in m_updatesXml["Updates"].ChildNodes)
            {
                UpdatePackage updatePackage = new UpdatePackage(update, ".upd");
                FileInfo updatePackageFile = new FileInfo(updatePackage.getFQN(m_updateConfig));

                if (updatePackageFile.Exists && Math.Abs(updatePackageFile.Length - updatePackage.FileSize) < 100)
                {
                    if (lastDownloadedFileInfo == null || lastDownloadedFileInfo.LastWriteTime < updatePackageFile.LastWriteTime)
                    {
                        lastDownloadedFileInfo = updatePackageFile;
                        lastDownloadedUpdatePackage = updatePackage;
                    }
                }
            }

            return lastDownloadedUpdatePackage;
        }

        private void DownloadAllNeededPackages(List<string> urls)
        {
            m_progressBarCallbacks.SetLabel(m_updateConfig.Localization.Localize("Downloading_updates"));
            // The total must be known before the first chunk arrives, because the statistic's
            // percent and remaining time are relative to it.
            m_statisticForDownloadingPackages = new DownloadPackagesStatistic(CalculateTotalDownloadSize());

            foreach (XmlNode update in m_updatesXml["Updates"])
            {
                // Unlike the .upd lookups, the extension here comes from the config and the node,
                // so the already-downloaded check may look at a different file name.
                UpdatePackage updatePackage = new UpdatePackage(update, UpdatePackage.getExtension(m_updateConfig, update));

                m_log.Info("Downloading: " + updatePackage.Link);

                if (!updatePackage.IsAlreadyDownloaded(m_updateConfig))
                {
                    Download(updatePackage, urls);
                }
            }

            m_log.Info("Downloading complete");

            m_progressBarCallbacks.SetToComplete();
        }

        /// <summary>
        /// Loops on the same package while the user chooses Retry. Clearing Web.UnreachableServers
        /// lets the next attempt try servers that earlier failed. Any other choice exits and
        /// throws, which also leaves the foreach in DownloadAllNeededPackages, so later packages
        /// are skipped. After a successful fetch the file is decrypted, and only then is its size
        /// credited to the statistic.
        /// </summary>
        private void Download(UpdatePackage updatePackage, List<string> urls)
        {
            bool shouldTryAgain;
            do
            {
                shouldTryAgain = false;
                try
                {
                    Web.GetBinaryViaHttp(
                        urls, updatePackage.LinkWithoutServerName, updatePackage.getFQN(m_updateConfig),
                        new DownloadProgressChangedEventHandler(DownloadPieceOfPackage),
                        new ClrLibLogToWeldavikLogger(GetType()));
                }
                catch (Web.ConnectionLostException)
                {
                    if (m_showMessageCallbacks.ShowErrorWithAbortRetryIgnore(m_updateConfig.Localization.Localize("Connection_lost"), m_updateConfig.Localization.Localize("Error")) == System.Windows.Forms.DialogResult.Retry)
                    {
                        Web.UnreachableServers.Clear();
                        shouldTryAgain = true;
                    }
                    else
                    {
                        m_applicationCallbacks.Exit();
                        // Ends the other packages' downloads too.
                        throw new ExitApplicationException();
                    }
                }
            } while (shouldTryAgain);

            try
            {
                DecryptUpdatePackageFile(updatePackage);
            }
            catch (ExitApplicationException)
            {
                // A failed key fetch shuts the Windows Forms application down here as well, then
                // rethrows so the caller's loop stops too.
                System.Windows.Forms.Application.Exit();
                throw;
            }

            m_statisticForDownloadingPackages.PackageDownloadHasCompleted(updatePackage.FileSize);
        }

        /// <summary>
        /// A package with its own key gets it from the server, and every other package uses the one
        /// fixed key. Crypt.vDecryptFile then works on the file at the package's getFQN path.
        /// </summary>
        private void DecryptUpdatePackageFile(UpdatePackage updatePackage)
        {
            string decryptionKey = string.Empty;
            if (updatePackage.HasOwnDecryptionKey)
            {
                decryptionKey = TryToGetDecryptionKeyFromServer(updatePackage);

            }
            else
            {
                decryptionKey = "<DEFAULT_PACKAGE_KEY>";
            }
            Crypt.vDecryptFile(updatePackage.getFQN(m_updateConfig), decryptionKey);
        }

        /// <summary>
        /// Only a WebException is handled. It is logged and reported with an OK dialog, then the
        /// package file built from UpdateDir, Id and FileExtension is deleted. A failed delete is
        /// only logged, so ExitApplicationException is thrown in either case.
        /// </summary>
        private string TryToGetDecryptionKeyFromServer(UpdatePackage updatePackage)
        {
            try
            {
                return ServerCalls.getDecryptionKeyFor(updatePackage.Id, m_updateConfig, new ClrLibLogToWeldavikLogger(GetType()));
            }
            catch (WebException webException)
            {
                m_log.Error("WebUpdate: Could not connect to intern weldavik web service.", webException);
                m_showMessageCallbacks.ShowErrorWithOk("Could not connect to intern weldavik web service." + Environment.NewLine + "Are you connected to VPN?", "Intern web update error");
                try
                {
                    File.Delete(m_updateConfig.UpdateDir + "\\" + updatePackage.Id + updatePackage.FileExtension);
                }
                catch (Exception ex2)
                {
                    m_log.Error("Could not delete " + m_updateConfig.UpdateDir + "\\" + updatePackage.Id + updatePackage.FileExtension, ex2);
                }
                throw new ExitApplicationException();
            }
        }

        /// <summary>
        /// Sums FileSize over the .upd entries that are missing or differ from the expected size by
        /// more than 100 bytes. For example, expected sizes 3000 (absent) and 8000 (7990 on disk)
        /// give 3000. A null document or no Updates element gives 0.
        /// </summary>
        private long CalculateTotalDownloadSize()
        {
            if (m_updatesXml == null)
            {
                return 0;
            }
            if(m_updatesXml.SelectNodes("Updates").Count == 0)
            {
                return 0;
            }
            
            long size = 0;
            foreach (XmlNode update in m_updatesXml["Updates"].ChildNodes)
            {
                UpdatePackage updatePackage = new UpdatePackage(update, ".upd");
                FileInfo updatePackageFile = new FileInfo(updatePackage.getFQN(m_updateConfig));

                if (!updatePackageFile.Exists || (Math.Abs(updatePackageFile.Length - updatePackage.FileSize) > 100))
                {
                    size += updatePackage.FileSize;
                }
            }
            return size;
        }

        /// <summary>
        /// Raised by the web download for each received chunk. BytesReceived is handed to the
        /// statistic, and the display is refreshed from it.
        /// </summary>
        private void DownloadPieceOfPackage(object sender, DownloadProgressChangedEventArgs e)
        {
            m_statisticForDownloadingPackages.DownloadPieceOfPackage(e.BytesReceived);
            UpdateProgressBarAndLabel(m_statisticForDownloadingPackages);
        }

        private void UpdateProgressBarAndLabel(DownloadPackagesStatistic statistic)
        {
            // The bar value is updated on every chunk, while the label is rate-limited below.
            m_progressBarCallbacks.SetValue(statistic.Percent);

            // An infinite average speed is skipped, so no label is built from it.
            if (statistic.AverageDownloadSpeedInKilobytesPerSeconds < Double.PositiveInfinity)
            {
                string progressLabelText = CreateProgressLabelText(statistic);

                // At most one label change per second. With the last change at 10:00:00.5, a chunk
                // at 10:00:01.2 (0.7 s later) leaves the label alone, and one at 10:00:01.6
                // updates it.
                if (TimeSpan.FromTicks(DateTime.Now.Ticks - m_lastTimeLabelWasUpdated.Ticks).TotalSeconds > 1)
                {
                    m_progressBarCallbacks.SetLabel(progressLabelText);
                    m_lastTimeLabelWasUpdated = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// The localized Download_progress text is used as a format string with six slots, in this
        /// order: downloaded, total, speed with two decimals, then hours, minutes and seconds as
        /// two digits. A remaining time of 1 h 5 min 3 s gives "01", "05", "03".
        /// </summary>
        private string CreateProgressLabelText(DownloadPackagesStatistic statistic)
        {
            string downloadProgress = m_updateConfig.Localization.Localize("Download_progress");
            string downloadedBytes = statistic.DownloadedBytes.ConvertWithMaximalUnit(ClrLib.Util.MemoryUtils.Unit.MegaByte);
            string totalDownloadSizeInBytes = statistic.TotalDownloadSizeInBytes.ConvertWithMaximalUnit(ClrLib.Util.MemoryUtils.Unit.MegaByte);
            string averageDownloadSpeedInKilobytesPerSeconds = statistic.AverageDownloadSpeedInKilobytesPerSeconds.ToString("0.00");
            TimeSpan timeRemaining = statistic.TimeRemaining;

            return string.Format(
                downloadProgress,
                downloadedBytes, 
                totalDownloadSizeInBytes,
                averageDownloadSpeedInKilobytesPerSeconds,
                timeRemaining.Hours.ToString("00"),
                timeRemaining.Minutes.ToString("00"),
                timeRemaining.Seconds.ToString("00"));
        }
    }

    /// <summary>
    /// Bundles the progress bar delegates. The private setters fix them after construction.
    /// </summary>
    public class ProgressBarCallbacks
    {
        public Action<string> SetLabel { get; private set; }
        public Action<int> SetValue { get; private set; }
        public Action SetToComplete { get; private set; }

        public ProgressBarCallbacks(Action<string> setLabel, Action<int> setValue, Action setToComplete)
        {
            this.SetLabel = setLabel;
            this.SetValue = setValue;
            this.SetToComplete = setToComplete;
        }
    }

    /// <summary>
    /// Bundles the dialog delegates. The Abort/Retry/Ignore one returns the user's DialogResult,
    /// which Download compares with Retry.
    /// </summary>
    public class ShowMessageCallbacks
    {
        public Func<string, string, System.Windows.Forms.DialogResult> ShowErrorWithAbortRetryIgnore { get; private set; }
        public Action<string, string> ShowErrorWithOk { get; private set; }

        public ShowMessageCallbacks(Func<string, string, System.Windows.Forms.DialogResult> showErrorWithAbortRetryIgnore, Action<string, string> showErrorWithOk)
        {
            this.ShowErrorWithAbortRetryIgnore = showErrorWithAbortRetryIgnore;
            this.ShowErrorWithOk = showErrorWithOk;
        }
    }
}
