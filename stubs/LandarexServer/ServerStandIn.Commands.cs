// Stand-in for the Landarex server, for trying and testing the agent on loopback.
// Turns typed command lines into the packets the server sends to agents.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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
        /// <summary>The command lines Execute understands.</summary>
        internal const string HelpText =
            "Commands (one a line; each packet goes to every connected agent):\n" +
            "  get <serial> <VcpFunction> [string]      read a function; 'string' reads it as text\n" +
            "  set <serial> <VcpFunction> <value>        value: a number or a SubVcpFunction name,\n" +
            "                                            e.g. set CNC1234ABC COLOR_PRESET_SELECT Color_6500K_3029\n" +
            "  vcpget <serial> <hexcode>                 read a raw VCP code, e.g. vcpget CNC1234ABC 10\n" +
            "  vcpset <serial> <hexcode> <value>         write a raw VCP code (value decimal, or hex with 0x)\n" +
            "  theft enable <serial> <lowPin> <highPin> <activeTime>\n" +
            "  theft disable <serial> <lowPin> <highPin>\n" +
            "  theft changepin <serial> <oldLow> <oldHigh> <newLow> <newHigh> <activeTime>\n" +
            "  toast <text ...>                          show a message on the hosts\n" +
            "  firmware <hostName> <url> <serial> [serial ...]\n" +
            "  schedule <serial> <uniqueName> <start yyyy-MM-ddTHH:mm> <OccursType> <PowerOff|Sleep> [daysOfWeek] [end yyyy-MM-dd]\n" +
            "                                            OccursType: Once, Daily, Weekly, Weekdays, Weekends, Custom;\n" +
            "                                            daysOfWeek (needed for Custom): sum of 1 Sun, 2 Mon, 4 Tue,\n" +
            "                                            8 Wed, 16 Thu, 32 Fri, 64 Sat; no end date: never ends\n" +
            "  unschedule <uniqueName>\n" +
            "  features                                  ask for the feature values\n" +
            "  status                                    ask for a monitor status update\n" +
            "  help                                      show this text\n" +
            "  quit                                      stop the server (end of input does too)";

        /// <summary>
        /// Runs one command line (see <c>help</c>): builds its packet and sends it to every
        /// connected agent. False, with the reason written to Output, for an unknown or
        /// malformed line. A well-formed line is true even when no agent is connected.
        /// </summary>
        public bool Execute(string line)
        {
            var text = (line ?? string.Empty).Trim();
            var words = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }

            CommandType commandType;
            object payload;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "help":
                        Write(HelpText);
                        return true;
                    case "get":
                    case "set":
                        payload = BuildCommand(words);
                        commandType = CommandType.Command;
                        break;
                    case "vcpget":
                    case "vcpset":
                        payload = BuildVcpCommand(words);
                        commandType = CommandType.VcpCommand;
                        break;
                    case "theft":
                        payload = BuildTheft(words);
                        commandType = CommandType.TheftDeterrent;
                        break;
                    case "toast":
                        var message = text.Substring(words[0].Length).Trim();
                        if (message.Length == 0)
                        {
                            throw new FormatException("usage: toast <text ...>");
                        }

                        payload = new PacketParserEngine { MessagePacket = new MessagePacket { Message = message } };
                        commandType = CommandType.Message;
                        break;
                    case "firmware":
                        Expect(words, 4, int.MaxValue, "firmware <hostName> <url> <serial> [serial ...]");
                        payload = new FileParser
                        {
                            FileContent = FileContent.Firmware,
                            Url = words[2],
                            Hosts = new List<FileTransferHost>
                            {
                                new FileTransferHost { HostName = words[1], MonitorSerialNumbers = words.Skip(3).ToList() }
                            }
                        };
                        commandType = CommandType.FileTransfer;
                        break;
                    case "schedule":
                        payload = BuildSchedule(words);
                        commandType = CommandType.DataRequest;
                        break;
                    case "unschedule":
                        Expect(words, 2, 2, "unschedule <uniqueName>");
                        payload = DataRequest(DataRequestType.RequestSchedulerDelete,
                            new SchedulerDto { SchedulerUniqueName = words[1] });
                        commandType = CommandType.DataRequest;
                        break;
                    case "features":
                        Expect(words, 1, 1, "features");
                        payload = DataRequest(DataRequestType.RequestFeatureAndSubFeatureData, null);
                        commandType = CommandType.DataRequest;
                        break;
                    case "status":
                        Expect(words, 1, 1, "status");
                        payload = DataRequest(DataRequestType.RequestMonitorStatusUpdate, null);
                        commandType = CommandType.DataRequest;
                        break;
                    default:
                        Write($"Unknown command '{words[0]}'; type help for the list");
                        return false;
                }
            }
            catch (FormatException ex)
            {
                Write($"Cannot run '{text}': {ex.Message}");
                return false;
            }

            int sent = Broadcast(commandType, payload, out var header);
            Write((sent == 0 ? "No agent connected; not sent:" : $"Sent to {sent} agent(s):") + "\n" + Describe(header, payload));
            return true;
        }

        private static PacketParserEngine BuildCommand(string[] words)
        {
            bool get = words[0].Equals("get", StringComparison.OrdinalIgnoreCase);
            var usage = get ? "get <serial> <VcpFunction> [string]" : "set <serial> <VcpFunction> <value>";
            Expect(words, get ? 3 : 4, 4, usage);
            var function = ParseVcpFunction(words[2]);
            var command = new Command { CommandId = (ushort)function, FeatureType = FeatureType.Continuous };
            if (get)
            {
                if (words.Length == 4)
                {
                    if (!words[3].Equals("string", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new FormatException("usage: " + usage);
                    }

                    command.FeatureType = FeatureType.StringType;
                }
            }
            else if (TryParseNumber(words[3], out var number))
            {
                command.Value = number;
            }
            else if (TryParseName(words[3], out SubVcpFunction sub) && (int)sub >= 0)
            {
                command.Value = (uint)sub;
                command.FeatureType = FeatureType.NonContinuous;
            }
            else
            {
                throw new FormatException($"'{words[3]}' is neither a number nor a SubVcpFunction name");
            }

            return new PacketParserEngine
            {
                CommandPacket = new CommandPacket
                {
                    MonitorSerialNumbers = new List<string> { words[1] },
                    Commands = new List<Command> { command },
                    GetSet = get ? GetSet.Get : GetSet.Set
                }
            };
        }

        private static PacketParserEngine BuildVcpCommand(string[] words)
        {
            bool get = words[0].Equals("vcpget", StringComparison.OrdinalIgnoreCase);
            Expect(words, get ? 3 : 4, get ? 3 : 4, get ? "vcpget <serial> <hexcode>" : "vcpset <serial> <hexcode> <value>");
            var hex = words[2].StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? words[2].Substring(2) : words[2];
            if (!byte.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var code))
            {
                throw new FormatException($"'{words[2]}' is not a VCP code (hex 00 to FF)");
            }

            var command = new VcpCommand { VcpCode = code };
            if (!get)
            {
                command.Value = Number(words[3], "value");
            }

            return new PacketParserEngine
            {
                VcpCommandPacket = new VcpCommandPacket
                {
                    MonitorSerialNumbers = new List<string> { words[1] },
                    VcpCommands = new List<VcpCommand> { command },
                    GetSet = get ? GetSet.Get : GetSet.Set
                }
            };
        }

        private static PacketParserEngine BuildTheft(string[] words)
        {
            var theft = new TheftDeterrent();
            switch (words.Length > 1 ? words[1].ToLowerInvariant() : string.Empty)
            {
                case "enable":
                    Expect(words, 6, 6, "theft enable <serial> <lowPin> <highPin> <activeTime>");
                    theft.TheftDeterrentAction = TheftDeterrentAction.Enable;
                    theft.LowPin = Number(words[3], "lowPin");
                    theft.HighPin = Number(words[4], "highPin");
                    theft.TheftActiveTime = ActiveTime(words[5]);
                    break;
                case "disable":
                    Expect(words, 5, 5, "theft disable <serial> <lowPin> <highPin>");
                    theft.TheftDeterrentAction = TheftDeterrentAction.Disable;
                    theft.LowPin = Number(words[3], "lowPin");
                    theft.HighPin = Number(words[4], "highPin");
                    break;
                case "changepin":
                    Expect(words, 8, 8, "theft changepin <serial> <oldLow> <oldHigh> <newLow> <newHigh> <activeTime>");
                    theft.TheftDeterrentAction = TheftDeterrentAction.ChangePin;
                    theft.OldLowPin = Number(words[3], "oldLow");
                    theft.OldHighPin = Number(words[4], "oldHigh");
                    theft.LowPin = Number(words[5], "newLow");
                    theft.HighPin = Number(words[6], "newHigh");
                    theft.TheftActiveTime = ActiveTime(words[7]);
                    break;
                default:
                    throw new FormatException("usage: theft enable|disable|changepin <serial> ...; see help");
            }

            theft.MonitorSerialNumbers = new List<string> { words[2] };
            return new PacketParserEngine { TheftDeterrent = theft };
        }

        private static PacketParserEngine BuildSchedule(string[] words)
        {
            const string usage = "schedule <serial> <uniqueName> <start yyyy-MM-ddTHH:mm> <OccursType> <PowerOff|Sleep> [daysOfWeek] [end yyyy-MM-dd]";
            Expect(words, 6, 8, usage);
            if (!DateTime.TryParseExact(words[3], "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
            {
                throw new FormatException($"start '{words[3]}' is not yyyy-MM-ddTHH:mm");
            }

            if (!TryParseName(words[4], out OccursType occurs))
            {
                throw new FormatException($"'{words[4]}' is not an OccursType (Once, Daily, Weekly, Weekdays, Weekends, Custom)");
            }

            if (!TryParseName(words[5], out SchedulerAction action))
            {
                throw new FormatException($"'{words[5]}' is not PowerOff or Sleep");
            }

            var schedule = new SchedulerDto
            {
                Monitor = new MonitorDto { SerialNumber = words[1] },
                SchedulerUniqueName = words[2],
                StartTime = start,
                OccursType = occurs,
                PowerOption = action,
                IsEndDateNone = true
            };

            bool haveDays = false;
            for (int i = 6; i < words.Length; i++)
            {
                if (DateTime.TryParseExact(words[i], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end) && !schedule.EndDate.HasValue)
                {
                    schedule.EndDate = end;
                    schedule.IsEndDateNone = false;
                }
                else if (i == 6 && int.TryParse(words[i], NumberStyles.None, CultureInfo.InvariantCulture, out var days) && days <= 127)
                {
                    schedule.DaysOfWeek = days;
                    haveDays = true;
                }
                else
                {
                    throw new FormatException($"'{words[i]}' is neither daysOfWeek (0 to 127) nor an end date yyyy-MM-dd; usage: {usage}");
                }
            }

            if (occurs == OccursType.Custom && !haveDays)
            {
                throw new FormatException("Custom needs daysOfWeek (1 Sun, 2 Mon, 4 Tue, 8 Wed, 16 Thu, 32 Fri, 64 Sat)");
            }

            return DataRequest(DataRequestType.RequestSchedulerCreateUpdate, schedule);
        }

        private static PacketParserEngine DataRequest(DataRequestType requestType, SchedulerDto schedule)
        {
            return new PacketParserEngine
            {
                DataResult = new DataResult
                {
                    RequestType = requestType,
                    SchedulerDtOs = schedule == null ? null : new List<SchedulerDto> { schedule }
                }
            };
        }

        private static void Expect(string[] words, int min, int max, string usage)
        {
            if (words.Length < min || words.Length > max)
            {
                throw new FormatException("usage: " + usage);
            }
        }

        private static VcpFunction ParseVcpFunction(string word)
        {
            if (TryParseName(word, out VcpFunction function))
            {
                return function;
            }

            if (int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && System.Enum.IsDefined(typeof(VcpFunction), number))
            {
                return (VcpFunction)number;
            }

            throw new FormatException($"'{word}' is not a VcpFunction name");
        }

        /// <summary>An enum member by name (any case); numbers and lists are refused.</summary>
        private static bool TryParseName<T>(string word, out T value) where T : struct
        {
            value = default(T);
            return word.Length > 0 && (char.IsLetter(word[0]) || word[0] == '_') && word.IndexOf(',') < 0
                && System.Enum.TryParse(word, true, out value);
        }

        private static bool TryParseNumber(string word, out uint value)
        {
            return word.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.TryParse(word.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)
                : uint.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        private static uint Number(string word, string name)
        {
            if (!TryParseNumber(word, out var value))
            {
                throw new FormatException($"{name} '{word}' is not a whole number");
            }

            return value;
        }

        private static int ActiveTime(string word)
        {
            var value = Number(word, "activeTime");
            if (value > int.MaxValue)
            {
                throw new FormatException($"activeTime '{word}' is too large");
            }

            return (int)value;
        }
    }
}
