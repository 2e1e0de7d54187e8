namespace IXVEVO.Landarex.Host.Agent.Scheduler
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Tracing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Timers;
    using Displays.CommandEngine.DTO;
    using Displays.Enum;
    using Displays.Log;
    using Helpers;
    using Microsoft.Win32.TaskScheduler;
    using Trigger = Microsoft.Win32.TaskScheduler.Trigger;

    /// <summary>
    /// Defines methods to handle scheduling of tasks, including creating, executing, querying, modifying, and deleting tasks.
    /// </summary>
    public class SchedulerHandler : ISchedulerHandler
    {
        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// The monitor off notify timer, to get events from scheduler
        /// </summary>
        private readonly Timer monitorOffNotifyTimer;

        /// <summary>
        /// The scheduler data collection object, scheduler details will be stored in memory.
        /// </summary>
        private readonly Dictionary<string, SchedulerData> schedulerDataCollection;

        /// <summary>
        /// The scheduler expired data collection object. 
        /// </summary>
        private readonly Dictionary<string, SchedulerData> schedulerExpiredDataCollection;

        /// <summary>
        /// The scheduler collection lock object, which is used to protect the collection object
        /// </summary>
        private readonly object schedulerCollectionLock;

        /// <summary>
        /// The scheduler expired collection lock object, which is used to protect the collection object
        /// </summary>
        private readonly object schedulerExpiredCollectionLock;

        /// <summary>
        /// The task partial name for search, which will be used to iterate Scheduler tasks to get 
        /// </summary>
        private string taskPartialNameForSearch = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="SchedulerHandler"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public SchedulerHandler(ILogger logger)
        {
            this.logger = logger;
            // Task names are the keys of both collections, so one task is held at most once in
            // each; Add throws on a duplicate key, and the Exists checks guard against it.
            schedulerDataCollection = new Dictionary<string, SchedulerData>();
            schedulerExpiredDataCollection = new Dictionary<string, SchedulerData>();
            schedulerCollectionLock = new object();
            schedulerExpiredCollectionLock = new object();
            // The timer carries no interval or handler until InitializeSchedulerTimeNotification
            // runs, so no polling happens before that call.
            monitorOffNotifyTimer = new Timer();
        }

        /// <summary>
        /// Occurs on scheduler monitor off notified, when scheduler time is triggered and notification is sent.
        /// </summary>
        public event SchedulerNotification OnSchedulerMonitorOffNotified;

        /// <summary>
        /// Occurs on scheduler expired.
        /// </summary>
        public event SchedulerExpiredNotification OnSchedulerExpired;

        /// <summary>
        /// Initializes the scheduler time notification.
        /// </summary>
        /// <param name="pollInterval">The poll interval.</param>
        /// <param name="taskNameForSearch">The task name for search.</param>
        public void InitializeSchedulerTimeNotification(int pollInterval, string taskNameForSearch)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "SchedulerHandler::InitializeSchedulerTimeNotification - Start");
                // The search text is used as a regex pattern on every tick, so regex
                // metacharacters in it change what matches, and an empty value matches every task
                // in the root folder.
                taskPartialNameForSearch = taskNameForSearch;
                monitorOffNotifyTimer.Stop();
                monitorOffNotifyTimer.Interval = pollInterval;
                // Each call adds the handler again without removing the old one, so calling this
                // twice makes every tick run NotifyMonitorOffToUser twice.
                monitorOffNotifyTimer.Elapsed += NotifyMonitorOffToUser;
                // System.Timers.Timer raises Elapsed on thread-pool threads, and a slow tick can
                // overlap the next one; the collections are guarded by locks for that reason.
                monitorOffNotifyTimer.Start();
                logger.WriteLog(EventLevel.Verbose, "SchedulerHandler::InitializeSchedulerTimeNotification - End");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Deletes the scheduler.
        /// </summary>
        /// <param name="schedulerUniqueName">The scheduler unique name.</param>
        /// <returns>Returns status of deletion</returns>
        public bool DeleteScheduler(string schedulerUniqueName)
        {
            var status = false;

            try
            {
                logger.WriteLog(EventLevel.Verbose, "SchedulerHandler::DeleteScheduler - Start");
                using (var taskService = new TaskService())
                {
                    //// Regular expression to search for task name with partial name for all tasks.
                    var regex = new Regex($"({Constants.SchedulerTaskName}{schedulerUniqueName})");
                    //// For deleting all tasks, just iterate and delete tasks with same name
                    foreach (var matchedTask in taskService.RootFolder.GetTasks(regex))
                    {
                        // Status is true only when at least one task was deleted; no match, or an
                        // exception partway through, gives false even if some tasks were already
                        // removed.
                        taskService.RootFolder.DeleteTask(matchedTask.Name);
                        status = true;
                    }
                }

                logger.WriteLog(EventLevel.Verbose, "SchedulerHandler::DeleteScheduler - End");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                status = false;
            }

            //// Return true for successful deletion
            return status;
        }

        /// <summary>
        /// Same as DeleteScheduler but without the task name prefix, so the given text alone is the
        /// match pattern and can remove tasks not created by this class.
        /// </summary>
        public bool DeleteSchedulerWithName(string schedulerUniqueName)
        {
            var status = false;

            try
            {
                logger.WriteLog(EventLevel.Verbose, "SchedulerHandler::DeleteScheduler - Start");
                using (var taskService = new TaskService())
                {
                    //// Regular expression to search for task name with partial name for all tasks.
                    var regex = new Regex($"({schedulerUniqueName})");
                    //// For deleting all tasks, just iterate and delete tasks with same name
                    foreach (var matchedTask in taskService.RootFolder.GetTasks(regex))
                    {
                        taskService.RootFolder.DeleteTask(matchedTask.Name);
                        status = true;
                    }
                }

                logger.WriteLog(EventLevel.Verbose, "SchedulerHandler::DeleteScheduler - End");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                status = false;
            }

            //// Return true for successful deletion
            return status;
        }

        /// <summary>
        /// Creates or modifies an existing scheduler.
        /// </summary>
        /// <param name="schedulerDto">The scheduler dto.</param>
        /// <param name="powerOffSubVcpValue">The power off sub VCP value.</param>
        /// <param name="isLegacy">if set to <c>true</c> [is legacy].</param>
        /// <param name="appPath">The application path.</param>
        /// <returns><c>true</c> if modified, <c>false</c> otherwise.</returns>
        public bool CreateScheduler(SchedulerDto schedulerDto, int powerOffSubVcpValue, bool isLegacy = true, string appPath = "")
        {
            var status = false;
            try
            {
                logger.WriteLog(EventLevel.Verbose, "SchedulerHandler::CreateScheduler - Start");
                if (schedulerDto != null)
                {
                    //// Delete any existing task for the Serial number and make it clean.
                    _ = DeleteScheduler(schedulerDto.SchedulerUniqueName);

                    // Trim throws on a null path, and the catch below then turns that into a false
                    // result.
                    if (appPath.Trim().Length == 0)
                    {
                        appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                    }

                    // The task runs the scheduler executable from the same folder as this assembly
                    // unless a path is given.
                    var executablePath = appPath + '\\' + Constants.SchedulerAppName;

                    using (var taskService = new TaskService())
                    {
                        var task = taskService.NewTask();
                        task.RegistrationInfo.Description = Constants.TaskDefinition;

                        logger.WriteLog(EventLevel.Informational, $"SchedulerHandler::CreateScheduler - Occurs value - {schedulerDto.OccursType}");

                        //// Scheduler time should be based on client job time and not the request time
                        //// Hour and Minute will be provided with scheduler start time
                        switch (schedulerDto.OccursType)
                        {
                            case OccursType.Daily:
                                // The end boundary is the last tick of today, so if the start time
                                // is later than today the trigger never fires.
                                var oneTimeTrigger = new TimeTrigger
                                {
                                    StartBoundary = schedulerDto.StartTime,
                                    EndBoundary = DateTime.Now.Date.AddDays(1).AddTicks(-1)
                                };

                                task.Triggers.Add(oneTimeTrigger);
                                break;
                            case OccursType.Once:
                                // Once fires one day after the given start time and ends at the
                                // last tick of tomorrow, so a start time for today runs tomorrow.
                                var onceTimeTrigger = new TimeTrigger
                                {
                                    StartBoundary = schedulerDto.StartTime.AddDays(1),
                                    EndBoundary = DateTime.Now.Date.AddDays(2).AddTicks(-1)
                                };

                                task.Triggers.Add(onceTimeTrigger);
                                break;
                            default:
                                var weeklyTrigger = new WeeklyTrigger(DaysOfTheWeek.Sunday)
                                {
                                    StartBoundary = schedulerDto.StartTime,
                                    WeeksInterval = 1
                                };

                                switch (schedulerDto.OccursType)
                                {
                                    case OccursType.Weekly:
                                        weeklyTrigger.DaysOfWeek = DaysOfTheWeek.AllDays;
                                        break;
                                    case OccursType.Weekdays:
                                        // These flags sum to 62 and Sunday plus Saturday to 65;
                                        // the task scheduler day flags use Sunday as 1 up to
                                        // Saturday as 64.
                                        weeklyTrigger.DaysOfWeek = DaysOfTheWeek.Monday | DaysOfTheWeek.Tuesday |
                                                                   DaysOfTheWeek.Wednesday | DaysOfTheWeek.Thursday |
                                                                   DaysOfTheWeek.Friday; // 62
                                        break;
                                    case OccursType.Weekends:
                                        weeklyTrigger.DaysOfWeek = DaysOfTheWeek.Sunday | DaysOfTheWeek.Saturday; // 65
                                        break;
                                    case OccursType.Custom:
                                        // The raw DaysOfWeek value is cast with no check, so it
                                        // must use the same bit layout as DaysOfTheWeek.
                                        weeklyTrigger.DaysOfWeek = (DaysOfTheWeek)schedulerDto.DaysOfWeek;
                                        break;
                                }

                                if (!schedulerDto.IsEndDateNone)
                                {
                                    if (schedulerDto.EndDate != null)
                                    {
                                        // The end date is pushed to its last tick so the trigger
                                        // still fires on that whole day.
                                        weeklyTrigger.EndBoundary = Convert.ToDateTime(schedulerDto.EndDate).Date
                                            .AddDays(1).AddTicks(-1);
                                    }
                                }

                                task.Triggers.Add(weeklyTrigger);
                                break;
                        }

                        // Argument layout is serial, '|', sub VCP start code, '#', power-off
                        // value, '~', occurs type; GetValuesFromTaskAction reads it back in this
                        // order, so both must change together.
                        var commandArgs = $"{schedulerDto.Monitor.SerialNumber}{Constants.SchedulerSerialNumberSplitter}" +
                                          $"{Convert.ToInt32(VcpFunction.SubVcpStart)}{Constants.SchedulerVcpCodeAndValueSplitter}" +
                                          $"{powerOffSubVcpValue}{'~'}{schedulerDto.OccursType}";

                        task.Actions.Add(new ExecAction(executablePath, commandArgs));

                        //// We can use this setting to enable or disable each task
                        //// By Default, all new tasks will be enabled always.
                        //// For upgrade case, we need to disable the same as its not supporting.
                        if (!isLegacy)
                        {
                            // Tasks are created disabled when isLegacy is false;
                            // FillTaskCollection reports a disabled task with no next run as
                            // expired.
                            task.Settings.Enabled = false;
                        }

                        // The task runs with highest privileges and keeps running on battery so
                        // the monitor still switches at the set time on a laptop.
                        task.Principal.RunLevel = TaskRunLevel.Highest;
                        task.Settings.DisallowStartIfOnBatteries = false;
                        task.Settings.StopIfGoingOnBatteries = false;

                        taskService.RootFolder.RegisterTaskDefinition($"{Constants.SchedulerTaskName}{schedulerDto.SchedulerUniqueName}", task);

                        logger.WriteLog(EventLevel.Informational,
                            $"SchedulerHandler::CreateScheduler - Task saved with unique name - {schedulerDto.SchedulerUniqueName}");

                        status = true;
                    }
                }

                logger.WriteLog(EventLevel.Verbose, "SchedulerHandler::CreateScheduler - End");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                status = false;
            }

            return status;
        }
        /// <summary>
        /// Notifies the monitor off to user.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ElapsedEventArgs"/> instance containing the event data.</param>
        private void NotifyMonitorOffToUser(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Entries whose run time has passed are removed first, so a task that runs again
                // is picked up as new on a later tick and warned once more.
                RemoveProcessedDataFromCollection();
                FillTaskCollection(taskPartialNameForSearch);
                var schedulerCollectionData = GetUnNotifiedSchedulers();
                if (schedulerCollectionData != null)
                {
                    logger.WriteLog(EventLevel.Informational,
                        $"SchedulerHandler::NotifyMonitorOffToUser - Scheduler data received for notification with count: {schedulerCollectionData.Count}");
                    foreach (var scheduler in schedulerCollectionData)
                    {
                        if (OnSchedulerMonitorOffNotified != null)
                        {
                            // A task is marked notified only after a subscriber got it; with no
                            // subscriber it stays unnotified and is tried again next tick.
                            OnSchedulerMonitorOffNotified(scheduler);
                            logger.WriteLog(EventLevel.Informational,
                                "SchedulerHandler::NotifyMonitorOffToUser - Notification send for the task: " + scheduler.SchedulerName);
                            SetNotificationStatus(scheduler.SchedulerName, true);
                        }
                        else
                        {
                            logger.WriteLog(EventLevel.Warning, 
                                "SchedulerHandler::NotifyMonitorOffToUser - Unable to send the notification, No subscribers found, Task : " + scheduler.SchedulerName);
                        }
                    }
                }

                // Expired events are raised while holding the lock, so a handler that calls back
                // into this class on another thread can block it.
                lock(schedulerExpiredCollectionLock)
                {
                    foreach (var data in schedulerExpiredDataCollection)
                    {
                        if (OnSchedulerExpired != null)
                        {
                            OnSchedulerExpired(data.Value);
                            logger.WriteLog(EventLevel.Informational,
                                "SchedulerHandler::NotifyMonitorOffToUser - OnSchedulerExpired called for the task: " + data.Value.SchedulerName);
                        };
                    }

                    // Clearing the list here lets an expired task that is still disabled be
                    // reported again on the next tick.
                    schedulerExpiredDataCollection.Clear();
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Removes the processed data from collection.
        /// </summary>
        private void RemoveProcessedDataFromCollection()
        {
            lock (schedulerCollectionLock)
            {
                var itemToRemove = new List<string>();
                foreach (var item in schedulerDataCollection)
                {
                    //// Remove the item if scheduler time is passed.
                    if (item.Value.NextRunTime <= DateTime.Now)
                    {
                        itemToRemove.Add(item.Key);
                    }
                }

                foreach (var key in itemToRemove)
                {
                    schedulerDataCollection.Remove(key);
                }
            }
        }

        /// <summary>
        /// Fills the task collection.
        /// </summary>
        private void FillTaskCollection(string partialNameForSearch)
        {
            try
            {
                logger.WriteLog(EventLevel.Verbose, "SchedulerHandler::FillTaskCollection - Start");
                using (var taskService = new TaskService())
                {
                    //// Regular expression to search for task name with partial name for all tasks.
                    var regex = new Regex($"({partialNameForSearch})");
                    foreach (var matchedTask in taskService.RootFolder.GetTasks(regex))
                    {
                        // MinValue means the task has no next run; otherwise it is queued when it
                        // runs within the next PriorMonitorOffNotificationMin minutes, and a past
                        // run time also qualifies.
                        if (matchedTask.NextRunTime != DateTime.MinValue &&
                            matchedTask.NextRunTime <= DateTime.Now.AddMinutes(Constants.PriorMonitorOffNotificationMin))
                        {
                            // Without this check the same task would be added, and its notice
                            // sent, on every poll until it runs.
                            if (IsTaskExistInCollection(matchedTask.Name))
                            {
                                continue;
                            }

                            var schedulerData = new SchedulerData { SchedulerName = matchedTask.Name };
                            var actionData = GetValuesFromTaskAction(matchedTask.Definition.Actions);
                            schedulerData.SerialNumber = actionData.Item3;
                            schedulerData.OccursValue = actionData.Item1;
                            schedulerData.SchedulerMode = actionData.Item2;
                            schedulerData.NextRunTime = matchedTask.NextRunTime;
                            AddToCollection(schedulerData);
                            logger.WriteLog(EventLevel.Informational, 
                                "SchedulerHandler::FillTaskCollection - Added task to notify collection Task: " + schedulerData.SchedulerName);
                        }
                        else
                        {
                            //// To notify to UI that scheduler already executed once, so it ll be disabled and need a refresh to get new signal file.
                            if (!matchedTask.Enabled && (matchedTask.NextRunTime == DateTime.MinValue) && !IsTaskExistInExpiredCollection(matchedTask.Name))
                            {
                                logger.WriteLog(EventLevel.Informational, 
                                    "SchedulerHandler::FillTaskCollection - Expired task for the monitor scheduler, Task: " + matchedTask.Name);
                                var schedulerData = new SchedulerData { SchedulerName = matchedTask.Name };
                                var actionData = GetValuesFromTaskAction(matchedTask.Definition.Actions);
                                schedulerData.SerialNumber = actionData.Item3;
                                schedulerData.OccursValue = actionData.Item1;
                                schedulerData.SchedulerMode = actionData.Item2;
                                schedulerData.NextRunTime = matchedTask.NextRunTime;
                                AddToExpiredCollection(schedulerData);
                                logger.WriteLog(EventLevel.Informational,
                                    "SchedulerHandler::FillTaskCollection - Added task to expired collection Task: " + schedulerData.SchedulerName);
                            }
                        }
                    }
                }

                logger.WriteLog(EventLevel.Verbose, "SchedulerHandler::FillTaskCollection - End");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Determines whether is task exist in collection.
        /// </summary>
        /// <remarks>To prevent dup data</remarks>
        /// <param name="taskName">Name of the task.</param>
        /// <returns>Return true if collection exist.</returns>
        private bool IsTaskExistInCollection(string taskName)
        {
            lock (schedulerCollectionLock)
            {
                if (schedulerDataCollection.ContainsKey(taskName))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Determines whether is task exist in expired collection.
        /// </summary>
        /// <remarks>To prevent dup data</remarks>
        /// <param name="taskName">Name of the task.</param>
        /// <returns>Return true if collection exist.</returns>
        private bool IsTaskExistInExpiredCollection(string taskName)
        {
            lock (schedulerExpiredCollectionLock)
            {
                if (schedulerExpiredDataCollection.ContainsKey(taskName))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Adds the specified scheduler data to collection.
        /// </summary>
        /// <param name="schedulerData">The scheduler data.</param>
        private void AddToCollection(SchedulerData schedulerData)
        {
            lock (schedulerCollectionLock)
            {
                schedulerDataCollection.Add(schedulerData.SchedulerName, schedulerData);
            }
        }

        /// <summary>
        /// Adds the specified scheduler data to expired collection.
        /// </summary>
        /// <param name="schedulerData">The scheduler data.</param>
        private void AddToExpiredCollection(SchedulerData schedulerData)
        {
            lock (schedulerExpiredCollectionLock)
            {
                schedulerExpiredDataCollection.Add(schedulerData.SchedulerName, schedulerData);
            }
        }

        /// <summary>
        /// Sets the notification status.
        /// </summary>
        /// <param name="schedulerName">Name of the scheduler.</param>
        /// <param name="status">if set to <c>true</c> [status].</param>
        private void SetNotificationStatus(string schedulerName, bool status)
        {
            lock (schedulerCollectionLock)
            {
                if (schedulerDataCollection.ContainsKey(schedulerName))
                {
                    schedulerDataCollection[schedulerName].IsNotified = status;
                }
            }
        }

        /// <summary>
        /// Gets the unNotified schedulers data.
        /// </summary>
        /// <returns>The returns the collection of not-notified schedulers.</returns>
        private List<SchedulerData> GetUnNotifiedSchedulers()
        {
            List<SchedulerData> schedulerDatas = null;
            lock (schedulerCollectionLock)
            {
                var schedulers = schedulerDataCollection.Where(scheduler => !scheduler.Value.IsNotified).
                    Select(scheduler => scheduler.Value);

                // The result is null, not an empty list, when nothing is waiting, and callers
                // check for null.
                var schedulerEnumerable = schedulers as SchedulerData[] ?? schedulers.ToArray();
                if (schedulerEnumerable.Any())
                {
                    schedulerDatas = schedulerEnumerable.ToList();
                }
            }

            return schedulerDatas;
        }

        /// <summary>
        /// Gets the values from task action.
        /// </summary>
        /// <param name="actions">The task action collection.</param>
        /// <returns>Return the scheduler data.</returns>
        private Tuple<string, SubVcpFunction, string> GetValuesFromTaskAction(ActionCollection actions)
        {
            var occursValue = string.Empty;
            var subVcpFunction = SubVcpFunction.PowerMode;
            var serialNumber = string.Empty;

            if (actions != null)
            {
                foreach (var action in actions)
                {
                    if (action is ExecAction execAction)
                    {
                        // Arguments that lack the separators give an empty occurs value,
                        // PowerMode, and the raw text as serial number.
                        var arguments = execAction.Arguments?.Split(Constants.SchedulerSerialNumberSplitter);
                        if (arguments != null)
                        {
                            serialNumber = arguments.First().Trim();
                            if (arguments.Length > 1)
                            {
                                var schedulerArgs = arguments[1].Split('~');
                                if (schedulerArgs.Length > 1)
                                {
                                    occursValue = schedulerArgs[1];
                                    var schedulerVcpArg = schedulerArgs[0].Split(Constants.SchedulerVcpCodeAndValueSplitter);
                                    if (schedulerVcpArg.Length > 1)
                                    {
                                        // TryParse reads the power-off value as a SubVcpFunction
                                        // name or number; on failure it sets the default enum
                                        // value, not PowerMode.
                                        Enum.TryParse(schedulerVcpArg[1], out subVcpFunction);
                                    }

                                    // Only the first action with the full argument layout is used;
                                    // later actions are ignored.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return Tuple.Create(occursValue, subVcpFunction, serialNumber);
        }
    }
}
