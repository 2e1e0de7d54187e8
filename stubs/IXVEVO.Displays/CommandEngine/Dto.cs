// Replaces the data transfer objects of the maker's IXVEVO.Displays library; they cross to the
// server by BinaryFormatter, hence [Serializable].
using System;
using System.Collections.Generic;
using IXVEVO.Displays.Common;
using IXVEVO.Displays.Enum;

namespace IXVEVO.Displays.CommandEngine.DTO
{
    [Serializable]
    public class EdidData
    {
    }

    [Serializable]
    public class MonitorDto
    {
        public int MonitorId { get; set; }
        public IntPtr MonitorHandle { get; set; }
        public string Uid { get; set; }
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public int SerialNumberId { get; set; }
        public string PartNumber { get; set; }
        public string ProductNameDescription { get; set; }
        public string UserFriendlyName { get; set; }
        public int ProductCodeId { get; set; }
        public string ProductCodeIdString { get; set; }
        public string Manufacture { get; set; }
        public bool IsHpManufactured { get; set; }
        public bool IsLegacy { get; set; }
        public bool IsDigital { get; set; }
        public bool IsPrimary { get; set; }
        public bool ActiveStatus { get; set; }
        public bool IsCheckedConnectionStatus { get; set; }
        public DisplayStatus DisplayStatus { get; set; }
        public int BackLightHours { get; set; }
        public string DscString { get; set; }
        public byte[] EdidBlock { get; set; }
        public string EdidVersion { get; set; }
        public string Resolution { get; set; }
        public string ScreenSize { get; set; }
        public string YoM { get; set; }
        public string VcpCommandStatus { get; set; }
        public string LastActiveUserName { get; set; }
        public HostPcDto HostPc { get; set; }
        public LocationDto Location { get; set; }
        public ModelDto Model { get; set; }
        public FirmwareDto Firmware { get; set; }
        public List<MonitorFeatureDto> MonitorFeatures { get; set; }
        public List<SubFeatureDto> SubFeatures { get; set; }
    }

    [Serializable]
    public class HostPcDto
    {
        public int HostPcId { get; set; }
        public string MachineName { get; set; }
        public string DomainName { get; set; }
        public string HostIp { get; set; }
        public string LoggedInUser { get; set; }
    }

    [Serializable]
    public class LocationDto
    {
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public string LocDesc { get; set; }
    }

    [Serializable]
    public class ModelDto
    {
        public int ModelId { get; set; }
        public string ModelName { get; set; }
    }

    [Serializable]
    public class FirmwareDto
    {
        public int FirmwareId { get; set; }
        public string Version { get; set; }
        public ModelDto Model { get; set; }
        public DateTime LastUpdate { get; set; }
    }

    [Serializable]
    public class FeatureDto
    {
        public int FeatureId { get; set; }
        public int FeatureEnum { get; set; }
        public FeatureType FeatureType { get; set; }
        public string FeatureName { get; set; }
        public string FeatureDesc { get; set; }
    }

    [Serializable]
    public class MonitorFeatureDto
    {
        public FeatureDto Feature { get; set; }
    }

    [Serializable]
    public class SubFeatureDto
    {
        public int SubFeatureId { get; set; }
        public int SubFeatureEnum { get; set; }
        public string SubFeatureName { get; set; }
        public MonitorFeatureDto MonitorFeature { get; set; }
    }

    [Serializable]
    public class FeatureValueDto
    {
        public FeatureValueType Type { get; set; }
        public int TypeId { get; set; }
        public int FeatureValueId { get; set; }
        public FeatureDto Feature { get; set; }
        public string StringValue { get; set; }
        public int Value { get; set; }
        public int MaxValue { get; set; }
    }

    [Serializable]
    public class SchedulerDto
    {
        public MonitorDto Monitor { get; set; }
        public string SchedulerUniqueName { get; set; }
        public DateTime StartTime { get; set; }
        public OccursType OccursType { get; set; }
        public int DaysOfWeek { get; set; }
        public bool IsEndDateNone { get; set; }
        public DateTime? EndDate { get; set; }
        public SchedulerAction PowerOption { get; set; }
    }

