// Replaces the VCP handling of the maker's IXVEVO.Displays library: VcpFunction and
// SubVcpFunction values go to and from VCP codes and value bytes through the model's map, and to
// the monitor over DDC/CI.
using System;
using System.Diagnostics.Tracing;
using System.Threading.Tasks;
using IXVEVO.Displays.Common.Interop;
using IXVEVO.Displays.Enum;
using IXVEVO.Displays.Log;
using IXVEVO.Displays.VcpManager;

namespace IXVEVO.Displays.Display.VCPManager
{
    public class VcpFeatureModel
    {
        public uint CurrentValue { get; set; }
        public uint MaximumValue { get; set; }
    }

    /// <summary>Gives the VCP map of a monitor model; one map serves every model.</summary>
    public class DllLoader
    {
        private readonly IDisplayModelVcpMap map = new DisplayModelVcpMap();

        public IDisplayModelVcpMap GetClassInstance(bool isHpDisplay, string productNameDescription)
        {
            return map;
        }
    }

    public class VcpHandler
    {
        /// <summary>The value of a failed read.</summary>
        public const int Invalid = -1;

        /// <summary>A nested (V2) code is read and written on a page: page in the high word; this low word only selects it.</summary>
        private const int SelectPage = 0xFFFF;

        private readonly DllLoader dllLoader;
        private readonly ILogger logger;

        public VcpHandler(DllLoader dllLoader, ILogger logger)
        {
            this.dllLoader = dllLoader;
            this.logger = logger;
        }

        /// <summary>Writes the value: a SubVcpFunction of the function as its byte, any other number as it is.</summary>
        public bool ExecuteSetVcp(VcpFunction vcpFunction, int value, bool isHpManufactured, string productNameDescription, IntPtr monitorHandle)
        {
            var map = dllLoader.GetClassInstance(isHpManufactured, productNameDescription);
            if (!Find(map, vcpFunction, out var code, out var page))
            {
                return false;
            }

            var raw = map.TryGetByteOfSubVcpFunction(vcpFunction, value, out var valueByte) ? valueByte : value;
            var isSet = WinApi.SetVCPFeature(monitorHandle, code, page << 16 | raw & 0xFFFF);
            logger.WriteLog(EventLevel.Verbose, $"VcpHandler::ExecuteSetVcp {vcpFunction} = {value} (code {code:X2}/{page:X2} raw {raw}): {isSet}");
            return isSet;
        }

        /// <summary>Reads the value as a SubVcpFunction of the function where it is one, else as it is; Invalid on failure.</summary>
        public int ExecuteGetVcp(VcpFunction vcpFunction, bool isHpManufactured, string productNameDescription, IntPtr monitorHandle, out int maxValue, out bool isSuccess)
        {
            maxValue = 0;
            isSuccess = false;
            var map = dllLoader.GetClassInstance(isHpManufactured, productNameDescription);
            var feature = Find(map, vcpFunction, out var code, out var page) && (page == 0 || WinApi.SetVCPFeature(monitorHandle, code, page << 16 | SelectPage))
                ? MonitorHandler.GetVcpFeature(monitorHandle, code)
                : null;
            if (feature == null)
            {
                logger.WriteLog(EventLevel.Verbose, $"VcpHandler::ExecuteGetVcp {vcpFunction} failed");
                return Invalid;
            }

            isSuccess = true;
            maxValue = (int)feature.MaximumValue;
            var current = feature.CurrentValue;
            var subVcpFunction = current <= byte.MaxValue ? (int)map.GetSubVcpFunctionOfByte((byte)current, vcpFunction) : Invalid;
            return subVcpFunction != Invalid ? subVcpFunction : (int)current;
        }

        /// <summary>Reads a text value; empty on failure.</summary>
        public Task<string> ReadStringValueOfVcp(VcpFunction vcpFunction, bool isHpManufactured, string productNameDescription, IntPtr monitorHandle)
        {
            return Task.Run(() =>
            {
                var map = dllLoader.GetClassInstance(isHpManufactured, productNameDescription);
                return Find(map, vcpFunction, out var code, out _) && WinApi.ReadVcpText(monitorHandle, code, out var text) ? text : string.Empty;
            });
        }

        private bool Find(IDisplayModelVcpMap map, VcpFunction vcpFunction, out byte code, out byte page)
        {
            var isFound = false;
            var featureType = default(FeatureType);
            code = 0;
            page = 0;
            map?.GetHexValueOfVcpFunction(vcpFunction, ref isFound, ref featureType, ref code, ref page);
            if (!isFound)
            {
                logger.WriteLog(EventLevel.Warning, $"VcpHandler: no VCP code for {vcpFunction}");
            }

            return isFound;
        }
    }
}
