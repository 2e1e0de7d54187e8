// Replaces the per-model VCP maps of the maker's IXVEVO.Displays library: one map serves every
// monitor. It ties each VcpFunction to its VCP code (and page, for nested V2 codes) and each
// SubVcpFunction to the value byte of its function.
using System.Collections.Generic;
using System.Linq;
using IXVEVO.Displays.Enum;

namespace IXVEVO.Displays.CommandEngine.IDP_Validation
{
    /// <summary>Functions the library reads that have no VcpFunction name.</summary>
    public enum VcpCommandCollection
    {
        DISPLAY_PART_NUMBER = 1000
    }
}

namespace IXVEVO.Displays.VcpManager
{
    using IXVEVO.Displays.CommandEngine.IDP_Validation;

    public interface IDisplayModelVcpMap
    {
        VcpFunction GetVcpFunctionOfByte(byte vcpByte);
        VcpFunction GetVcpFunctionOfByte(byte vcpByte, byte subcodeByte);
        SubVcpFunction GetSubVcpFunctionOfByte(byte subcodeByte, VcpFunction vcpFunction);
        void GetHexValueOfVcpFunction(VcpFunction vcpFunction, ref bool isFound, ref FeatureType featureType, ref byte vcpByte, ref byte subVcpByte);
        bool TryGetByteOfSubVcpFunction(VcpFunction vcpFunction, int subVcpFunction, out byte valueByte);
    }

    public class DisplayModelVcpMap : IDisplayModelVcpMap
    {
        private readonly Dictionary<VcpFunction, (byte Code, byte Page, FeatureType Type)> functions = new Dictionary<VcpFunction, (byte, byte, FeatureType)>();
        private readonly Dictionary<VcpFunction, Dictionary<byte, SubVcpFunction>> values = new Dictionary<VcpFunction, Dictionary<byte, SubVcpFunction>>();

