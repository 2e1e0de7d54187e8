/*
 * Holds one scheduled power task as passed to the notification and expiry handlers: its name,
 * monitor serial number, next run time and mode.
 */
using IXVEVO.Displays.Enum;
using System;

namespace IXVEVO.Landarex.Host.Agent.Scheduler
{
    public class SchedulerData
    {
        public string SchedulerName { get; set; }
        public string SerialNumber { get; set; }
        public DateTime NextRunTime { get; set; }
        public bool IsNotified { get; set; }
        public string OccursValue { get; set; }
        public SubVcpFunction SchedulerMode { get; set; }
    }
}
