/*
 * Builds, in the static constructor, one static Unity container that the rest of the agent reaches
 * through the Instance properties. The constructor first works out the log level from the
 * registry, then creates the file logger under the local application data folder and registers it,
 * then registers the service types. Each property resolves from the container on every read. An
 * exception in the static constructor surfaces as a TypeInitializationException and leaves the
 * class unusable for the rest of the process.
 */
using System;
using System.Diagnostics.Tracing;
using System.Linq;
using IXVEVO.Displays.Display.Toast;
using IXVEVO.Displays.Display.VCPManager;
using IXVEVO.Displays.Log;
using IXVEVO.Displays.Utilities;
using IXVEVO.Landarex.Host.Agent.Communication;
using IXVEVO.Landarex.Host.Agent.DisplayManager;
using IXVEVO.Landarex.Host.Agent.Helpers;
using IXVEVO.Landarex.Host.Agent.Properties;
using IXVEVO.Landarex.Host.Agent.Scheduler;
using Unity;
using Unity.Lifetime;

namespace IXVEVO.Landarex.Host.Agent.Unity
{
    public static class UnityManager
    {
        /// <summary>
        /// Created once in the static constructor and never replaced; the first access to any
        /// member of this class runs that constructor.
        /// </summary>
        private static readonly IUnityContainer UnityContainer;

        static UnityManager()
        {
            UnityContainer = new UnityContainer();
            EventLevel logLevel = EventLevel.Verbose;
            bool isLoglevelSet = false;
            // Log level defaults to Verbose. If the LogLevel value exists, isLoglevelSet becomes
            // true even when the value is empty or fails to parse; a value that fails to parse
            // keeps Verbose.
            if(RegistryHandler.CheckKeyNameExistance(Constants.Displays,Constants.LogLevel, Constants.LogRegPath))
            {
                isLoglevelSet = true;
                // The value is read from the Displays subkey under LogRegPath, joined with a
                // backslash.
                var loglevelRegValue = RegistryHandler.ReadBaseKey(Constants.LogLevel, Constants.LogRegPath + @"\" + Constants.Displays);
                if(!string.IsNullOrEmpty(loglevelRegValue))
                {                    
                    logLevel = Enum.TryParse(loglevelRegValue, out EventLevel parsedLevel) ? parsedLevel : logLevel;
                }
            }
            // The log folder is LocalApplicationData followed directly by LogPath with no
            // separator added, so LogPath has to begin with one; isLoglevelSet is passed to the
            // logger along with the level.
            ILogger loggerInstance = new NLogFileLogger($"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}{Constants.LogPath}", Settings.Default.fileName, logLevel, isLoglevelSet, "");
            UnityContainer.RegisterInstance(loggerInstance);
            // Types with ContainerControlledLifetimeManager are singletons, so each *Instance
            // property returns the same object. VcpHandler and IToastHandler are registered
            // without it and give a new object on every resolve.
            UnityContainer.RegisterType<DllLoader>(new ContainerControlledLifetimeManager());
            UnityContainer.RegisterType<VcpHandler>();
            UnityContainer.RegisterType<DisplayChangeWatcher>(new ContainerControlledLifetimeManager());
            UnityContainer.RegisterType<ISchedulerHandler, SchedulerHandler>(new ContainerControlledLifetimeManager());
            UnityContainer.RegisterType<IToastHandler, ToastHandler>();
            UnityContainer.RegisterType<ServerConnectionHandler>(new ContainerControlledLifetimeManager());
            UnityContainer.RegisterType<EdidReader>(new ContainerControlledLifetimeManager());
            UnityContainer.RegisterType<CommandHandler>(new ContainerControlledLifetimeManager());
            UnityContainer.RegisterType<DisplayModelMaker>(new ContainerControlledLifetimeManager());
        }

        /// <summary>
        /// The logger was registered with RegisterInstance, so every read returns the object built
        /// in the static constructor.
        /// </summary>
        public static ILogger LoggerInstance => UnityContainer.Resolve<ILogger>();
        public static EdidReader EdidReaderInstance => UnityContainer.Resolve<EdidReader>();

        public static DllLoader DllLoaderInstance => UnityContainer.Resolve<DllLoader>();

        internal static ServerConnectionHandler ServerConnectionHandlerInstance => UnityContainer.Resolve<ServerConnectionHandler>();

        internal static CommandHandler CommandHandlerInstance => UnityContainer.Resolve<CommandHandler>();

        internal static DisplayModelMaker DisplayModelMakerInstance => UnityContainer.Resolve<DisplayModelMaker>();

        internal static DisplayChangeWatcher DisplayChangeWatcherInstance => UnityContainer.Resolve<DisplayChangeWatcher>();
        public static ISchedulerHandler SchedulerHandlerInstance => UnityContainer.Resolve<ISchedulerHandler>();
        public static IToastHandler ToastHandlerInstance => UnityContainer.Resolve<IToastHandler>();

        public static VcpHandler VcpHandlerInstance => UnityContainer.Resolve<VcpHandler>();

        /// <summary>
        /// Clears the stored object of each registration whose lifetime manager type is exactly
        /// ContainerControlledLifetimeManager; the exact type comparison leaves subclasses of it
        /// alone.
        /// </summary>
        private static void CleanUpUnity()
        {
            foreach (var registration in UnityContainer.Registrations.Where(r => r.LifetimeManager.GetType() ==
                                                                                 typeof(ContainerControlledLifetimeManager)))
            {
                registration.LifetimeManager.RemoveValue();
            }
        }
    }
}
