// Replaces the enums of the maker's IXVEVO.Displays library: the members the agent uses, with the
// values their callers fix; a member with two names in the agent is one value.
using System;
using System.ComponentModel;

namespace IXVEVO.Displays.Enum
{
    /// <summary>
    /// Monitor functions. The day values double as the day numbers written to the sensor clock.
    /// The map in VcpManager gives each function its VCP code (and page for nested V2 codes).
    /// </summary>
    public enum VcpFunction
    {
        DAY_SUNDAY = 1,
        DAY_MONDAY,
        DAY_TUESDAY,
        DAY_WEDNESDAY,
        DAY_THURSDAY,
        DAY_FRIDAY,
        DAY_SATURDAY,
        RESTORE_FACTORY_DEFAULTS,
        RESTORE_LUMINANCE_CONTRAST,
        RESTORE_COLOR_DEFAULTS,
        TV_BRIGHTNESS,
        CONTRAST,
        ALL_COLOR,
        COLOR_PRESET_SELECT,
        VIDEO_GAIN_RED,
        VIDEO_GAIN_GREEN,
        VIDEO_GAIN_BLUE,
        GRAY_SCALE_EXPANSION,
        DISPLAY_INPUT_SELECT,
        AUDIO_SPEAKER_VOLUME,
        AMBIENT_LIGHT_SENSOR,
        GAMMA,
        SHARPNESS,
        AUDIO_MUTE,
        WINDOW_MASK_CONTROL,
        SCREEN_ORIENTATION,
        DISPLAY_HOUR_POWERED,
        PACKAGE_VERSION,
        OSD,
        OSD_LANGUAGE,
        POWER_MODE_GET_SET,
        POWER_MODE1_GET_SET,
        MonitorOn,
        MonitorOff,
        SubVcpStart,
        INPUT_COLOR_FORMAT,
        DAY_ON_OFF,
        POWER_HOUR,
        THEFT_DETERRENCE,
        DISPLAY_SENSOR,
        LOGO,
        DISPLAY_VENDOR_MODEL_VERSION,
        MANUFACTURER_SPECIFIC_FA,
        MANUFACTURER_SPECIFIC_FB,
        DayOn,
        DayOnT,
        DayOnW,
        DayOnTh,
        DayOnF,
        DayOnS,
        DayOfS,
        POWER_ON_HOUR,
        POWER_OFF_HOUR,
        POWER_ON_HOUR_SET_TIME,
        POWER_ON_MINUTE_SET_TIME,
        POWER_OFF_HOUR_SET_TIME,
        POWER_OFF_MINUTE_SET_TIME,
        POWER_OFF_HOUR_SET_HOURS,
        POWER_OFF_MINUTE_SET_HOURS,
        POWER_ON_HOUR_SET_TIME_HOURS,
        POWER_ON_MINUTE_SET_TIME_HOURS,
        THEFT_SELECT,
        SET_THEFT_LOWER_PIN,
        SET_THEFT_UPPER_PIN,
        SET_THEFT_GUARD_TIMER,
        DISPLAY_SENSOR_TIMESTAMP,
        DISPLAY_SENSOR_TIMESTAMP_HOUR,
        DISPLAY_SENSOR_TIMESTAMP_MINUTE,
        LOGO_SELECTION,
        SetTheftPinLow = SET_THEFT_LOWER_PIN,
        SetTheftPinHigh = SET_THEFT_UPPER_PIN
    }