        public DisplayModelVcpMap()
        {
            Add(0x04, 0, VcpFunction.RESTORE_FACTORY_DEFAULTS);
            Add(0x05, 0, VcpFunction.RESTORE_LUMINANCE_CONTRAST);
            Add(0x08, 0, VcpFunction.RESTORE_COLOR_DEFAULTS);
            Add(0x10, 0, VcpFunction.TV_BRIGHTNESS);
            Add(0x12, 0, VcpFunction.CONTRAST);
            Add(0x14, 0, VcpFunction.ALL_COLOR, 0x01, SubVcpFunction.Color_SRGB_Legacy_3047, 0x02, SubVcpFunction.Color_NATIVE_Legacy_3204,
                0x05, SubVcpFunction.Color_6500K_Legacy_3045, 0x06, SubVcpFunction.Color_7500K_Legacy_3046, 0x0B, SubVcpFunction.COLOR_CUSTOM_3200,
                0x0C, SubVcpFunction.COLOR_CUSTOM2_3201, 0x0D, SubVcpFunction.COLOR_CUSTOM3_Legacy_3049, 0x0E, SubVcpFunction.Color_DCI_P3_Legacy_3048,
                0x11, SubVcpFunction.COLOR_NTSC_Legacy_3205, 0x12, SubVcpFunction.COLOR_PAL_SECAM_Legacy_3206, 0x13, SubVcpFunction.COLOR_ITUR_BT2020_Legacy_3207);
            Add(0x14, 0x01, VcpFunction.COLOR_PRESET_SELECT, 0x01, SubVcpFunction.Color_SRGB_3027, 0x02, SubVcpFunction.Color_NATIVE_869,
                0x05, SubVcpFunction.Color_6500K_3029, 0x06, SubVcpFunction.Color_7500K_3032, 0x0B, SubVcpFunction.COLOR_CUSTOM_557,
                0x0C, SubVcpFunction.COLOR_CUSTOM2_3022, 0x0D, SubVcpFunction.COLOR_CUSTOM3_3020, 0x0E, SubVcpFunction.Color_DCI_P3_3033,
                0x0F, SubVcpFunction.COLOR_P3_3034, 0x10, SubVcpFunction.COLOR_ADOBE_3028, 0x11, SubVcpFunction.COLOR_NTSC_3023,
                0x12, SubVcpFunction.COLOR_PAL_SECAM_3026, 0x13, SubVcpFunction.COLOR_ITUR_BT2020_3024, 0x14, SubVcpFunction.COLOR_USER_3014);
            Add(0x16, 0, VcpFunction.VIDEO_GAIN_RED);
            Add(0x18, 0, VcpFunction.VIDEO_GAIN_GREEN);
            Add(0x1A, 0, VcpFunction.VIDEO_GAIN_BLUE);
            Add(0x2E, 0, VcpFunction.GRAY_SCALE_EXPANSION);
            Add(0x60, 0, VcpFunction.DISPLAY_INPUT_SELECT);
            Add(0x62, 0, VcpFunction.AUDIO_SPEAKER_VOLUME);
            Add(0x66, 0, VcpFunction.AMBIENT_LIGHT_SENSOR);
            Add(0x72, 0, VcpFunction.GAMMA);
            Add(0x87, 0, VcpFunction.SHARPNESS);
            Add(0x8D, 0, VcpFunction.AUDIO_MUTE);
            Add(0xA4, 0, VcpFunction.WINDOW_MASK_CONTROL);
            Add(0xAA, 0, VcpFunction.SCREEN_ORIENTATION);
            Add(0xC0, 0, VcpFunction.DISPLAY_HOUR_POWERED);
            Add(0xC9, 0, VcpFunction.PACKAGE_VERSION, FeatureType.String);
            Add(0xCA, 0, VcpFunction.OSD);
            Add(0xCC, 0, VcpFunction.OSD_LANGUAGE);
            Add(0xD6, 0, VcpFunction.POWER_MODE_GET_SET);
            Add(0xD6, 0, VcpFunction.MonitorOn);
            Add(0xD6, 0, VcpFunction.MonitorOff);
            Add(0xD6, 0, VcpFunction.SubVcpStart, 0x05, SubVcpFunction.MonitorOn, 0x04, SubVcpFunction.PowerMode);
            Add(0xDC, 0, VcpFunction.INPUT_COLOR_FORMAT, 0x01, SubVcpFunction.COLOR_SRGB_519, 0x02, SubVcpFunction.COLOR_DCI_P3_522,
                0x03, SubVcpFunction.COLOR_NTSC_514, 0x04, SubVcpFunction.COLOR_PAL_SECAM_515, 0x05, SubVcpFunction.COLOR_ITUR_BT2020_518,
                0x06, SubVcpFunction.COLOR_P3_521, 0x07, SubVcpFunction.COLOR_PAL_SECAM_520, 0x08, SubVcpFunction.COLOR_NTSC_870,
                0x09, SubVcpFunction.COLOR_CUSTOM1_3021, 0x0A, SubVcpFunction.COLOR_CUSTOM2_873, 0x0B, SubVcpFunction.COLOR_CUSTOM3_523,
                0x0C, SubVcpFunction.COLOR_USER_850);
            Add(0xE0, 0, (VcpFunction)VcpCommandCollection.DISPLAY_PART_NUMBER, FeatureType.String);
            Add(0xE1, 0, VcpFunction.DAY_ON_OFF);
            var days = new[] { VcpFunction.DayOn, VcpFunction.DayOnT, VcpFunction.DayOnW, VcpFunction.DayOnTh, VcpFunction.DayOnF, VcpFunction.DayOnS, VcpFunction.DayOfS };
            for (var day = 0; day < days.Length; day++)
            {
                Add(0xE1, (byte)(day + 1), days[day], 0x00, SubVcpFunction.Day_On_660 + 2 * day, 0x01, SubVcpFunction.Day_On_661 + 2 * day);
            }

            Add(0xE5, 0, VcpFunction.POWER_HOUR);
            Add(0xE5, 0x01, VcpFunction.POWER_ON_HOUR, 0x00, SubVcpFunction.POWER_ON_HOURS_963, 0x01, SubVcpFunction.POWER_ON_HOURS_964);
            Add(0xE5, 0x02, VcpFunction.POWER_OFF_HOUR, 0x00, SubVcpFunction.POWER_OFF_HOURS_969, 0x01, SubVcpFunction.POWER_OFF_HOURS_970);
            Add(0xE5, 0x03, VcpFunction.POWER_ON_HOUR_SET_TIME);
            Add(0xE5, 0x04, VcpFunction.POWER_ON_MINUTE_SET_TIME);
            Add(0xE5, 0x05, VcpFunction.POWER_OFF_HOUR_SET_TIME);
            Add(0xE5, 0x06, VcpFunction.POWER_OFF_MINUTE_SET_TIME);
            Add(0xE5, 0x07, VcpFunction.POWER_OFF_HOUR_SET_HOURS);
            Add(0xE5, 0x08, VcpFunction.POWER_OFF_MINUTE_SET_HOURS);
            Add(0xE5, 0x09, VcpFunction.POWER_ON_HOUR_SET_TIME_HOURS);
            Add(0xE5, 0x0A, VcpFunction.POWER_ON_MINUTE_SET_TIME_HOURS);
            Add(0xE8, 0, VcpFunction.THEFT_DETERRENCE);
            Add(0xE8, 0x01, VcpFunction.THEFT_SELECT, 0x00, SubVcpFunction.THEFT_OFF_851, 0x01, SubVcpFunction.THEFT_ON_852);
            Add(0xE8, 0x02, VcpFunction.SET_THEFT_LOWER_PIN);
            Add(0xE8, 0x03, VcpFunction.SET_THEFT_UPPER_PIN);
            Add(0xE8, 0x04, VcpFunction.SET_THEFT_GUARD_TIMER);
            Add(0xEA, 0, VcpFunction.DISPLAY_SENSOR);
            Add(0xEA, 0x01, VcpFunction.DISPLAY_SENSOR_TIMESTAMP);
            Add(0xEA, 0x02, VcpFunction.DISPLAY_SENSOR_TIMESTAMP_HOUR);
            Add(0xEA, 0x03, VcpFunction.DISPLAY_SENSOR_TIMESTAMP_MINUTE);
            Add(0xEF, 0, VcpFunction.LOGO);
            Add(0xEF, 0x01, VcpFunction.LOGO_SELECTION);
            Add(0xF0, 0, VcpFunction.DISPLAY_VENDOR_MODEL_VERSION);
            Add(0xF3, 0, VcpFunction.POWER_MODE1_GET_SET);
            Add(0xFA, 0, VcpFunction.MANUFACTURER_SPECIFIC_FA);
            Add(0xFB, 0, VcpFunction.MANUFACTURER_SPECIFIC_FB);
        }

