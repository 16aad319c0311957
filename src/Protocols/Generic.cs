using System;
using System.Collections.Generic;

namespace TZONE.RD06_WiFi.Protocols
{
    /// <summary>
    /// The gateway's general data packet ("$$"), laid out in shared/protocol.md.
    /// </summary>
    public class Generic
    {
        public string IMEI { get; set; }

        public DateTime RTC { get; set; }

        /// <summary>
        /// Each tag record, without its length byte, as upper-case hex.
        /// </summary>
        public List<string> TagList { get; set; }

        /// <summary>
        /// Decodes a general data packet; null when its CRC-16/MODBUS does not match.
        /// </summary>
        public Generic Analysis(byte[] data)
        {
            int length = (data[2] << 8) | data[3];
            int crc = 0xFFFF;
            for (int i = 4; i < length + 2; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            if (crc != ((data[length + 2] << 8) | data[length + 3]))
                return null;

            Generic msg = new Generic
            {
                IMEI = Convert.ToHexString(data, 12, 8).Substring(1),
                RTC = new DateTime(2000 + data[20], data[21], data[22], data[23], data[24], data[25]),
                TagList = new List<string>()
            };
            for (int i = 26; i < length; i += data[i] + 1)
                msg.TagList.Add(Convert.ToHexString(data, i + 1, data[i]));
            return msg;
        }
    }
}