    /// <summary>
    /// Values of enumerated monitor functions; a numeric suffix is the value. -1 means unmapped.
    /// </summary>
    public enum SubVcpFunction
    {
        MonitorOn = 1,
        PowerMode = 2,
        COLOR_NTSC_514 = 514,
        COLOR_PAL_SECAM_515 = 515,
        COLOR_ITUR_BT2020_518 = 518,
        COLOR_SRGB_519 = 519,
        COLOR_PAL_SECAM_520 = 520,
        COLOR_P3_521 = 521,
        COLOR_DCI_P3_522 = 522,
        COLOR_CUSTOM3_523 = 523,
        COLOR_CUSTOM_557 = 557,
        Day_On_660 = 660,
        Day_On_661 = 661,
        Day_On_662 = 662,
        Day_On_663 = 663,
        Day_On_664 = 664,
        Day_On_665 = 665,
        Day_On_666 = 666,
        Day_On_667 = 667,
        Day_On_668 = 668,
        Day_On_669 = 669,
        Day_On_670 = 670,
        Day_On_671 = 671,
        Day_On_672 = 672,
        Day_On_673 = 673,
        COLOR_USER_850 = 850,
        THEFT_OFF_851 = 851,
        THEFT_ON_852 = 852,
        Color_NATIVE_869 = 869,
        COLOR_NTSC_870 = 870,
        COLOR_CUSTOM2_873 = 873,
        POWER_ON_HOURS_963 = 963,
        POWER_ON_HOURS_964 = 964,
        POWER_OFF_HOURS_969 = 969,
        POWER_OFF_HOURS_970 = 970,
        COLOR_USER_3014 = 3014,
        COLOR_CUSTOM3_3020 = 3020,
        COLOR_CUSTOM1_3021 = 3021,
        COLOR_CUSTOM2_3022 = 3022,
        COLOR_NTSC_3023 = 3023,
        COLOR_ITUR_BT2020_3024 = 3024,
        COLOR_PAL_SECAM_3026 = 3026,
        Color_SRGB_3027 = 3027,
        COLOR_ADOBE_3028 = 3028,
        Color_6500K_3029 = 3029,
        Color_7500K_3032 = 3032,
        Color_DCI_P3_3033 = 3033,
        COLOR_P3_3034 = 3034,
        Color_6500K_Legacy_3045 = 3045,
        Color_7500K_Legacy_3046 = 3046,
        Color_SRGB_Legacy_3047 = 3047,
        Color_DCI_P3_Legacy_3048 = 3048,
        COLOR_CUSTOM3_3049 = 3049,
        COLOR_CUSTOM3_Legacy_3049 = 3049,
        COLOR_CUSTOM_3200 = 3200,
        COLOR_CUSTOM2_3201 = 3201,
        Color_NATIVE_Legacy_3204 = 3204,
        COLOR_NTSC_Legacy_3205 = 3205,
        COLOR_PAL_SECAM_Legacy_3206 = 3206,
        COLOR_ITUR_BT2020_Legacy_3207 = 3207
    }

    /// <summary>Scheduler repetition; the second names are the same values.</summary>
    public enum OccursType
    {
        Once = 1,
        Daily,
        Weekly,
        Weekdays,
        Weekends,
        Custom,
        Every_Day = Daily,
        Once_Off = Once,
        Customize = Custom
    }

    public enum TheftDeterrentAction
    {
        Enable = 1,
        Disable,
        ChangePin,
        Enabled = Enable
    }

    public enum DisplayStatus
    {
        NotConnected,
        Connected,
        DISPLAY_STATUS_GENUINE
    }

    /// <summary>How a feature's value is read; StringType is String.</summary>
    public enum FeatureType
    {
        Continuous,
        NonContinuous,
        String,
        StringType = String
    }

    /// <summary>Raw power-mode values (VCP D6) for the scheduler's on/off.</summary>
    public enum VcpAction
    {
        MonitorOn = 1,
        MonitorOff = 5
    }

    /// <summary>The power option of a schedule; PowerOff reads back as SubVcpFunction.MonitorOn.</summary>
    public enum SchedulerAction
    {
        PowerOff = SubVcpFunction.MonitorOn,
        Sleep = SubVcpFunction.PowerMode
    }

    public enum FeatureValueType
    {
        Monitor
    }

    public static class GetDescriptor
    {
        /// <summary>The value's [Description] text, else its name.</summary>
        public static string GetDescription(this System.Enum value)
        {
            var name = value.ToString();
            var field = value.GetType().GetField(name);
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? name;
        }
    }
}

namespace IXVEVO.Displays.Common
{
    /// <summary>Packet kinds in the header; the server sends the last five.</summary>
    public enum CommandType
    {
        Initialize = 1,
        Command,
        Response,
        CommFromHostToServer,
        DataResult,
        DataRequest,
        TheftDeterrent,
        VcpCommand,
        Message,
        FileTransfer
    }

    public enum DataRequestType
    {
        RequestMonitorStatusUpdate = 1,
        RequestFeatureAndSubFeatureData,
        RequestSchedulerCreateUpdate,
        RequestSchedulerDelete
    }

    public enum AckType
    {
        FeatureSet = 1,
        TheftDeterrent,
        VcpRequest,
        FileTransferResponse,
        ClientMessage
    }

    public enum AckStatus
    {
        Success,
        Failed
    }

    public enum GetSet
    {
        Get,
        Set
    }

    public enum CommandStatus
    {
        Success,
        Failed
    }

    public enum TransferType
    {
        Bulk
    }

    public enum FileContent
    {
        Firmware
    }
}
