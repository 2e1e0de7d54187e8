using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Net;
using IXVEVO.DisplayManager.FwUpdate;
using IXVEVO.Displays.Log;

namespace IXVEVO.DisplayManager.FwUpdate
{
    /// <summary>
    /// Outcome of a firmware update; the description is the status message sent to the server.
    /// </summary>
    public enum FwUpdateStatus
    {
        [Description("Firmware update succeeded")]
        Success,
        [Description("Firmware package download failed")]
        DownloadFailed,
        [Description("Firmware updater failed")]
        UpdateFailed
    }
}

namespace IXVEVO.Landarex.Host.FwUpdate
{
    /// <summary>
    /// Downloads a firmware package and hands it to the firmware updater program beside the agent,
    /// which flashes the monitor.
    /// </summary>
    public class FwUpdateUtil
    {
        /// <summary>The updater program, in the agent's folder.</summary>
        internal const string UpdaterAppName = "HPDisplayFwUpdate.exe";

        private readonly ILogger logger;
        private readonly string packageVersion;
        private readonly string url;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">logger</param>
        /// <param name="packageVersion">the monitor's current package version</param>
        /// <param name="url">http or file URL of the package</param>
        public FwUpdateUtil(ILogger logger, string packageVersion, string url)
        {
            this.logger = logger;
            this.packageVersion = packageVersion;
            this.url = url;
        }

        /// <summary>
        /// Downloads the package, then runs the updater with the package and the current package
        /// version: (true, Success) when it exits 0, else (false, the reason).
        /// </summary>
        public Tuple<bool, FwUpdateStatus> DoFirmwareUpdate()
        {
            logger.WriteLog(EventLevel.Informational, "FwUpdateUtil::DoFirmwareUpdate - Start " + url);
            var packagePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".fw");
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(new Uri(url), packagePath);
                }
            }
            catch (Exception ex)
            {
                logger.LogException("FwUpdateUtil::DoFirmwareUpdate - Download failed ", ex);
                return Tuple.Create(false, FwUpdateStatus.DownloadFailed);
            }

            try
            {
                var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdaterAppName), $"\"{packagePath}\" \"{packageVersion}\"")
                {
                    UseShellExecute = false
                };
                using (var updater = Process.Start(startInfo))
                {
                    updater.WaitForExit();
                    logger.WriteLog(EventLevel.Informational, "FwUpdateUtil::DoFirmwareUpdate - Updater exit code " + updater.ExitCode);
                    return updater.ExitCode == 0 ? Tuple.Create(true, FwUpdateStatus.Success) : Tuple.Create(false, FwUpdateStatus.UpdateFailed);
                }
            }
            catch (Exception ex)
            {
                logger.LogException("FwUpdateUtil::DoFirmwareUpdate - Updater failed ", ex);
                return Tuple.Create(false, FwUpdateStatus.UpdateFailed);
            }
            finally
            {
                File.Delete(packagePath);
            }
        }
    }
}
