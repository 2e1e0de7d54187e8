using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.CommandEngine.PacketParser;
using IXVEVO.Displays.CommandEngine.ParserModel;
using IXVEVO.Displays.Common;
using IXVEVO.Displays.Common.Interop;
using IXVEVO.Displays.Common.Interop.Structures;
using IXVEVO.Displays.Crypto;
using IXVEVO.Displays.Display;
using IXVEVO.Displays.Display.VCPManager;
using IXVEVO.Displays.Enum;
using IXVEVO.Displays.Utilities;
using IXVEVO.Landarex.Host.Agent.Properties;
using IXVEVO.Landarex.Host.Agent.Scheduler;
using IXVEVO.Landarex.Host.Agent.Unity;
using Microsoft.Win32.TaskScheduler;
using Xunit;
using static AgentFixture;

/// <summary>One test a job of the agent, through the agent as MainWindow joins it.</summary>
[Collection("Agent")]
public class JobTests
{
    /// <summary>
    /// The key the fixture creates with LogLevel; per-monitor values such as TheftStatus and
    /// TheftPin are read under it by serial number.
    /// </summary>
    private const string ServicePath = @"SOFTWARE\IXVEVO\DisplayService";
    private readonly AgentFixture fixture;

    /// <summary>
    /// xUnit passes in the collection's shared fixture, so registry values, tasks and VCP settings
    /// left by earlier tests are still there.
    /// </summary>
    public JobTests(AgentFixture fixture)
    {
        this.fixture = fixture;
    }

    /// <summary>
    /// Returns the AckResponse only when the payload is a PacketParserEngine whose ack has the
    /// given type; raw bytes or other packets give null, which Expect treats as no match and keeps
    /// waiting.
    /// </summary>
    internal static Func<HeaderPacket, object, AckResponse> Ack(AckType type) =>
        (header, payload) => (payload as PacketParserEngine)?.AckResponse?.AckType == type ? ((PacketParserEngine)payload).AckResponse : null;

    /// <summary>
    /// Checks CommandType before casting, so the PacketParserEngine cast only runs on DataResult
    /// packets; the DataResult is returned only when its RequestType matches.
    /// </summary>
    internal static Func<HeaderPacket, object, DataResult> Data(DataRequestType type) =>
        (header, payload) => header.CommandType == CommandType.DataResult && ((PacketParserEngine)payload).DataResult.RequestType == type ? ((PacketParserEngine)payload).DataResult : null;

    /// <summary>
    /// Finds the monitor by serial and reads the feature's current value through the agent's own
    /// VcpHandler; the two out values are dropped.
    /// </summary>
    internal int ReadVcp(string serial, VcpFunction vcpFunction)
    {
        var monitor = fixture.CommandHandler.GetMonitorBySerialnumber(serial);
        return UnityManager.VcpHandlerInstance.ExecuteGetVcp(vcpFunction, monitor.IsHpManufactured, monitor.ProductNameDescription, monitor.MonitorHandle, out _, out _);
    }

    /// <summary>
    /// The name is used as a regular expression, and the first matching task in the root folder is
    /// returned, or null when there is none.
    /// </summary>
    internal static Task FindTask(string name) => new TaskService().RootFolder.GetTasks(new Regex(name)).FirstOrDefault();

    [Fact]
    public void Start_TakesTheLogLevelFromTheRegistry()
    {
        // Both messages carry a fresh GUID, so the search below only finds this run's lines in a
        // log file that other runs share.
        Assert.Equal("Informational", RegistryHandler.ReadBaseKey("LogLevel", @"SOFTWARE\IXVEVO\DisplayService"));
        var verbose = Guid.NewGuid().ToString();
        var informational = Guid.NewGuid().ToString();
        UnityManager.LoggerInstance.WriteLog(EventLevel.Verbose, verbose);
        UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, informational);

