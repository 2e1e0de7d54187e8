// Stand-in for the Windows Task Scheduler: the Microsoft.Win32.TaskScheduler types that
// SchedulerHandler calls. Tasks are kept in memory for the life of the process (nothing is
// registered with any operating-system scheduler and nothing is ever run); they are shared by
// every TaskService instance, and next run times are computed from the triggers when read.
namespace Microsoft.Win32.TaskScheduler
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
        AllDays = 127
    }

    public enum TaskRunLevel
    {
        LUA,
        Highest
    }

    /// <summary>Entry point to the in-memory task store.</summary>
    public sealed class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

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
        private static readonly Dictionary<string, Task> Tasks = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A snapshot of the tasks whose name matches, in name order.</summary>
        public IEnumerable<Task> GetTasks(Regex filter)
        {
            lock (Tasks)
            {
                return Tasks.Values.Where(task => filter.IsMatch(task.Name)).OrderBy(task => task.Name).ToList();
            }
        }

        public void DeleteTask(string name)
        {
            lock (Tasks)
            {
                Tasks.Remove(name);
            }
        }

        /// <summary>Registers the definition under the name, replacing a task of the same name.</summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            var task = new Task(path, definition);
            lock (Tasks)
            {
                Tasks[path] = task;
            }

            return task;
        }
    }

    public sealed class Task
    {
        internal Task(string name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
        }

        public string Name { get; }

        public TaskDefinition Definition { get; }

        public bool Enabled => Definition.Settings.Enabled;

        /// <summary>
        /// The earliest next run over the triggers, from now; DateTime.MinValue when the task is
        /// disabled or no trigger runs again, as Windows reports it.
        /// </summary>
        public DateTime NextRunTime
        {
            get
            {
                var now = DateTime.Now;
                var runs = Definition.Triggers.Select(trigger => trigger.GetNextRun(now)).Where(run => run.HasValue).ToList();
                return Enabled && runs.Any() ? runs.Min().Value : DateTime.MinValue;
            }
        }
    }

    public sealed class TaskDefinition
    {
        internal TaskDefinition()
        {
        }

        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();

        public List<Trigger> Triggers { get; } = new List<Trigger>();

        public ActionCollection Actions { get; } = new ActionCollection();

        public TaskSettings Settings { get; } = new TaskSettings();

        public TaskPrincipal Principal { get; } = new TaskPrincipal();
    }

    public sealed class TaskRegistrationInfo
    {
        public string Description { get; set; }
    }

    public sealed class TaskSettings
    {
        /// <summary>A disabled task has no next run.</summary>
        public bool Enabled { get; set; } = true;

        public bool DisallowStartIfOnBatteries { get; set; } = true;

        public bool StopIfGoingOnBatteries { get; set; } = true;
    }

    public sealed class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public sealed class ActionCollection : List<Action>
    {
    }

    public abstract class Trigger
    {
        public DateTime StartBoundary { get; set; }

        /// <summary>The last moment the trigger may run; DateTime.MaxValue means none.</summary>
        public DateTime EndBoundary { get; set; } = DateTime.MaxValue;

        /// <summary>The first run after now, or null if there is none.</summary>
        internal abstract DateTime? GetNextRun(DateTime now);
    }

    /// <summary>Runs once, at StartBoundary.</summary>
    public sealed class TimeTrigger : Trigger
    {
        internal override DateTime? GetNextRun(DateTime now)
        {
            return StartBoundary > now && StartBoundary <= EndBoundary ? StartBoundary : (DateTime?)null;
        }
    }

    /// <summary>
    /// Runs at StartBoundary's time of day on the chosen days, every WeeksInterval weeks counted
    /// from the (Sunday-based) week of the start.
    /// </summary>
    public sealed class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek = DaysOfTheWeek.Sunday, short weeksInterval = 1)
        {
            DaysOfWeek = daysOfWeek;
            WeeksInterval = weeksInterval;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }

        public short WeeksInterval { get; set; }

        internal override DateTime? GetNextRun(DateTime now)
        {
            // The pattern repeats within WeeksInterval weeks; one more week covers the first one.
            var from = (now > StartBoundary ? now : StartBoundary).Date;
            for (var day = from; day <= from.AddDays(7 * WeeksInterval + 7); day = day.AddDays(1))
            {
                var run = day + StartBoundary.TimeOfDay;
                if (run > now && run >= StartBoundary && run <= EndBoundary && (DaysOfWeek & (DaysOfTheWeek)(1 << (int)day.DayOfWeek)) != 0
                    && (WeekNumber(day) - WeekNumber(StartBoundary)) % WeeksInterval == 0)
                {
                    return run;
                }
            }

            return null;
        }

        /// <summary>Numbers weeks starting on Sunday (0001-01-01 is a Monday).</summary>
        private static long WeekNumber(DateTime date)
        {
            return (date.Ticks / TimeSpan.TicksPerDay + 1) / 7;
        }
    }

    public abstract class Action
    {
    }

    /// <summary>Starts a program (stored only; the stand-in never runs it).</summary>
    public sealed class ExecAction : Action
    {
        public ExecAction(string path, string arguments)
        {
            Path = path;
            Arguments = arguments;
        }

        public string Path { get; set; }

        public string Arguments { get; set; }
    }
}
