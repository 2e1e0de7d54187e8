// Stand-in for the Windows Task Scheduler: the Microsoft.Win32.TaskScheduler types that
// SchedulerHandler calls. Tasks are kept in memory for the life of the process (nothing is
// registered with any operating-system scheduler and nothing is ever run); they are shared by
// every TaskService instance, and next run times are computed from the triggers when read.
namespace Microsoft.Win32.TaskScheduler
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>Days of the week a <see cref="WeeklyTrigger"/> runs on.</summary>
    [Flags]
    public enum DaysOfTheWeek : short
    {
        /// <summary>Sunday.</summary>
        Sunday = 1,

        /// <summary>Monday.</summary>
        Monday = 2,

        /// <summary>Tuesday.</summary>
        Tuesday = 4,

        /// <summary>Wednesday.</summary>
        Wednesday = 8,

        /// <summary>Thursday.</summary>
        Thursday = 16,

        /// <summary>Friday.</summary>
        Friday = 32,

        /// <summary>Saturday.</summary>
        Saturday = 64,

        /// <summary>Every day.</summary>
        AllDays = 127
    }

    /// <summary>Privilege level a task runs with (stored only).</summary>
    public enum TaskRunLevel
    {
        /// <summary>Least privileges.</summary>
        LUA,

        /// <summary>Highest privileges.</summary>
        Highest
    }

    /// <summary>Entry point to the in-memory task store.</summary>
    public sealed class TaskService : IDisposable
    {
        /// <summary>Gets the root folder, which holds every task.</summary>
        public TaskFolder RootFolder { get; } = new TaskFolder();

        /// <summary>Creates an empty, enabled task definition.</summary>
        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>Does nothing: the tasks outlive the service.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>The root task folder; all instances see the same process-wide tasks.</summary>
    public sealed class TaskFolder
    {
        /// <summary>Registered tasks by name; names compare case-insensitively, as on Windows.</summary>
        private static readonly Dictionary<string, Task> Tasks =
            new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Guards <see cref="Tasks"/>.</summary>
        private static readonly object TasksLock = new object();

        internal TaskFolder()
        {
        }

        /// <summary>
        /// Gets a snapshot of the tasks whose name matches <paramref name="filter"/> (all tasks when
        /// null), in name order. Deleting tasks while enumerating it is safe.
        /// </summary>
        public TaskCollection GetTasks(Regex filter = null)
        {
            List<Task> matches;
            lock (TasksLock)
            {
                matches = Tasks.Values.Where(task => filter == null || filter.IsMatch(task.Name)).ToList();
            }

            matches.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            return new TaskCollection(matches);
        }

        /// <summary>Deletes the named task; throws <see cref="FileNotFoundException"/> if there is none.</summary>
        public void DeleteTask(string name)
        {
            var key = NormalizeName(name);
            lock (TasksLock)
            {
                if (!Tasks.Remove(key))
                {
                    throw new FileNotFoundException($"The task '{name}' does not exist.", name);
                }
            }
        }

        /// <summary>
        /// Registers a copy of <paramref name="definition"/> under the name <paramref name="path"/>
        /// (a leading '\' is allowed), replacing any task of the same name; returns the new task.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            var name = NormalizeName(path);
            var task = new Task(name, definition.Copy());
            lock (TasksLock)
            {
                Tasks[name] = task;
            }

            return task;
        }

        /// <summary>Turns a root-folder path into a task name, rejecting empty names and subfolders.</summary>
        private static string NormalizeName(string path)
        {
            var name = path?.TrimStart('\\') ?? string.Empty;
            if (name.Trim().Length == 0)
            {
                throw new ArgumentException("A task name is required.", nameof(path));
            }

            if (name.IndexOf('\\') >= 0)
            {
                throw new ArgumentException("Only tasks in the root folder are supported.", nameof(path));
            }

            return name;
        }
    }

    /// <summary>A read-only list of tasks returned by <see cref="TaskFolder.GetTasks"/>.</summary>
    public sealed class TaskCollection : IEnumerable<Task>
    {
        private readonly List<Task> tasks;

        internal TaskCollection(List<Task> tasks)
        {
            this.tasks = tasks;
        }

        /// <summary>Gets the number of tasks.</summary>
        public int Count => tasks.Count;

        /// <summary>Gets the task at <paramref name="index"/>.</summary>
        public Task this[int index] => tasks[index];

        /// <inheritdoc />
        public IEnumerator<Task> GetEnumerator()
        {
            return tasks.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A registered task.</summary>
    public sealed class Task
    {
        internal Task(string name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
        }

        /// <summary>Gets the task name.</summary>
        public string Name { get; }

        /// <summary>Gets the definition as registered.</summary>
        public TaskDefinition Definition { get; }

        /// <summary>Gets whether the task is enabled (its definition's Settings.Enabled).</summary>
        public bool Enabled => Definition.Settings.Enabled;

        /// <summary>
        /// Gets the earliest next run over the triggers, computed now from <see cref="DateTime.Now"/>;
        /// <see cref="DateTime.MinValue"/> when the task is disabled or no trigger runs again.
        /// </summary>
        public DateTime NextRunTime
        {
            get
            {
                if (!Enabled)
                {
                    return DateTime.MinValue;
                }

                var now = DateTime.Now;
                var next = DateTime.MinValue;
                foreach (var trigger in Definition.Triggers)
                {
                    var run = trigger.GetNextRun(now);
                    if (run.HasValue && (next == DateTime.MinValue || run.Value < next))
                    {
                        next = run.Value;
                    }
                }

                return next;
            }
        }
    }

    /// <summary>What a task does and when: triggers, actions, settings and principal.</summary>
    public sealed class TaskDefinition
    {
        internal TaskDefinition()
        {
        }

        /// <summary>Gets the registration information.</summary>
        public TaskRegistrationInfo RegistrationInfo { get; private set; } = new TaskRegistrationInfo();

        /// <summary>Gets the triggers.</summary>
        public TriggerCollection Triggers { get; private set; } = new TriggerCollection();

        /// <summary>Gets the actions.</summary>
        public ActionCollection Actions { get; private set; } = new ActionCollection();

        /// <summary>Gets the settings.</summary>
        public TaskSettings Settings { get; private set; } = new TaskSettings();

        /// <summary>Gets the security principal.</summary>
        public TaskPrincipal Principal { get; private set; } = new TaskPrincipal();

        /// <summary>Makes an independent copy, so later edits to the original do not reach it.</summary>
        internal TaskDefinition Copy()
        {
            var copy = new TaskDefinition
            {
                RegistrationInfo = new TaskRegistrationInfo { Description = RegistrationInfo.Description },
                Settings = new TaskSettings
                {
                    Enabled = Settings.Enabled,
                    DisallowStartIfOnBatteries = Settings.DisallowStartIfOnBatteries,
                    StopIfGoingOnBatteries = Settings.StopIfGoingOnBatteries
                },
                Principal = new TaskPrincipal { RunLevel = Principal.RunLevel }
            };

            foreach (var trigger in Triggers)
            {
                copy.Triggers.Add(trigger.Copy());
            }

            foreach (var action in Actions)
            {
                copy.Actions.Add(action.Copy());
            }

            return copy;
        }
    }

    /// <summary>Descriptive information about a task.</summary>
    public sealed class TaskRegistrationInfo
    {
        /// <summary>Gets or sets the description.</summary>
        public string Description { get; set; }
    }

    /// <summary>Task settings.</summary>
    public sealed class TaskSettings
    {
        /// <summary>Gets or sets whether the task may run; a disabled task has no next run. Default true.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Gets or sets whether the task may not start on battery power (stored only). Default true.</summary>
        public bool DisallowStartIfOnBatteries { get; set; } = true;

        /// <summary>Gets or sets whether the task stops when going on battery power (stored only). Default true.</summary>
        public bool StopIfGoingOnBatteries { get; set; } = true;
    }

    /// <summary>The account and privileges a task runs with.</summary>
    public sealed class TaskPrincipal
    {
        /// <summary>Gets or sets the run level (stored only). Default <see cref="TaskRunLevel.LUA"/>.</summary>
        public TaskRunLevel RunLevel { get; set; } = TaskRunLevel.LUA;
    }

    /// <summary>The triggers of a task definition.</summary>
    public sealed class TriggerCollection : IEnumerable<Trigger>
    {
        private readonly List<Trigger> triggers = new List<Trigger>();

        internal TriggerCollection()
        {
        }

        /// <summary>Gets the number of triggers.</summary>
        public int Count => triggers.Count;

        /// <summary>Adds a trigger and returns it.</summary>
        public TTrigger Add<TTrigger>(TTrigger trigger) where TTrigger : Trigger
        {
            if (trigger == null)
            {
                throw new ArgumentNullException(nameof(trigger));
            }

            triggers.Add(trigger);
            return trigger;
        }

        /// <inheritdoc />
        public IEnumerator<Trigger> GetEnumerator()
        {
            return triggers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The actions of a task definition.</summary>
    public sealed class ActionCollection : IEnumerable<Action>
    {
        private readonly List<Action> actions = new List<Action>();

        internal ActionCollection()
        {
        }

        /// <summary>Gets the number of actions.</summary>
        public int Count => actions.Count;

        /// <summary>Adds an action and returns it.</summary>
        public TAction Add<TAction>(TAction action) where TAction : Action
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            actions.Add(action);
            return action;
        }

        /// <inheritdoc />
        public IEnumerator<Action> GetEnumerator()
        {
            return actions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>When a task runs.</summary>
    public abstract class Trigger
    {
        /// <summary>Gets or sets when the trigger becomes active (and, for repeating triggers, the time of day).</summary>
        public DateTime StartBoundary { get; set; } = DateTime.MinValue;

        /// <summary>Gets or sets the last moment the trigger may run; <see cref="DateTime.MaxValue"/> means none.</summary>
        public DateTime EndBoundary { get; set; } = DateTime.MaxValue;

        /// <summary>Gets the first run strictly after <paramref name="now"/>, or null if there is none.</summary>
        internal abstract DateTime? GetNextRun(DateTime now);

        /// <summary>Makes an independent copy.</summary>
        internal Trigger Copy()
        {
            return (Trigger)MemberwiseClone();
        }
    }

    /// <summary>Runs once, at <see cref="Trigger.StartBoundary"/>.</summary>
    public sealed class TimeTrigger : Trigger
    {
        /// <inheritdoc />
        internal override DateTime? GetNextRun(DateTime now)
        {
            if (StartBoundary > now && StartBoundary <= EndBoundary)
            {
                return StartBoundary;
            }

            return null;
        }
    }

    /// <summary>
    /// Runs at the time of day of <see cref="Trigger.StartBoundary"/> on the chosen days, every
    /// <see cref="WeeksInterval"/> weeks counted from the (Sunday-based) week of the start.
    /// </summary>
    public sealed class WeeklyTrigger : Trigger
    {
        private short weeksInterval;

        /// <summary>Creates a weekly trigger.</summary>
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek = DaysOfTheWeek.Sunday, short weeksInterval = 1)
        {
            DaysOfWeek = daysOfWeek;
            WeeksInterval = weeksInterval;
        }

        /// <summary>Gets or sets the days the trigger runs on.</summary>
        public DaysOfTheWeek DaysOfWeek { get; set; }

        /// <summary>Gets or sets the number of weeks between runs; at least 1.</summary>
        public short WeeksInterval
        {
            get => weeksInterval;
            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "The weeks interval must be at least 1.");
                }

                weeksInterval = value;
            }
        }

        /// <inheritdoc />
        internal override DateTime? GetNextRun(DateTime now)
        {
            var from = now > StartBoundary ? now : StartBoundary;
            var timeOfDay = StartBoundary.TimeOfDay;
            var startWeek = WeekNumber(StartBoundary);

            // Every run pattern repeats within WeeksInterval weeks; one more week covers the
            // partial week at the beginning. Stop early at the end boundary or the calendar's end.
            var lastDay = EndBoundary.Date;
            var searchDays = (7 * WeeksInterval) + 7;
            if ((DateTime.MaxValue.Date - from.Date).TotalDays > searchDays && from.Date.AddDays(searchDays) < lastDay)
            {
                lastDay = from.Date.AddDays(searchDays);
            }

            for (var day = from.Date; day <= lastDay; day = day.AddDays(1))
            {
                var run = day + timeOfDay;
                if (run > now && run >= StartBoundary && run <= EndBoundary &&
                    (DaysOfWeek & DayFlag(day.DayOfWeek)) != 0 &&
                    (WeekNumber(day) - startWeek) % WeeksInterval == 0)
                {
                    return run;
                }

                if (day == DateTime.MaxValue.Date)
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>Maps a day of the week to its flag.</summary>
        private static DaysOfTheWeek DayFlag(DayOfWeek day)
        {
            return (DaysOfTheWeek)(1 << (int)day);
        }

        /// <summary>Numbers weeks starting on Sunday; 0001-01-01 (a Monday) is in week 0.</summary>
        private static long WeekNumber(DateTime date)
        {
            return ((date.Ticks / TimeSpan.TicksPerDay) + 1) / 7;
        }
    }

    /// <summary>Something a task does when it runs.</summary>
    public abstract class Action
    {
        /// <summary>Makes an independent copy.</summary>
        internal Action Copy()
        {
            return (Action)MemberwiseClone();
        }
    }

    /// <summary>Starts a program (stored only; the stand-in never runs it).</summary>
    public sealed class ExecAction : Action
    {
        /// <summary>Creates an action that starts <paramref name="path"/>.</summary>
        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        /// <summary>Gets or sets the program path.</summary>
        public string Path { get; set; }

        /// <summary>Gets or sets the command-line arguments.</summary>
        public string Arguments { get; set; }

        /// <summary>Gets or sets the working directory.</summary>
        public string WorkingDirectory { get; set; }
    }
}
