/*
 * Exercises the agent's rules and error paths through the shared AgentFixture, which sends text
 * commands, waits for the matching ack or data packet, and exposes the command handler and the
 * monitors XML file. A JobTests instance built on the same fixture supplies ReadVcp, which reads a
 * VCP value back from a monitor chosen by serial. Tests that change shared state, such as the
 * monitors file or the IXVEVO_MONITORS variable, put it back in finally blocks so later tests in
 * the "Agent" collection start from the same setup.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.CommandEngine.ParserModel;
using IXVEVO.Displays.Common;
using IXVEVO.Displays.Common.Interop;
using IXVEVO.Displays.Common.Interop.Structures;
using IXVEVO.Displays.Crypto;
using IXVEVO.Displays.Display;
using IXVEVO.Displays.Enum;
using IXVEVO.Displays.Utilities;
using IXVEVO.Landarex.Host.Agent.DisplayManager;
using IXVEVO.Landarex.Host.Agent.Unity;
using Microsoft.Win32.TaskScheduler;
using Xunit;
using static AgentFixture;
using static JobTests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
[Collection("Agent")]
public class RuleTests
{
    private readonly AgentFixture fixture;
    /// <summary>
    /// Reuses the job tests' helpers against the same fixture instead of repeating them here.
    /// </summary>
    private readonly JobTests jobs;

    public RuleTests(AgentFixture fixture)
    {
        this.fixture = fixture;
        jobs = new JobTests(fixture);
    }

    [Fact]
    public void ColourPresets_MatchExactly_FallBackToTheLegacyEquivalent_OrFail()
    {
        // A V2 monitor takes the preset as sent, so the same value reads back.
        var v2 = new Command { CommandId = (ushort)VcpFunction.COLOR_PRESET_SELECT, Value = (uint)SubVcpFunction.Color_6500K_3029 };
        Assert.True(fixture.CommandHandler.ProcessColorCommand(v2, fixture.CommandHandler.GetMonitorBySerialnumber(V2Serial)));
        Assert.Equal((int)SubVcpFunction.Color_6500K_3029, jobs.ReadVcp(V2Serial, VcpFunction.COLOR_PRESET_SELECT));

        var legacy = new Command { CommandId = (ushort)VcpFunction.COLOR_PRESET_SELECT, Value = (uint)SubVcpFunction.Color_SRGB_3027 };
        Assert.True(fixture.CommandHandler.ProcessColorCommand(legacy, fixture.CommandHandler.GetMonitorBySerialnumber(LegacySerial)));
        // On the legacy monitor the command object itself is rewritten in place, to
        // INPUT_COLOR_FORMAT with the legacy sRGB value, and that rewritten value is what reaches
        // the monitor.
        Assert.Equal(((ushort)VcpFunction.INPUT_COLOR_FORMAT, (uint)SubVcpFunction.COLOR_SRGB_519), (legacy.CommandId, legacy.Value));
        Assert.Equal((int)SubVcpFunction.COLOR_SRGB_519, jobs.ReadVcp(LegacySerial, VcpFunction.INPUT_COLOR_FORMAT));

        // A preset with no legacy equivalent makes ProcessColorCommand return false and sets the
        // command's status to Failed.
        var unmatched = new Command { CommandId = (ushort)VcpFunction.COLOR_PRESET_SELECT, Value = (uint)SubVcpFunction.COLOR_USER_850 };
        Assert.False(fixture.CommandHandler.ProcessColorCommand(unmatched, fixture.CommandHandler.GetMonitorBySerialnumber(LegacySerial)));
        Assert.Equal(CommandStatus.Failed, unmatched.CommandStatus);
    }

    [Fact]
    public void Theft_DisableAndPinChange_AndAMonitorThatDoesNotAnswerStaysUnlocked()
    {
        var path = @"SOFTWARE\IXVEVO\DisplayService";
        fixture.Send($"theft enable {V2Serial} 12 345 30", Ack(AckType.TheftDeterrent));
        // The PIN travels as two groups that are joined, so the new PIN "34 567" is stored as
        // "34567"; changing the PIN leaves the status at Enable.
        var changed = fixture.Send($"theft changepin {V2Serial} 12 345 34 567 30", Ack(AckType.TheftDeterrent));
        Assert.Equal(TheftDeterrentAction.Enable, changed.TheftDeterrentStatusPacket.TheftDeterrentAction);
        // The registry holds the PIN encrypted, so it is decrypted before being compared.
        Assert.Equal("34567", new CipherHandler().DecryptData(RegistryHandler.Read(V2Serial, "TheftPin", path)));

        var disabled = fixture.Send($"theft disable {V2Serial} 34 567", Ack(AckType.TheftDeterrent));
        Assert.Equal(TheftDeterrentAction.Disable, disabled.TheftDeterrentStatusPacket.TheftDeterrentAction);
        Assert.Equal((int)SubVcpFunction.THEFT_OFF_851, jobs.ReadVcp(V2Serial, VcpFunction.THEFT_SELECT));

        // The raw text is kept so the finally block can restore the shared file exactly.
        var original = File.ReadAllText(fixture.MonitorsPath);
        var silent = XDocument.Parse(original);
        // Setting ddc to false on the first monitor element makes that monitor stop answering.
        silent.Root.Elements().First().SetAttributeValue("ddc", "false");
        try
        {
            silent.Save(fixture.MonitorsPath);
            var failed = fixture.Send($"theft enable {V2Serial} 12 345 30", Ack(AckType.TheftDeterrent));
            // An enable that the monitor never confirms is reported as Disable, and the stored
            // status stays Disable.
            Assert.Equal(TheftDeterrentAction.Disable, failed.TheftDeterrentStatusPacket.TheftDeterrentAction);
            Assert.Equal("Disable", RegistryHandler.Read(V2Serial, "TheftStatus", path));
        }
        finally
        {
            File.WriteAllText(fixture.MonitorsPath, original);
        }
    }

    [Fact]
    public void SchedulerTriggers_OnceRunsTheNextDay_CustomOnItsDays_OnBoardHoursExpire()
    {
        var scheduler = UnityManager.SchedulerHandlerInstance;
        // The start is 23:30 today; the Once task is expected to run next at 23:30 tomorrow.
        var start = DateTime.Today.AddHours(23).AddMinutes(30);
        var once = new SchedulerDto { Monitor = new MonitorDto { SerialNumber = LegacySerial }, SchedulerUniqueName = "R-once", StartTime = start, OccursType = OccursType.Once };
        // DaysOfWeek is a bit mask, 2 | 8 = 10, which the check below expects to map to Monday and
        // Wednesday.
        var custom = new SchedulerDto { Monitor = once.Monitor, SchedulerUniqueName = "R-custom", StartTime = start, OccursType = OccursType.Customize, DaysOfWeek = 2 | 8, IsEndDateNone = true };
        var onBoard = new SchedulerDto { Monitor = once.Monitor, SchedulerUniqueName = "R-onboard", StartTime = start, OccursType = OccursType.Weekdays, IsEndDateNone = true };
        Assert.True(scheduler.CreateScheduler(once, (int)SchedulerAction.PowerOff));
        Assert.True(scheduler.CreateScheduler(custom, (int)SchedulerAction.PowerOff));
        // With the third argument false, the task is expected to exist but be disabled with no
        // next run, so NextRunTime is DateTime.MinValue.
        Assert.True(scheduler.CreateScheduler(onBoard, (int)SchedulerAction.PowerOff, false));

        Assert.Equal(start.AddDays(1), FindTask("DisplayServiceTask_R-once").NextRunTime);
        var customRun = FindTask("DisplayServiceTask_R-custom").NextRunTime;
        Assert.Contains(customRun.DayOfWeek, new[] { DayOfWeek.Monday, DayOfWeek.Wednesday });
        Assert.True(customRun > DateTime.Now && customRun <= DateTime.Now.AddDays(7));
        var onBoardTask = FindTask("DisplayServiceTask_R-onboard");
        Assert.Equal((false, DateTime.MinValue), (onBoardTask.Enabled, onBoardTask.NextRunTime));

        // Only the shared "R-" prefix is passed, and the call must report success.
        Assert.True(scheduler.DeleteScheduler("R-"));
        Assert.Null(FindTask("DisplayServiceTask_R-"));
    }

    [Fact]
    public void Routing_SkipsAnUnreadablePacket_AndALogoChangeResendsTheMonitors()
    {
        // A 3-byte packet and a 40-byte all-zero packet must both be skipped without throwing, so
        // the commands after them still work.
        fixture.Agent.ProcessMessage(new byte[] { 1, 2, 3 });
        fixture.Agent.ProcessMessage(new byte[40]);

        fixture.Send($"set {V2Serial} LOGO_SELECTION 1", Ack(AckType.FeatureSet));
        // Changing the logo must push a status update that lists both monitors.
        var update = fixture.Expect(Data(DataRequestType.RequestMonitorStatusUpdate), 20);
        Assert.Equal(2, update.Monitors.Count);
    }

    [Fact]
    public void Firmware_FromAMissingPackage_FailsWithTheReason()
    {
        // A file URI to a random name in the temp folder, so the package cannot exist.
        var missing = new Uri(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fw")).AbsoluteUri;

        var ack = fixture.Send($"firmware {Environment.MachineName} {missing} {V2Serial}", Ack(AckType.FileTransferResponse), 60);

        Assert.Equal((AckStatus.Failed, "Firmware package download failed"), (ack.TransferStatusDtOs.Single().AckStatus, ack.TransferStatusDtOs.Single().StatusMessage));
    }

    [Fact]
    public void Edid_InvalidBlockLeavesTheFieldsEmpty_NoSerialTextFallsBackToTheNumber()
    {
        // Cloned so the discovered model's own block is never altered.
        var edid = (byte[])UnityManager.DisplayModelMakerInstance.MonitorModelSet.Single(model => model.SerialNumber == V2Serial).EdidBlock.Clone();
        var corrupt = new MonitorModel { EdidBlock = (byte[])edid.Clone() };
        // Bumping the last byte breaks the block's checksum, because the 128 bytes must sum to 0
        // modulo 256, so parsing must leave the name null and the serial empty.
        corrupt.EdidBlock[127]++;
        EdidParser.FillEdidData(corrupt);
        Assert.Null(corrupt.ProductNameDescription);
        Assert.Equal(string.Empty, EdidParser.GetSerialNumber(corrupt));

        // Walks the four 18-byte descriptors at offsets 54, 72, 90 and 108.
        for (var offset = 54; offset < 126; offset += 18)
        {
            if (edid[offset] == 0 && edid[offset + 3] == 0xFF)
            {
                // Changing the tag from 0xFF to 0x10 lowers the sum by 0xEF; adding 0xEF to byte
                // 127 restores it, so the block stays valid but has no serial text.
                edid[127] += (byte)(edid[offset + 3] - 0x10);
                edid[offset + 3] = 0x10;
            }
        }

        // Without a serial text descriptor, the serial is expected to be bytes 12 to 15 read as a
        // UInt32 and printed in decimal.
        Assert.Equal(BitConverter.ToUInt32(edid, 12).ToString(), EdidParser.GetSerialNumber(new MonitorModel { EdidBlock = edid }));
    }

    [Fact]
    public void Discovery_DropsAMonitorWhoseDdcDoesNotAnswer()
    {
        // Discovery runs against a temp copy so the shared monitors file stays untouched.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        var monitors = XDocument.Load(fixture.MonitorsPath);
        monitors.Root.Elements().Last().SetAttributeValue("ddc", "false");
        monitors.Save(path);
        Environment.SetEnvironmentVariable("IXVEVO_MONITORS", path);
        try
        {
            var discovery = new DisplayModelMaker(UnityManager.LoggerInstance);
            // Only V2Serial remains, because the last monitor's DDC no longer answers.
            Assert.Equal(new[] { V2Serial }, discovery.MonitorDtoList.Select(monitor => monitor.SerialNumber));
        }
        finally
        {
            // Points discovery back at the fixture's file before the temp copy is deleted.
            Environment.SetEnvironmentVariable("IXVEVO_MONITORS", fixture.MonitorsPath);
            File.Delete(path);
        }
    }

    [Fact]
    public void DisplayWatcher_RaisesOnArrivalAndLidClose_NotOnRemovalOrTheFirstLidReport()
    {
        // WndProc is called directly with a zero handle, so no real window is needed.
        var watcher = new DisplayChangeWatcher(UnityManager.LoggerInstance);
        var changes = 0;
        watcher.DisplayChanged += () => changes++;
        var handled = false;

        // A removal must not raise the event, but an arrival must.
        watcher.WndProc(IntPtr.Zero, Constants.WM_DEVICECHANGE, new IntPtr(Constants.DBT_DEVICEREMOVECOMPLETE), IntPtr.Zero, ref handled);
        Assert.Equal(0, changes);
        watcher.WndProc(IntPtr.Zero, Constants.WM_DEVICECHANGE, new IntPtr(Constants.DBT_DEVICEARRIVAL), IntPtr.Zero, ref handled);
        Assert.Equal(1, changes);

        // Three power-setting reports with payloads 1, 1 and 0 are sent in turn.
        foreach (var lid in new byte[] { 1, 1, 0 })
        {
            var settings = new PowerBroadCastSettings { PowerSetting = new Guid(0xBA3E0F4D, 0xB817, 0x4094, 0xA2, 0xD1, 0xD5, 0x63, 0x79, 0xE6, 0xA0, 0xF3), DataLength = 1, Data = lid };
            // The struct is copied into unmanaged memory to serve as the message's lParam, and
            // that memory is freed after each call.
            var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(settings));
            // false is passed because freshly allocated memory holds no earlier struct to release.
            Marshal.StructureToPtr(settings, pointer, false);
            watcher.WndProc(IntPtr.Zero, Constants.WM_POWERBROADCAST, new IntPtr(Constants.PBT_POWERSETTINGCHANGE), pointer, ref handled);
            Marshal.FreeHGlobal(pointer);
        }

        // Two in total means the arrival plus exactly one of the three reports.
        Assert.Equal(2, changes);
    }
}