        // FileShare.ReadWrite lets the read succeed while the file may still be open for writing.
        var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVEVO", "IXVEVO Display Service", Settings.Default.fileName);
        using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        {
            var log = reader.ReadToEnd();
            Assert.Contains(informational, log);
            Assert.DoesNotContain(verbose, log);
        }
    }

    [Fact]
    public void Connect_IntroducesTheHostAndItsMonitors_AgainAfterTheServerRestarts()
    {
        // The new server listens on the same port; the fixture's ConnectionPoll thread has to
        // reconnect by itself, which is why the wait below is 40 seconds.
        fixture.RestartServer();

        var hello = fixture.Expect((header, payload) => header.CommandType == CommandType.Initialize ? ((PacketParserEngine)payload).InitializePacket : null, 40);
        Assert.Equal(Dns.GetHostName(), hello.HostName);
        Assert.False(string.IsNullOrEmpty(hello.IpAddress));
        // The monitor list follows the Initialize packet, in the order of the monitors file.
        var monitors = fixture.Expect((header, payload) => header.CommandType == CommandType.CommFromHostToServer ? (List<MonitorDto>)payload : null);
        Assert.Equal(new[] { V2Serial, LegacySerial }, monitors.Select(monitor => monitor.SerialNumber));
    }

    [Fact]
    public void Discovery_ReadsEdidCapabilitiesAndCachesInTheRegistry()
    {
        // The agent has already discovered these monitors from the fixture's copy of the monitors
        // file.
        var monitors = UnityManager.DisplayModelMakerInstance.MonitorDtoList;
        var v2 = monitors.Single(monitor => monitor.SerialNumber == V2Serial);
        Assert.Equal(new object[] { "HWP", "LX2410", "2023", "24", true, false, "LX2410-PN01" },
            new object[] { v2.Manufacture, v2.ProductNameDescription, v2.YoM, v2.ScreenSize, v2.IsHpManufactured, v2.IsLegacy, v2.PartNumber });
        Assert.Contains(v2.MonitorFeatures, feature => feature.Feature.FeatureEnum == (int)VcpFunction.POWER_ON_HOUR);
        Assert.Contains(v2.SubFeatures, sub => sub.SubFeatureEnum == (int)SubVcpFunction.Color_6500K_3029 && sub.MonitorFeature.Feature.FeatureEnum == (int)VcpFunction.COLOR_PRESET_SELECT);

        var legacy = monitors.Single(monitor => monitor.SerialNumber == LegacySerial);
        Assert.Equal(new object[] { "ABC", "ABC1950", "2019", false, true }, new object[] { legacy.Manufacture, legacy.ProductNameDescription, legacy.YoM, legacy.IsHpManufactured, legacy.IsLegacy });
        Assert.Contains(legacy.SubFeatures, sub => sub.SubFeatureEnum == (int)SubVcpFunction.COLOR_SRGB_519 && sub.MonitorFeature.Feature.FeatureEnum == (int)VcpFunction.INPUT_COLOR_FORMAT);
        Assert.DoesNotContain(legacy.MonitorFeatures, feature => feature.Feature.FeatureEnum == (int)VcpFunction.POWER_ON_HOUR);

        // Discovery also caches the product name in the registry under the monitor's serial.
        Assert.Equal("LX2410", RegistryHandler.Read(V2Serial, "PRODUCTNAMEDESCRIPTION", Settings.Default.registryPath));
    }

    [Fact]
    public void FeatureSet_IsAppliedAndAcknowledged()
    {
        // Send drains the queue first, so an earlier FeatureSet ack cannot satisfy this match.
        var ack = fixture.Send($"set {V2Serial} TV_BRIGHTNESS 70", Ack(AckType.FeatureSet));

        Assert.Equal(CommandStatus.Success, ack.CommandStatusPacket.Commands.Single().CommandStatus);
        Assert.Equal(V2Serial, ack.CommandStatusPacket.MonitorSerialNumber);
        Assert.Equal(70, ReadVcp(V2Serial, VcpFunction.TV_BRIGHTNESS));
    }

    [Fact]
    public void RawVcpSet_IsAppliedAndAcknowledged()
    {
        // The code in the command line is read as hex (0x12 below), the value as decimal (33).
        var ack = fixture.Send($"vcpset {V2Serial} 12 33", Ack(AckType.VcpRequest));

        // The ack lists VCP commands; only the last entry is checked.
        Assert.Equal(CommandStatus.Success, ack.CommandStatusPacket.VcpCommands.Last().CommandStatus);
        var monitor = fixture.CommandHandler.GetMonitorBySerialnumber(V2Serial);
        Assert.Equal(33u, MonitorHandler.GetVcpFeature(monitor.MonitorHandle, 0x12).CurrentValue);
        // Reading the value back through the server checks the agent's vcpget path, not just the
        // set.
        var read = fixture.Send($"vcpget {V2Serial} 12", Ack(AckType.VcpRequest));
        Assert.Equal(33u, read.CommandStatusPacket.VcpCommands.Last().Value);
    }

    [Fact]
    public void TheftEnable_LocksTheMonitorAndKeepsStatusAndPin()
    {
        // The PIN is given in two parts, 12 and 345, which are stored joined as "12345".
        var ack = fixture.Send($"theft enable {V2Serial} 12 345 30", Ack(AckType.TheftDeterrent));

        Assert.Equal(TheftDeterrentAction.Enable, ack.TheftDeterrentStatusPacket.TheftDeterrentAction);
        Assert.Equal((int)SubVcpFunction.THEFT_ON_852, ReadVcp(V2Serial, VcpFunction.THEFT_SELECT));
        // Status is stored as the enum's description text, and the PIN is stored encrypted and is
        // decrypted here.
        Assert.Equal(GetDescriptor.GetDescription(TheftDeterrentAction.Enabled), RegistryHandler.Read(V2Serial, "TheftStatus", ServicePath));
        Assert.Equal("12345", new CipherHandler().DecryptData(RegistryHandler.Read(V2Serial, "TheftPin", ServicePath)));
    }

    [Fact]
    public void Toast_IsShownAndAcknowledged()
    {
        var ack = fixture.Send("toast Monitors will update tonight", Ack(AckType.ClientMessage));

        Assert.Equal(AckStatus.Success, ack.AckStatus);
    }

    [Fact]
    public void FirmwareUpdate_ReportsAStatusPerMonitor()
    {
        // A 256-byte zero-filled temp file is the firmware package, handed to the agent as a file
        // URI.
        var package = Path.GetTempFileName();
        File.WriteAllBytes(package, new byte[256]);

        var ack = fixture.Send($"firmware {Dns.GetHostName()} {new Uri(package).AbsoluteUri} {V2Serial} {LegacySerial}", Ack(AckType.FileTransferResponse), 60);

        Assert.Equal(new[] { V2Serial, LegacySerial }, ack.TransferStatusDtOs.Select(status => status.MonitorSerialNumber));
        Assert.All(ack.TransferStatusDtOs, status => Assert.Equal((AckStatus.Success, "Firmware update succeeded"), (status.AckStatus, status.StatusMessage)));
    }

    [Fact]
    public void Schedule_CreatesATaskAndSetsTheMonitorHours_DeleteRemovesIt()
    {
        // Tomorrow at 08:00, so the task cannot fire during the test, and 8 is the hour checked
        // below.
        var start = DateTime.Today.AddDays(1).AddHours(8);
        // Execute only sends the command, so the test polls for the task instead of waiting for an
        // ack.
        Assert.True(fixture.Server.Execute($"schedule {V2Serial} Hours {start:yyyy-MM-ddTHH:mm} Weekdays PowerOff"));
        WaitUntil(() => FindTask("DisplayServiceTask_Hours") != null);

        var task = FindTask("DisplayServiceTask_Hours");
        Assert.False(task.Enabled);
        // The task's arguments are serial|SubVcpStart#action~recurrence, the same form the
        // WM_COPYDATA test sends.
        Assert.Equal($"{V2Serial}|{(int)VcpFunction.SubVcpStart}#{(int)SchedulerAction.PowerOff}~Weekdays", ((ExecAction)task.Definition.Actions.Single()).Arguments);
        Assert.Equal((int)SubVcpFunction.POWER_OFF_HOURS_970, ReadVcp(V2Serial, VcpFunction.POWER_OFF_HOUR));
        // The monitor's power-off time is set to the hour of the schedule's start.
        Assert.Equal(8, ReadVcp(V2Serial, VcpFunction.POWER_OFF_HOUR_SET_TIME));

        Assert.True(fixture.Server.Execute("unschedule Hours"));
        // Unschedule names the schedule without its "DisplayServiceTask_" prefix; the test waits
        // until the task is gone.
        WaitUntil(() => FindTask("DisplayServiceTask_Hours") == null);
    }

    [Fact]
    public void FeatureValues_AreReportedAndTheMonitorClockSet()
    {
        var result = fixture.Send("features", Data(DataRequestType.RequestFeatureAndSubFeatureData));

        Assert.Contains(result.FeatureValues, value => value.Feature.FeatureEnum == (int)VcpFunction.SHARPNESS && value.Value == 5 && value.MaxValue == 10);
        // DayOfWeek counts from Sunday = 0, so on a Wednesday the expected value is DAY_SUNDAY +
        // 3; it is worked out again on each poll, so the check still holds if midnight passes
        // during the wait.
        WaitUntil(() => ReadVcp(V2Serial, VcpFunction.DISPLAY_SENSOR_TIMESTAMP) == (int)VcpFunction.DAY_SUNDAY + (int)DateTime.Now.DayOfWeek);
    }

    [Fact]
    public void StatusRequest_ReportsTheMonitors()
    {
        var result = fixture.Send("status", Data(DataRequestType.RequestMonitorStatusUpdate));

        Assert.Equal(new[] { V2Serial, LegacySerial }, result.Monitors.Select(monitor => monitor.SerialNumber));
    }

    [Fact]
    public void DisplayChange_MarksAnUnpluggedMonitorAndTellsTheServer()
    {
        var original = File.ReadAllText(fixture.MonitorsPath);
        var unplugged = XDocument.Parse(original);
        // Copies the last monitor element as a third monitor on a new adapter and instance.
        var third = new XElement(unplugged.Root.Elements().Last());
        third.SetAttributeValue("adapter", @"\\.\DISPLAY3");
        third.SetAttributeValue("instance", "5&1a2b3c&0&UID4354");
        // Changing the EDID and capabilities strings makes the copy report as a separate monitor,
        // so the agent lists three.
        third.Element("edid").Value = third.Element("edid").Value.Replace("414243303030313935300A2020004F", "414243303030313935310A2020004E");
        third.Element("capabilities").Value = third.Element("capabilities").Value.Replace("14(01 02 05 06 0B 0E)", "14(01(01 02) 02 05 06 0B 0E)");
        unplugged.Root.Add(third);
        try
        {
            // Drops older packets so only the status update caused by this change can match.
            fixture.Drain();
            // The part number is written to the registry before the change; the check on the next
            // update shows that the agent takes it from there.
            RegistryHandler.Write(LegacySerial, "PARTNUMBER", "ABC1950-PN", ServicePath);
            unplugged.Save(fixture.MonitorsPath);
            RaiseDisplayChange();
            // Wraps the Data matcher so updates listing fewer than three monitors are skipped.
            var added = fixture.Expect((header, payload) => Data(DataRequestType.RequestMonitorStatusUpdate)(header, payload)?.Monitors.Count == 3 ? ((PacketParserEngine)payload).DataResult : null, 30);
            Assert.Equal("ABC1950-PN", added.Monitors.Single(monitor => monitor.SerialNumber == LegacySerial).PartNumber);
            // Removing DISPLAY2 unplugs the legacy monitor; it is still reported, but as
            // NotConnected.
            unplugged.Root.Elements().Where(monitor => (string)monitor.Attribute("adapter") == @"\\.\DISPLAY2").Remove();
            unplugged.Save(fixture.MonitorsPath);
            RaiseDisplayChange();
            var update = fixture.Expect(Data(DataRequestType.RequestMonitorStatusUpdate), 30);
            Assert.Equal(DisplayStatus.NotConnected, update.Monitors.Single(monitor => monitor.SerialNumber == LegacySerial).DisplayStatus);
            var result = fixture.Send("features", Data(DataRequestType.RequestFeatureAndSubFeatureData));
            // Sharpness is reported once for each of two monitors, with values 5 and 3 in that
            // order.
            Assert.Equal(new[] { 5, 3 }, result.FeatureValues.Where(value => value.Feature.FeatureEnum == (int)VcpFunction.SHARPNESS).Select(value => value.Value));
        }
        finally
        {
            // Restores the file and raises the event even on failure, so later tests see the
            // original monitors.
            File.WriteAllText(fixture.MonitorsPath, original);
            RaiseDisplayChange();
        }

        // After the restore the legacy monitor is reported as genuine again.
        var replugged = fixture.Expect(Data(DataRequestType.RequestMonitorStatusUpdate), 40);
        Assert.Equal(DisplayStatus.DISPLAY_STATUS_GENUINE, replugged.Monitors.Single(monitor => monitor.SerialNumber == LegacySerial).DisplayStatus);
    }

    private static void RaiseDisplayChange()
    {
        var handled = false;
        // Calls the watcher's window procedure directly with WM_DISPLAYCHANGE, as Windows would on
        // a display change; no window handle is needed.
        UnityManager.DisplayChangeWatcherInstance.WndProc(IntPtr.Zero, Constants.WM_DISPLAYCHANGE, IntPtr.Zero, IntPtr.Zero, ref handled);
    }

    [Fact]
    public void SchedulerProgramMessage_SetsTheMonitor()
    {
        // Same argument form as a scheduled task's action, here with the Sleep action.
        var message = new CopyDataStruct { lpData = $"{V2Serial}|{(int)VcpFunction.SubVcpStart}#{(int)SchedulerAction.Sleep}~Weekdays" };
        // WM_COPYDATA carries a pointer in lParam, so the struct is marshalled into unmanaged
        // memory.
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(message));
        Marshal.StructureToPtr(message, pointer, false);
        try
        {
            var handled = false;
            UnityManager.DisplayChangeWatcherInstance.WndProc(IntPtr.Zero, Constants.WM_COPYDATA, IntPtr.Zero, pointer, ref handled);
        }
        finally
        {
            // DestroyStructure frees the string marshalled inside the struct before the block
            // itself is freed; the finally block makes both run even if WndProc throws.
            Marshal.DestroyStructure(pointer, typeof(CopyDataStruct));
            Marshal.FreeHGlobal(pointer);
        }

        Assert.Equal((int)SubVcpFunction.PowerMode, ReadVcp(V2Serial, VcpFunction.SubVcpStart));
    }

    [Fact]
    public void ScheduledTasks_WarnBeforeRunning_AndExpiredOnesSwitchTheMonitorAndGo()
    {
        // Events arrive on other threads; blocking collections let the test wait for them with a
        // timeout.
        var warnings = new BlockingCollection<SchedulerData>();
        var expired = new BlockingCollection<SchedulerData>();
        // Only tasks whose names match "DisplayServiceTask_Warn" are watched, with 300 as the
        // notification setting.
        UnityManager.SchedulerHandlerInstance.InitializeSchedulerTimeNotification(300, "DisplayServiceTask_Warn");
        UnityManager.SchedulerHandlerInstance.OnSchedulerMonitorOffNotified += warnings.Add;
        UnityManager.SchedulerHandlerInstance.OnSchedulerExpired += expired.Add;

        // Both schedules start two minutes from now, near enough for the agent to warn about or
        // expire them within the 20-second waits below.
        var soon = DateTime.Now.AddMinutes(2);
        Assert.True(fixture.Server.Execute($"schedule {LegacySerial} Warn-off {soon:yyyy-MM-ddTHH:mm} Weekly PowerOff"));
        Assert.True(fixture.Server.Execute($"schedule {V2Serial} Warn-sleep {soon:yyyy-MM-ddTHH:mm} Weekly Sleep"));

        Assert.True(warnings.TryTake(out var warning, 20000));
        // The PowerOff schedule on the legacy monitor raises the warning, with mode MonitorOn.
        Assert.Equal((LegacySerial, SubVcpFunction.MonitorOn), (warning.SerialNumber, warning.SchedulerMode));
        Assert.True(expired.TryTake(out var done, 20000));
        Assert.Equal((V2Serial, SubVcpFunction.PowerMode), (done.SerialNumber, done.SchedulerMode));

        // What MainWindow does with an expired task: switch the monitor, delete the task.
        fixture.CommandHandler.ExecuteSetVcp(VcpFunction.MonitorOff, (int)VcpAction.MonitorOff, fixture.CommandHandler.GetMonitorBySerialnumber(done.SerialNumber));
        UnityManager.SchedulerHandlerInstance.DeleteSchedulerWithName(done.SchedulerName);
        // Checks that the monitor-off set reached the V2 monitor.
        Assert.Equal((int)VcpAction.MonitorOff, ReadVcp(V2Serial, VcpFunction.POWER_MODE_GET_SET));
        Assert.Null(FindTask(done.SchedulerName));
        // Removes the other test task by its short name, so no schedule is left for later tests.
        UnityManager.SchedulerHandlerInstance.DeleteScheduler("Warn-off");
    }

    [Fact]
    public void TheftPinSync_ReappliesTheStoredPin()
    {
        // Stores PIN 21543 in the registry and on the legacy monitor.
        fixture.Send($"theft enable {LegacySerial} 21 543 30", Ack(AckType.TheftDeterrent));
        var monitor = fixture.CommandHandler.GetMonitorBySerialnumber(LegacySerial);
        // Overwrites the lower PIN on the monitor with 0, so only the registry still holds the old
        // value.
        new VcpHandler(UnityManager.DllLoaderInstance, UnityManager.LoggerInstance).ExecuteSetVcp(VcpFunction.SET_THEFT_LOWER_PIN, 0, false, monitor.ProductNameDescription, monitor.MonitorHandle);

        // MainWindow.TheftPinSync's steps for this monitor.
        Assert.True(RegistryHandler.CheckExistance(LegacySerial, ServicePath));
        Assert.Equal(GetDescriptor.GetDescription(TheftDeterrentAction.Enabled), RegistryHandler.Read(LegacySerial, "TheftStatus", ServicePath));
        var pin = new CipherHandler().DecryptData(RegistryHandler.Read(LegacySerial, "TheftPin", ServicePath));
        var vcpHandler = new VcpHandler(UnityManager.DllLoaderInstance, UnityManager.LoggerInstance);
        // The five-digit PIN is split as its first two digits (21) for the low part and the next
        // three (543) for the high part.
        Assert.True(vcpHandler.ExecuteSetVcp(VcpFunction.SetTheftPinLow, int.Parse(pin.Substring(0, 2)), monitor.IsHpManufactured, monitor.ProductNameDescription, monitor.MonitorHandle));
        Assert.True(vcpHandler.ExecuteSetVcp(VcpFunction.SetTheftPinHigh, int.Parse(pin.Substring(2, 3)), monitor.IsHpManufactured, monitor.ProductNameDescription, monitor.MonitorHandle));

        // Both parts on the monitor are back to the stored PIN.
        Assert.Equal((21, 543), (ReadVcp(LegacySerial, VcpFunction.SET_THEFT_LOWER_PIN), ReadVcp(LegacySerial, VcpFunction.SET_THEFT_UPPER_PIN)));
    }

    [Fact]
    public void StarterTask_IsDeleted()
    {
        var starter = new TaskService().NewTask();
        starter.Actions.Add(new ExecAction("IXVEVO.Landarex.Host.Agent.exe", string.Empty));
        // Registers a task under the starter's name so the handler has one to delete.
        new TaskService().RootFolder.RegisterTaskDefinition("DisplayInitialServiceTask", starter);

        // Deleting by full name returns true when the task is removed.
        Assert.True(UnityManager.SchedulerHandlerInstance.DeleteSchedulerWithName("DisplayInitialServiceTask"));
        Assert.Null(FindTask("DisplayInitialServiceTask"));
    }
}
