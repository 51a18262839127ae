/*
 * Checks that EncodeSlot writes a command byte at the offset, followed by the value in
 * little-endian bytes. Rpm uses command 9 with two bytes, speed uses 10 with three, and a small
 * gauge uses 3 with its channel and a 12-bit value. The relay uses 6 for on and 7 for off, with no
 * value bytes.
 */
using Xunit;

namespace SimHubProGauge.Tests
{
    public class ProtocolTests
    {
        static byte[] Encode(int output, int value)
        {
            // 0xEE marks the bytes that a command leaves as they are.
            var payload = new byte[] { 0xEE, 0xEE, 0xEE, 0xEE, 0xEE };
            // With offset 1 the slot starts at index 1, so byte 0 must stay 0xEE.
            ProGaugeProtocol.EncodeSlot(output, value, payload, 1);
            return payload;
        }

        [Fact]
        public void EachKindOfOutputIsEncodedIntoItsSlot()
        {
            Assert.Equal(new byte[] { 0xEE, 9, 0x34, 0x12, 0xEE }, Encode(ProGaugeProtocol.RpmOutput, 0x1234));
            Assert.Equal(new byte[] { 0xEE, 10, 0x56, 0x34, 0x12 }, Encode(ProGaugeProtocol.SpeedOutput, 0x123456));
            Assert.Equal(new byte[] { 0xEE, 3, 1, 0xFF, 0x0F }, Encode(ProGaugeProtocol.SmallGaugeOutput(1), 0x0FFF));
            Assert.Equal(new byte[] { 0xEE, 3, 6, 0x00, 0x08 }, Encode(ProGaugeProtocol.SmallGaugeOutput(6), 0x0800));
            Assert.Equal(new byte[] { 0xEE, 6, 0xEE, 0xEE, 0xEE }, Encode(ProGaugeProtocol.RelayOutput, 1));
            Assert.Equal(new byte[] { 0xEE, 7, 0xEE, 0xEE, 0xEE }, Encode(ProGaugeProtocol.RelayOutput, 0));
        }
    }
}
