namespace IXVEVO.Landarex.Host.Agent.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("IXVEVO Display Service.log")]
        public string fileName
        {
            get
            {
                return ((string)(this["fileName"]));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("IXVEVO.Displays.Log.FileLogger")]
        public string LogDllClassName
        {
            get
            {
                return ((string)(this["LogDllClassName"]));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("LandarexDLLInfo.xml")]
        public string DllXmlName
        {
            get
            {
                return ((string)(this["DllXmlName"]));
            }
            set
            {
                this["DllXmlName"] = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10000")]
        public int ConnectionPollInterval
        {
            get
            {
                return ((int)(this["ConnectionPollInterval"]));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("IXVEVO")]
        public string hp
        {
            get
            {
                return ((string)(this["hp"]));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("SOFTWARE\\\\IXVEVO\\\\DisplayService")]
        public string registryPath
        {
            get
            {
                return ((string)(this["registryPath"]));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("IXVEVO,HPN,HWP")]
        public string Manufacture
        {
            get
            {
                return ((string)(this["Manufacture"]));
            }
        }

        /// <summary>
        /// Gets the OSD poll interval.
        /// </summary>
        /// <remarks>Minute to represent every 1 minute</remarks>
        /// <value>
        /// The OSD poll interval.
        /// </value>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60000")]
        public int OsdPollInterval
        {
            get
            {
                return ((int) (this["OsdPollInterval"]));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("wss://0.0.0.0/HPLandarexHostListener/")]
        public string serverAddressPath
        {
            get
            {
                return ((string)(this["serverAddressPath"]));
            }
        }

        /// <summary>
        /// Gets the monitor off notify poll interval.
        /// </summary>
        /// <remarks>Minute to represent every 1 minute</remarks>
        /// <value>
        /// The monitor off notify poll interval.
        /// </value>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60000")]
        public int MonitorOffNotifyPollInterval
        {
            get
            {
                return ((int)(this["MonitorOffNotifyPollInterval"]));
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("IXVEVO.Displays.Log.dll")]
        public string LogDllFileName
        {
            get
            {
                return ((string)(this["LogDllFileName"]));
            }
        }
    }
}
