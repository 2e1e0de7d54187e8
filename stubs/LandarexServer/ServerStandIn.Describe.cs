// Stand-in for the Landarex server, for trying and testing the agent on loopback.
// Readable text for the packets that cross the link, either way.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.CommandEngine.PacketParser;
using IXVEVO.Displays.CommandEngine.ParserModel;
using IXVEVO.Displays.CommandEngine.Utility;
using IXVEVO.Displays.Common;
using IXVEVO.Displays.Enum;

namespace IXVEVO.Landarex.ServerStandIn
{
    public partial class ServerStandIn
    {
        /// <summary>
        /// Multi-line text of a packet: the header fields, then its content with enum values
        /// by name. Works for the agent's packets and for the ones this server sends.
        /// </summary>
        public static string Describe(HeaderPacket header, object payload)
        {
            var text = new StringBuilder();
            if (header != null)
            {
                text.AppendLine($"{header.CommandType} packet: PacketId={header.PacketId} Version={header.Version} DataLength={header.DataLength}");
            }

            // Command statuses mean something only in what an agent sends back.
            bool fromAgent = header == null || header.CommandType == CommandType.Response || header.CommandType == CommandType.DataResult;
            switch (payload)
            {
                case null:
                    text.AppendLine("  (no payload)");
                    break;
                case byte[] raw:
                    text.AppendLine($"  payload: {raw.Length} bytes, not a readable object");
                    break;
                case List<MonitorDto> monitors:
                    DescribeMonitors(text, monitors);
                    break;
                case PacketParserEngine engine:
                    DescribeEngine(text, engine, fromAgent);
                    break;
                case FileParser file:
                    text.AppendLine($"  File transfer: {file.FileContent} from {file.Url}");
                    foreach (var host in file.Hosts ?? new List<FileTransferHost>())
                    {
                        text.AppendLine($"    host {host.HostName}: {Join(host.MonitorSerialNumbers)}");
                    }

                    break;
                default:
                    text.AppendLine($"  payload: {payload.GetType().FullName}: {payload}");
                    break;
            }

            return text.ToString().TrimEnd();
        }

        private static void DescribeEngine(StringBuilder text, PacketParserEngine engine, bool fromAgent)
        {
            bool any = false;
            if (engine.InitializePacket != null)
            {
                any = true;
                text.AppendLine($"  Initialize: host {engine.InitializePacket.HostName}, IP {engine.InitializePacket.IpAddress}");
            }

            if (engine.CommandPacket != null)
            {
                any = true;
                var packet = engine.CommandPacket;
                text.AppendLine($"  Command {packet.GetSet} for {Join(packet.MonitorSerialNumbers)}:");
                DescribeCommands(text, packet.Commands, false);
            }

            if (engine.VcpCommandPacket != null)
            {
                any = true;
                var packet = engine.VcpCommandPacket;
                text.AppendLine($"  VCP command {packet.GetSet} for {Join(packet.MonitorSerialNumbers)}:");
                DescribeVcpCommands(text, packet.VcpCommands, packet.GetSet == GetSet.Set, false);
            }

            if (engine.TheftDeterrent != null)
            {
                any = true;
                var theft = engine.TheftDeterrent;
                text.Append($"  Theft deterrent {theft.TheftDeterrentAction} for {Join(theft.MonitorSerialNumbers)}: pins {theft.LowPin}/{theft.HighPin}");
                if (theft.TheftDeterrentAction == TheftDeterrentAction.ChangePin)
                {
                    text.Append($" (old {theft.OldLowPin}/{theft.OldHighPin})");
                }

                text.AppendLine(theft.TheftDeterrentAction == TheftDeterrentAction.Disable ? string.Empty : $", active time {theft.TheftActiveTime}");
            }

            if (engine.MessagePacket != null)
            {
                any = true;
                text.AppendLine($"  Message: \"{engine.MessagePacket.Message}\"");
            }

            if (engine.DataResult != null)
            {
                any = true;
                DescribeDataResult(text, engine.DataResult);
            }

            if (engine.AckResponse != null)
            {
                any = true;
                DescribeAck(text, engine.AckResponse, fromAgent);
            }

            if (!any)
            {
                text.AppendLine("  (empty PacketParserEngine)");
            }
        }

        private static void DescribeAck(StringBuilder text, AckResponse ack, bool fromAgent)
        {
            text.AppendLine($"  Ack {ack.AckType}: {ack.AckStatus}");
            var status = ack.CommandStatusPacket;
            if (status != null)
            {
                text.AppendLine($"    host {status.HostName}, monitor {status.MonitorSerialNumber} (id {status.MonitorId})");
                DescribeCommands(text, status.Commands, fromAgent);
                DescribeVcpCommands(text, status.VcpCommands, true, fromAgent);
            }

            var theft = ack.TheftDeterrentStatusPacket;
            if (theft != null)
            {
                text.AppendLine($"    theft: host {theft.HostName}, monitor {theft.MonitorSerialNumber} (id {theft.MonitorId}), now {theft.TheftDeterrentAction}");
            }

            foreach (var transfer in ack.TransferStatusDtOs ?? new List<TransferStatusDto>())
            {
                text.AppendLine($"    transfer {transfer.TransferType}: host {transfer.HostName}, monitor {transfer.MonitorSerialNumber}: {transfer.AckStatus} \"{transfer.StatusMessage}\"");
            }
        }

