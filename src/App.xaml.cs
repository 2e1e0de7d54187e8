/*
 * Keeps the agent to a single running instance: at startup it counts processes that share its own
 * name, and it shuts down if another one exists or logs the start otherwise.
 */
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Windows;
using IXVEVO.Landarex.Host.Agent.Properties;
using IXVEVO.Landarex.Host.Agent.Unity;

namespace IXVEVO.Landarex.Host.Agent
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private string appName = string.Empty;

        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            appName = Process.GetCurrentProcess().ProcessName;
            // The count includes this process, so a value above one means another instance is
            // already running.
            if (Process.GetProcessesByName(appName).Length > 1)
            {
                UnityManager.LoggerInstance.WriteLog(EventLevel.Error, appName + " is already running!");
                Current.Shutdown();
            }
            else
            {
                UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, "#----Starting " + appName + "!---#");
            }
        }
    }
}
