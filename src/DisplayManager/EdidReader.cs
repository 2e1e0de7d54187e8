using System;
using System.Diagnostics.Tracing;
using System.Management;
using IXVEVO.Displays.Log;
using IXVEVO.Landarex.Host.Agent.Helpers;

namespace IXVEVO.Landarex.Host.Agent.DisplayManager
{
    /// <summary>
    /// The EDID block and activity of a monitor as WMI reports them.
    /// </summary>
    public class WmiDisplayData
    {
        public byte[] EdidBlockData { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Reads a monitor's EDID through WMI (root\WMI WmiMonitorDescriptorMethods).
    /// </summary>
    public class EdidReader
    {
        private readonly ILogger logger;

        /// <summary>
        /// Constructor
        /// </summary>
        public EdidReader(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Reads EDID block 0 of the monitor whose WMI instance name holds the UID (its fourth
        /// '&amp;' part, without the "_0" suffix). Null when there is none or WMI fails.
        /// </summary>
        public WmiDisplayData ReadEdidInfo(string displayUid)
        {
            logger.WriteLog(EventLevel.Verbose, "EdidReader::ReadEdidInfo - Start " + displayUid);
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM WmiMonitorDescriptorMethods"))
                {
                    foreach (ManagementObject monitor in searcher.Get())
                    {
                        var parts = monitor[Constants.InstanceName]?.ToString().Split('&');
                        if (parts == null || parts.Length < 4 || parts[3].Split('_')[0] != displayUid)
                        {
                            continue;
                        }

                        var inParameters = monitor.GetMethodParameters(Constants.WmiGetMonitorRawEEdidV1Block);
                        inParameters[Constants.BlockId] = 0;
                        var outParameters = monitor.InvokeMethod(Constants.WmiGetMonitorRawEEdidV1Block, inParameters, null);
                        logger.WriteLog(EventLevel.Verbose, "EdidReader::ReadEdidInfo - End");
                        return new WmiDisplayData
                        {
                            EdidBlockData = (byte[])outParameters[Constants.BlockContent],
                            IsActive = Convert.ToBoolean(monitor[Constants.Active])
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            logger.WriteLog(EventLevel.Warning, "EdidReader::ReadEdidInfo - No EDID for " + displayUid);
            return null;
        }
    }
}
