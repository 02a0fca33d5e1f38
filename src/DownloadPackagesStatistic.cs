/*
 * Tracks progress over a set of package downloads whose total size is fixed at construction. The
 * caller reports the bytes received so far for the package in progress through
 * DownloadPieceOfPackage, which recomputes percent, downloaded bytes, an average speed and the
 * time left. When a package finishes, the caller passes its size to PackageDownloadHasCompleted,
 * so later pieces add onto that finished total.
 */
using System;
using System.Runtime.CompilerServices;
using weldavik.core.log;

namespace weldavik.webupdate.client
{
    public class DownloadPackagesStatistic
    {
        private ILogger _log = null;

        private readonly DateTime startTime;
        /// <summary>
        /// Sum of the sizes of finished packages; each reported piece count is added on top of it.
        /// </summary>
        private long totalFinishedDownloadSizeOfPackagesInBytes;

        private readonly long totalDownloadSizeInBytes;

        public int Percent
        {
            get; 
            private set;
        }
        public long DownloadedBytes
        {
            get;
            private set;
        }
        public long TotalDownloadSizeInBytes
        {
            get
            {
                return this.totalDownloadSizeInBytes;
            }
        }
        public double AverageDownloadSpeedInKilobytesPerSeconds
        {
            get;
            private set;
        }
        public TimeSpan TimeRemaining
        {
            get;
            private set;
        }

        public DownloadPackagesStatistic(long totalDownloadSizeInBytes)
        {
            this._log = LogManager.GetLogger(this.GetType());
            this.totalDownloadSizeInBytes = totalDownloadSizeInBytes;
            // Speed is measured from this moment.
            startTime = DateTime.Now;

            Percent = 0;
            DownloadedBytes = 0;
            totalFinishedDownloadSizeOfPackagesInBytes = 0;
            AverageDownloadSpeedInKilobytesPerSeconds = 0;
            TimeRemaining = new TimeSpan(0);
        }

        /// <summary>
        /// Synchronized locks the instance, so concurrent progress reports update the properties
        /// one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DownloadPieceOfPackage(long downloadSizeOfPackageNotYetCompleted)
        {
            try
            {
                this.DownloadedBytes = this.totalFinishedDownloadSizeOfPackagesInBytes + downloadSizeOfPackageNotYetCompleted;
                // Example: 500 of 2000 bytes gives 100*500/2000 = 25.
                this.Percent = (int)((double)(100 * this.DownloadedBytes) / this.TotalDownloadSizeInBytes);
                // This is integer division, so it counts whole kilobytes; 1500 bytes gives 1.
                double downloadedKilobytes = this.DownloadedBytes / 1024;
                TimeSpan estimatedTimeUntilNow = TimeSpan.FromTicks(DateTime.Now.Ticks - this.startTime.Ticks);
                double averageDownloadSpeedUntilNow = downloadedKilobytes / estimatedTimeUntilNow.TotalSeconds;
                // Blends the previous value with the overall speed since start: a previous value
                // of 100 and a current speed of 200 give 150.
                this.AverageDownloadSpeedInKilobytesPerSeconds = (this.AverageDownloadSpeedInKilobytesPerSeconds + averageDownloadSpeedUntilNow) / 2;
                this.TimeRemaining = TimeSpan.FromSeconds(((this.TotalDownloadSizeInBytes - this.DownloadedBytes) / 1024) / this.AverageDownloadSpeedInKilobytesPerSeconds);


                // A positive kilobyte count over zero elapsed seconds gives infinity. In that case
                // both the speed and the time left are reset to zero.
                if (AverageDownloadSpeedInKilobytesPerSeconds == double.PositiveInfinity)
                {
                    AverageDownloadSpeedInKilobytesPerSeconds = 0;
                    TimeRemaining = new TimeSpan();
                }

            }
            catch (Exception exp)
            {
                // no fatal error
                this._log.Error("Progress error!", exp);
            }
        }

        public void PackageDownloadHasCompleted(long packageSize)
        {
            this.totalFinishedDownloadSizeOfPackagesInBytes += packageSize;
        }
    }
}