    [Serializable]
    public class TransferStatusDto
    {
        public AckStatus AckStatus { get; set; }
        public string StatusMessage { get; set; }
        public string HostName { get; set; }
        public string MonitorSerialNumber { get; set; }
        public TransferType TransferType { get; set; }
    }
}

namespace IXVEVO.Displays.CommandEngine.ParserModel
{
    using IXVEVO.Displays.CommandEngine.DTO;

    [Serializable]
    public class Command
    {
        public ushort CommandId { get; set; }
        public uint Value { get; set; }
        public string StringValue { get; set; }
        public FeatureType FeatureType { get; set; }
        public CommandStatus CommandStatus { get; set; }
    }

    [Serializable]
    public class VcpCommand
    {
        public byte VcpCode { get; set; }
        public uint Value { get; set; }
        public CommandStatus CommandStatus { get; set; }
    }

    [Serializable]
    public class InitializePacket
    {
        public string HostName { get; set; }
        public string IpAddress { get; set; }
    }

    [Serializable]
    public class CommandPacket
    {
        public List<string> MonitorSerialNumbers { get; set; }
        public List<Command> Commands { get; set; }
        public GetSet GetSet { get; set; }
    }

    [Serializable]
    public class VcpCommandPacket
    {
        public List<string> MonitorSerialNumbers { get; set; }
        public List<VcpCommand> VcpCommands { get; set; }
        public GetSet GetSet { get; set; }
    }

    [Serializable]
    public class TheftDeterrent
    {
        public List<string> MonitorSerialNumbers { get; set; }
        public TheftDeterrentAction TheftDeterrentAction { get; set; }
        public int TheftActiveTime { get; set; }
        public uint LowPin { get; set; }
        public uint HighPin { get; set; }
        public uint OldLowPin { get; set; }
        public uint OldHighPin { get; set; }
    }

    [Serializable]
    public class DataResult
    {
        public DataRequestType RequestType { get; set; }
        public List<MonitorDto> Monitors { get; set; }
        public List<FeatureValueDto> FeatureValues { get; set; }
        public List<SchedulerDto> SchedulerDtOs { get; set; }
    }

    [Serializable]
    public class CommandStatusPacket
    {
        public string HostName { get; set; }
        public string MonitorSerialNumber { get; set; }
        public int MonitorId { get; set; }
        public List<Command> Commands { get; set; } = new List<Command>();
        public List<VcpCommand> VcpCommands { get; set; } = new List<VcpCommand>();
    }

    [Serializable]
    public class TheftDeterrentStatusPacket
    {
        public string HostName { get; set; }
        public string MonitorSerialNumber { get; set; }
        public int MonitorId { get; set; }
        public TheftDeterrentAction TheftDeterrentAction { get; set; }
    }

    [Serializable]
    public class AckResponse
    {
        public AckType AckType { get; set; }
        public AckStatus AckStatus { get; set; }
        public List<TransferStatusDto> TransferStatusDtOs { get; set; }
        public CommandStatusPacket CommandStatusPacket { get; set; }
        public TheftDeterrentStatusPacket TheftDeterrentStatusPacket { get; set; }
    }

    [Serializable]
    public class MessagePacket
    {
        public string Message { get; set; }
    }
}

namespace IXVEVO.Displays.CommandEngine.Utility
{
    /// <summary>A firmware package for named monitors of one host.</summary>
    [Serializable]
    public class FileParser
    {
        public FileContent FileContent { get; set; }
        public List<FileTransferHost> Hosts { get; set; }
        public string Url { get; set; }
    }

    [Serializable]
    public class FileTransferHost
    {
        public string HostName { get; set; }
        public List<string> MonitorSerialNumbers { get; set; }
    }
}
