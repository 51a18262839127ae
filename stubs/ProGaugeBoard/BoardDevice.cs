// Stand-in for a Pro-Gauge board: a HID device with the board's IDs that keeps what each of its
// outputs shows and the frames it received. Its stream (BoardStream) answers as the firmware does.
using System.Collections.Generic;
using HidSharp;

namespace ProGaugeBoard
{
    public class BoardDevice : HidDevice
    {
        public const int ReportLength = 65;

        readonly object sync = new object();
        readonly string serialNumber;
        readonly string devicePath;
        readonly List<byte[]> frames = new List<byte[]>();
        readonly int[] dacs = new int[7];
        int rpmPpm;
        int speedPpm;
        bool relayOn;
        volatile bool pluggedIn = true;

        public BoardDevice(string serialNumber, string devicePath, int firmwareVersion)
        {
            this.serialNumber = serialNumber;
            this.devicePath = devicePath;
            FirmwareVersion = firmwareVersion;
        }

        public int FirmwareVersion { get; }

        /// <summary>False once the board is pulled out: its stream then fails every write.</summary>
        public bool PluggedIn => pluggedIn;

        public int RpmPpm { get { lock (sync) return rpmPpm; } }
        public int SpeedPpm { get { lock (sync) return speedPpm; } }
        public bool RelayOn { get { lock (sync) return relayOn; } }

        /// <summary>The DAC value of small gauge channel 1 to 6.</summary>
        public int Dac(int channel) { lock (sync) return dacs[channel]; }

        /// <summary>The output reports received, less the version queries, oldest first.</summary>
        public byte[][] Frames { get { lock (sync) return frames.ToArray(); } }

        public void PullOut() => pluggedIn = false;

        /// <summary>Applies the nine 4-byte slots that follow the report ID, as the firmware does.</summary>
        internal void Apply(byte[] report)
        {
            lock (sync)
            {
                frames.Add(report);
                for (int slot = 1; slot + 3 < report.Length && slot < 1 + 9 * 4; slot += 4)
                {
                    switch (report[slot])
                    {
                        case 9: rpmPpm = report[slot + 1] | report[slot + 2] << 8; break;
                        case 10: speedPpm = report[slot + 1] | report[slot + 2] << 8 | report[slot + 3] << 16; break;
                        case 3:
                            if (report[slot + 1] >= 1 && report[slot + 1] <= 6)
                                dacs[report[slot + 1]] = (report[slot + 2] | report[slot + 3] << 8) & 0x0FFF;
                            break;
                        case 6: relayOn = true; break;
                        case 7: relayOn = false; break;
                    }
                }
            }
        }

        public override string DevicePath => devicePath;
        public override int VendorID => 0x04D8;
        public override int ProductID => 0x1EE2;
        public override int ReleaseNumberBcd => 0x0100;

        public override string GetFileSystemName() => devicePath;
        public override string GetSerialNumber(GetStringFlags flags) => serialNumber;
        public override int GetMaxInputReportLength() => ReportLength;
        public override int GetMaxOutputReportLength() => ReportLength;
        public override int GetMaxFeatureReportLength() => 0;

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new BoardStream(this);
    }
}
