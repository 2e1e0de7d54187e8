using System;
using System.Linq;
using System.Text;
using IXVEVO.Displays.Display;
using IXVEVO.Landarex.Host.Agent.Helpers;

namespace IXVEVO.Landarex.Host.Agent.DisplayManager
{
    /// <summary>
    /// Reads the monitor fields of an EDID base block (MonitorModel.EdidBlock). An invalid or
    /// missing block leaves the fields as they are.
    /// </summary>
    public static class EdidParser
    {
        private const int BlockSize = 128;
        private static readonly byte[] Header = { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };

        /// <summary>
        /// The serial: the 0xFF text descriptor, else the numeric serial; string.Empty when there is
        /// none. A serial found is kept on the model, where the registry cache looks it up.
        /// </summary>
        public static string GetSerialNumber(MonitorModel model)
        {
            var edid = model?.EdidBlock;
            if (!IsValid(edid))
            {
                return string.Empty;
            }

            var serial = GetDescriptorText(edid, 0xFF);
            if (string.IsNullOrEmpty(serial))
            {
                var serialId = BitConverter.ToUInt32(edid, 12);
                serial = serialId == 0 ? string.Empty : serialId.ToString();
            }

            if (serial.Length > 0)
            {
                model.SerialNumber = serial;
            }

            return serial;
        }

        /// <summary>
        /// Fills maker, product code, serial, model name, year, size, input and EDID version.
        /// </summary>
        public static void FillEdidData(MonitorModel model)
        {
            var edid = model?.EdidBlock;
            if (!IsValid(edid))
            {
                return;
            }

            var maker = edid[8] << 8 | edid[9];
            model.Manufacturer = new string(new[] { 10, 5, 0 }.Select(shift => (char)('A' - 1 + (maker >> shift & 0x1F))).ToArray());
            model.ProductCodeId = BitConverter.ToUInt16(edid, 10);
            model.ProductCodeIdString = model.Manufacturer + model.ProductCodeId.ToString("X4");
            model.SerialNumberId = BitConverter.ToInt32(edid, 12);
            GetSerialNumber(model);
            model.ProductNameDescription = GetDescriptorText(edid, 0xFC);
            model.YoM = (1990 + edid[17]).ToString();
            model.ScreenSize = Math.Round(Math.Sqrt(edid[21] * edid[21] + edid[22] * edid[22]) / 2.54, 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            model.IsDigital = (edid[20] & 0x80) != 0;
            model.DscString = model.IsDigital ? GetInterface(edid) : GetColorType(edid[24]);
            model.EdidVersion = edid[18] + "." + edid[19];
        }

        private static bool IsValid(byte[] edid)
        {
            return edid != null && edid.Length >= BlockSize && edid.Take(Header.Length).SequenceEqual(Header)
                   && edid.Take(BlockSize).Sum(b => b) % 256 == 0;
        }

        /// <summary>The text of the first display descriptor of this tag, up to its line feed.</summary>
        private static string GetDescriptorText(byte[] edid, byte tag)
        {
            for (var offset = 54; offset < 126; offset += 18)
            {
                if (edid[offset] == 0 && edid[offset + 1] == 0 && edid[offset + 3] == tag)
                {
                    return Encoding.ASCII.GetString(edid, offset + 5, 13).Split('\n')[0].Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>The digital interface of an EDID 1.4 block; 1.3 blocks do not name it.</summary>
        private static string GetInterface(byte[] edid)
        {
            if (edid[18] != 1 || edid[19] < 4)
            {
                return Constants.Undefined;
            }

            switch (edid[20] & 0x0F)
            {
                case 1: return Constants.Dvi;
                case 2: return Constants.HdmiA;
                case 3: return Constants.HdmiB;
                case 4: return Constants.Mddi;
                case 5: return Constants.DisplayPort;
                default: return Constants.Undefined;
            }
        }

        private static string GetColorType(byte features)
        {
            switch (features >> 3 & 0x03)
            {
                case 0: return Constants.Monochrome;
                case 1: return Constants.Rgb;
                case 2: return Constants.NonRgbColor;
                default: return Constants.NonRgbUndef;
            }
        }
    }
}
