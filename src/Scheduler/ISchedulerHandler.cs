namespace IXVEVO.Landarex.Host.Agent.Scheduler
{
    using Displays.CommandEngine.DTO;

    /// <summary>
    /// Raised when a scheduled task is about to switch its monitor.
    /// </summary>
    /// <param name="schedulerData">The scheduler data.</param>
    public delegate void SchedulerNotification(SchedulerData schedulerData);

    /// <summary>
    /// Raised when a scheduled task has run and will not run again.
    /// </summary>
    /// <param name="schedulerData">The scheduler data.</param>
    public delegate void SchedulerExpiredNotification(SchedulerData schedulerData);

    /// <summary>
    /// Creates, deletes and watches the monitor power tasks of the Windows Task Scheduler.
    /// </summary>
    public interface ISchedulerHandler
    {
        /// <summary>
        /// Occurs when a task is about to turn its monitor off.
        /// </summary>
        event SchedulerNotification OnSchedulerMonitorOffNotified;

        /// <summary>
        /// Occurs when a task has expired.
        /// </summary>
        event SchedulerExpiredNotification OnSchedulerExpired;

        /// <summary>
        /// Starts polling the tasks whose names match taskNameForSearch.
        /// </summary>
        void InitializeSchedulerTimeNotification(int pollInterval, string taskNameForSearch);

        /// <summary>
        /// Deletes the tasks of a scheduler unique name.
        /// </summary>
        bool DeleteScheduler(string schedulerUniqueName);

        /// <summary>
        /// Deletes the tasks whose names match the given text.
        /// </summary>
        bool DeleteSchedulerWithName(string schedulerUniqueName);

        /// <summary>
        /// Creates or replaces the task of a scheduler.
        /// </summary>
        bool CreateScheduler(SchedulerDto schedulerDto, int powerOffSubVcpValue, bool isLegacy = true, string appPath = "");
    }
}