        /// <summary>The function of a plain code; 0 when there is none.</summary>
        public VcpFunction GetVcpFunctionOfByte(byte vcpByte)
        {
            return GetVcpFunctionOfByte(vcpByte, 0);
        }

        /// <summary>The function of a code and page; the first one added wins; 0 when there is none.</summary>
        public VcpFunction GetVcpFunctionOfByte(byte vcpByte, byte subcodeByte)
        {
            return functions.FirstOrDefault(entry => entry.Value.Code == vcpByte && entry.Value.Page == subcodeByte).Key;
        }

        /// <summary>The SubVcpFunction of a value byte of the function; -1 when there is none.</summary>
        public SubVcpFunction GetSubVcpFunctionOfByte(byte subcodeByte, VcpFunction vcpFunction)
        {
            return values.TryGetValue(vcpFunction, out var table) && table.TryGetValue(subcodeByte, out var subVcpFunction) ? subVcpFunction : (SubVcpFunction)(-1);
        }

        public void GetHexValueOfVcpFunction(VcpFunction vcpFunction, ref bool isFound, ref FeatureType featureType, ref byte vcpByte, ref byte subVcpByte)
        {
            isFound = functions.TryGetValue(vcpFunction, out var entry);
            if (isFound)
            {
                featureType = entry.Type;
                vcpByte = entry.Code;
                subVcpByte = entry.Page;
            }
        }

        /// <summary>The value byte of a SubVcpFunction of the function; false when it has none.</summary>
        public bool TryGetByteOfSubVcpFunction(VcpFunction vcpFunction, int subVcpFunction, out byte valueByte)
        {
            valueByte = 0;
            if (!values.TryGetValue(vcpFunction, out var table) || !table.ContainsValue((SubVcpFunction)subVcpFunction))
            {
                return false;
            }

            valueByte = table.First(entry => entry.Value == (SubVcpFunction)subVcpFunction).Key;
            return true;
        }

        private void Add(byte code, byte page, VcpFunction vcpFunction, FeatureType featureType = FeatureType.Continuous)
        {
            if (!functions.ContainsKey(vcpFunction))
            {
                functions.Add(vcpFunction, (code, page, featureType));
            }
        }

        private void Add(byte code, byte page, VcpFunction vcpFunction, params object[] byteAndValue)
        {
            Add(code, page, vcpFunction, FeatureType.NonContinuous);
            var table = new Dictionary<byte, SubVcpFunction>();
            for (var i = 0; i < byteAndValue.Length; i += 2)
            {
                table[(byte)(int)byteAndValue[i]] = (SubVcpFunction)byteAndValue[i + 1];
            }

            values[vcpFunction] = table;
        }
    }
}