        private static void DescribeCommands(StringBuilder text, List<Command> commands, bool withStatus)
        {
            foreach (var command in commands ?? new List<Command>())
            {
                var line = $"    {FunctionName(command.CommandId)}";
                if (command.FeatureType == FeatureType.StringType)
                {
                    line += command.StringValue != null ? $" = \"{command.StringValue}\"" : " (string)";
                }
                else
                {
                    line += $" = {command.Value}";
                    var sub = SubFunctionName(command.Value);
                    if (sub != null)
                    {
                        line += $" ({sub})";
                    }
                }

                text.AppendLine(withStatus ? line + ": " + command.CommandStatus : line);
            }
        }

        private static void DescribeVcpCommands(StringBuilder text, List<VcpCommand> commands, bool withValue, bool withStatus)
        {
            foreach (var command in commands ?? new List<VcpCommand>())
            {
                var line = $"    VCP 0x{command.VcpCode:X2}";
                if (withValue)
                {
                    line += $" = {command.Value} (0x{command.Value:X})";
                }

                text.AppendLine(withStatus ? line + ": " + command.CommandStatus : line);
            }
        }

        private static void DescribeDataResult(StringBuilder text, DataResult result)
        {
            text.AppendLine($"  Data {result.RequestType}");
            if (result.Monitors != null)
            {
                DescribeMonitors(text, result.Monitors);
            }

            if (result.FeatureValues != null)
            {
                text.AppendLine($"  feature values ({result.FeatureValues.Count}):");
                foreach (var value in result.FeatureValues)
                {
                    var name = FeatureName(value.Feature);
                    text.AppendLine(value.Feature?.FeatureType == FeatureType.String
                        ? $"    monitor id {value.TypeId}: {name} = \"{value.StringValue}\""
                        : $"    monitor id {value.TypeId}: {name} = {value.Value} (max {value.MaxValue})");
                }
            }

            foreach (var schedule in result.SchedulerDtOs ?? new List<SchedulerDto>())
            {
                var line = $"    schedule {schedule.SchedulerUniqueName}";
                if (result.RequestType != DataRequestType.RequestSchedulerDelete)
                {
                    line += $" for {schedule.Monitor?.SerialNumber}: {schedule.PowerOption} from {schedule.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}, {schedule.OccursType}";
                    if (schedule.OccursType == OccursType.Custom || schedule.DaysOfWeek != 0)
                    {
                        line += $", days {schedule.DaysOfWeek} ({Days(schedule.DaysOfWeek)})";
                    }

                    line += schedule.IsEndDateNone || !schedule.EndDate.HasValue
                        ? ", no end date"
                        : $", until {schedule.EndDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";
                }

                text.AppendLine(line);
            }
        }

        private static void DescribeMonitors(StringBuilder text, List<MonitorDto> monitors)
        {
            text.AppendLine($"  monitors ({monitors.Count}):");
            foreach (var monitor in monitors)
            {
                if (monitor == null)
                {
                    continue;
                }

                var name = monitor.ProductNameDescription ?? monitor.UserFriendlyName;
                text.AppendLine($"    {monitor.SerialNumber} \"{name}\" maker {monitor.Manufacture}, status {monitor.DisplayStatus}, id {monitor.MonitorId}");
                if (monitor.MonitorFeatures != null)
                {
                    text.AppendLine("      features: " + string.Join(", ", monitor.MonitorFeatures.Select(f => FeatureName(f?.Feature))));
                }

                if (monitor.SubFeatures != null)
                {
                    var groups = monitor.SubFeatures.Where(s => s != null)
                        .GroupBy(s => FeatureName(s.MonitorFeature?.Feature))
                        .Select(g => g.Key + ": " + string.Join(", ", g.Select(s => s.SubFeatureName ?? SubFunctionName((uint)s.SubFeatureEnum) ?? s.SubFeatureEnum.ToString(CultureInfo.InvariantCulture))));
                    text.AppendLine("      sub-features: " + string.Join("; ", groups));
                }
            }
        }

        private static string FeatureName(FeatureDto feature)
        {
            if (feature == null)
            {
                return "?";
            }

            return !string.IsNullOrEmpty(feature.FeatureName) ? feature.FeatureName : FunctionName(feature.FeatureEnum);
        }

        private static string FunctionName(int id)
        {
            return System.Enum.GetName(typeof(VcpFunction), id) ?? id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The SubVcpFunction name for a value, when its numeric suffix is that value; plain
        /// numbers such as 1 and 2 are not named.
        /// </summary>
        private static string SubFunctionName(uint value)
        {
            if (value > int.MaxValue)
            {
                return null;
            }

            var name = System.Enum.GetName(typeof(SubVcpFunction), (int)value);
            return name != null && name.EndsWith("_" + value.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ? name : null;
        }

        private static string Days(int days)
        {
            var names = new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
            var set = names.Where((n, i) => (days & (1 << i)) != 0).ToArray();
            return set.Length == 0 ? "none" : string.Join(" ", set);
        }

        private static string Join(List<string> serials)
        {
            return serials == null || serials.Count == 0 ? "(no monitor)" : string.Join(", ", serials);
        }
    }
}
