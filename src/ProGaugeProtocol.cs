/*
 * Defines the Pro-Gauge HID protocol: the IDs used to enumerate boards, the output slot layout,
 * the command bytes, the per-output value limits and the encoding of one output into a four-byte
 * slot. ProGaugeDevice clamps values with MaxOutputValue and builds reports by calling EncodeSlot
 * at offset output times SlotSize.
 */
using System;

namespace SimHubProGauge
{
    internal static class ProGaugeProtocol
    {
        public const int VendorId = 0x04D8;
        public const int ProductId = 0x1EE2;

        public const byte MinFirmwareVersion = 3;
        /// <summary>
        /// Nine outputs of four bytes give a 36-byte payload, which with the leading report ID byte
        /// fits the 37-byte minimum report length the device uses.
        /// </summary>
        public const int SlotSize = 4;

        // Output slot indices: two fixed gauges, six configurable small gauges
        // and one relay.
        public const int RpmOutput = 0;
        public const int SpeedOutput = 1;
        public const int SmallGaugeCount = 6;
        public const int RelayOutput = 8;
        public const int OutputCount = 9;

        public static int SmallGaugeOutput(int channel)
        {
            return 1 + channel;
        }

        /// <summary>
        /// Slots left zero in a payload, as for unchanged outputs, read as this command.
        /// </summary>
        public const byte CmdDoNothing = 0;
        public const byte CmdReadVersion = 1;
        public const byte CmdSetSmallGauge = 3;
        public const byte CmdSwitchRelayOn = 6;
        public const byte CmdSwitchRelayOff = 7;
        public const byte CmdSetRpmPpm = 9;
        public const byte CmdSetSpeedPpm = 10;

        private const ushort MaxRpmTimerValue = 64900;
        public static readonly int MinRpmPpm = RpmTimerToPpm(1);
        /// <summary>
        /// Traced through RpmTimerToPpm, timer 1 gives 360000000 / (65534 * 16) = 343 and 64900
        /// gives 360000000 / (635 * 16) = 35433.
        /// </summary>
        public static readonly int MaxRpmPpm = RpmTimerToPpm(MaxRpmTimerValue);

        public const int MinSpeedPpm = 21;
        /// <summary>
        /// This has the same form as RpmTimerToPpm with a gap of 335: 360000000 / 5360 = 67164
        /// after integer division.
        /// </summary>
        public const int MaxSpeedPpm = 360000000 / (16 * 335);
        public const int MaxSpeedPayload = 0xFFFFFF;
        public const int MaxDacValue = 0x0FFF;

        /// <summary>
        /// Each limit fits the bytes EncodeSlot writes for that output; any other index gets 4095.
        /// </summary>
        public static int MaxOutputValue(int output)
        {
            switch (output)
            {
                case RpmOutput: return 0xFFFF;
                case SpeedOutput: return MaxSpeedPayload;
                case RelayOutput: return 1;
                default: return MaxDacValue;
            }
        }

        public static void EncodeSlot(int output, int value, byte[] payload, int offset)
        {
            switch (output)
            {
                // Values are written low byte first, and unwritten bytes keep what the payload
                // held.
                case RpmOutput:
                    payload[offset] = CmdSetRpmPpm;
                    payload[offset + 1] = unchecked((byte)value);
                    payload[offset + 2] = unchecked((byte)(value >> 8));
                    break;
                case SpeedOutput:
                    payload[offset] = CmdSetSpeedPpm;
                    payload[offset + 1] = unchecked((byte)value);
                    payload[offset + 2] = unchecked((byte)(value >> 8));
                    payload[offset + 3] = unchecked((byte)(value >> 16));
                    break;
                case RelayOutput:
                    payload[offset] = value != 0 ? CmdSwitchRelayOn : CmdSwitchRelayOff;
                    break;
                default:
                    payload[offset] = CmdSetSmallGauge;
                    payload[offset + 1] = unchecked((byte)(output - SmallGaugeOutput(0)));
                    payload[offset + 2] = unchecked((byte)value);
                    payload[offset + 3] = unchecked((byte)(value >> 8));
                    break;
            }
        }

        public static int RpmTimerToPpm(ushort timer)
        {
            if (timer == 0) return 0;
            // The Min clamp keeps the divisor at least 16, so timer 65535 acts like 65534 and
            // gives 22500000; the int cast truncates.
            return (int)(360000000M / ((0xFFFF - Math.Min(timer, (ushort)(0xFFFF - 1))) * 16));
        }
    }
}
