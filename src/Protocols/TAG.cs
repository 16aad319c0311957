using System;
using System.Collections.Generic;

namespace TZONE.RD06_WiFi.Protocols
{
    /// <summary>
    /// A temperature tag's reading, decoded from a TAG06 record of a general data packet.
    /// </summary>
    public class TAG
    {
        public string SN { get; set; }

        public bool IsLowVoltage { get; set; }

        /// <summary>
        /// Battery voltage in volts.
        /// </summary>
        public double Voltage { get; set; }

        /// <summary>
        /// Temperature in °C; null when the sensor is abnormal.
        /// </summary>
        public double? Temperature { get; set; }

        /// <summary>
        /// Relative humidity in %.
        /// </summary>
        public int Humidity { get; set; }

        public List<TAG> ConvertTag06(List<string> tagList)
        {
            List<TAG> tags = new List<TAG>();
            foreach (string hex in tagList)
            {
                byte[] record = Convert.FromHexString(hex);
                int temperature = (record[7] << 8) | record[8];
                tags.Add(new TAG
                {
                    SN = hex.Substring(0, 8),
                    IsLowVoltage = (record[4] & 0x80) != 0,
                    Voltage = ((record[5] << 8) | record[6]) / 1000.0,
                    Temperature = (temperature & 0x8000) != 0 ? null
                        : (temperature & 0x3FFF) / ((temperature & 0x4000) != 0 ? -10.0 : 10.0),
                    Humidity = record[9]
                });
            }
            return tags;
        }
    }
}
