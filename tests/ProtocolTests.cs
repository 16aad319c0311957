/*
 * Tests feed each sample packet through Generic.Analysis, then pass the resulting TagList to
 * TAG.ConvertTag06, so the header and each tag's reading are checked in the order the decoder
 * needs. A corrupted copy checks that a failed CRC makes Analysis return null.
 */
using System;
using System.Collections.Generic;
using TZONE.RD06_WiFi.Protocols;
using Xunit;

namespace WpfApplication1.Tests
{
    public class ProtocolTests
    {
        // The sample packets of shared/protocol.md.
        private const string TwoTags = "545A0030242400060100000208625030412345671A0C0D0E1E000A62160179000C500164370A62160280800AF0402D000001322A0D0A";
        private const string Abnormal = "545A0025242400060100000208625030412345671A0C0D0E1E050A62160179000C50800037000220880D0A";

        [Fact]
        public void DecodesTheTwoTagPacketAndItsTags()
        {
            Generic msg = new Generic().Analysis(Convert.FromHexString(TwoTags));

            Assert.Equal("862503041234567", msg.IMEI);
            Assert.Equal(new DateTime(2026, 12, 13, 14, 30, 0), msg.RTC);
            List<TAG> tags = new TAG().ConvertTag06(msg.TagList);
            Assert.Equal(2, tags.Count);
            Assert.Equal("62160179", tags[0].SN);
            Assert.False(tags[0].IsLowVoltage);
            Assert.Equal(3.152, tags[0].Voltage);
            // The raw temperature is tenths of a degree, so this value comes from dividing the low
            // 14 bits by 10.
            Assert.Equal(35.6, tags[0].Temperature);
            Assert.Equal(55, tags[0].Humidity);
            Assert.Equal("62160280", tags[1].SN);
            Assert.True(tags[1].IsLowVoltage);
            Assert.Equal(2.8, tags[1].Voltage);
            // The negative value comes from bit 0x4000, which makes the divisor -10.0 instead of
            // 10.0.
            Assert.Equal(-4.5, tags[1].Temperature);
            Assert.Equal(0, tags[1].Humidity);
        }

        [Fact]
        public void AbnormalSensorHasNoTemperature()
        {
            Generic msg = new Generic().Analysis(Convert.FromHexString(Abnormal));

            Assert.Equal(new DateTime(2026, 12, 13, 14, 30, 5), msg.RTC);
            // Assert.Single fails unless exactly one tag is decoded. The null comes from bit
            // 0x8000 marking the sensor abnormal.
            Assert.Null(Assert.Single(new TAG().ConvertTag06(msg.TagList)).Temperature);
        }

        [Fact]
        public void ChangedByteFailsTheCrc()
        {
            byte[] data = Convert.FromHexString(TwoTags);
            // Flipping one bit inside the bytes the CRC covers changes the computed checksum, so
            // it no longer matches the stored one.
            data[30] ^= 0x01;

            Assert.Null(new Generic().Analysis(data));
        }
    }
}
