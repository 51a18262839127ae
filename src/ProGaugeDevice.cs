using System;
using System.IO;
using System.Threading;
using HidSharp;
using SimHub.Logging;

namespace SimHubProGauge
{
    /// <summary>
    /// One Pro-Gauge board identified by its HID device path.
    /// Opens the board, reads its firmware version and drains queued output
    /// values to the board from a dedicated writer thread.
    /// Only changed outputs are transmitted.
    /// </summary>
    internal sealed class ProGaugeDevice : IDisposable
    {
        private readonly HidDevice hidDevice;
        private HidStream stream;
        private Thread worker;
        private volatile bool running;
        private int reportLength;

        private readonly object sync = new object();
        private readonly AutoResetEvent signal = new AutoResetEvent(false);
        /// <summary>
        /// -1 means "nothing queued" in pending and "never sent" in lastSent, so the first value of
        /// every output is transmitted, including 0.
        /// </summary>
        private readonly int[] pending = NewValues();
        private readonly int[] lastSent = NewValues();

        public int FirmwareVersion { get; private set; } = -1;
        public string DevicePath { get; }
        public string SerialNumber { get; }
        public bool FirmwareOk => FirmwareVersion >= ProGaugeProtocol.MinFirmwareVersion;

        /// <summary>Raised if the writer loses the HID device unexpectedly.</summary>
        public event Action<ProGaugeDevice> Faulted;

        public ProGaugeDevice(HidDevice hidDevice)
        {
            this.hidDevice = hidDevice;
            DevicePath = hidDevice.DevicePath;
            SerialNumber = ReadSerial(hidDevice);
        }

        public bool Open()
        {
            if (!hidDevice.TryOpen(out stream)) return false;

            stream.ReadTimeout = 300;
            stream.WriteTimeout = 500;
            // The report needs at least one report-ID byte plus the 36-byte frame of nine slots.
            reportLength = Math.Max(hidDevice.GetMaxOutputReportLength(), 37);

            // The version is read before the writer thread starts, so the query has the stream to
            // itself and the writer sees the final FirmwareOk.
            FirmwareVersion = QueryFirmwareVersion();

            running = true;
            worker = new Thread(WriterLoop) { IsBackground = true, Name = "Pro-Gauge writer " + SerialNumber };
            worker.Start();
            return true;
        }

        /// <summary>
        /// Queues an output value, limited to the output's maximum.
        /// </summary>
        public void Queue(int output, int value)
        {
            // Negative values are dropped because -1 is the "nothing queued" marker.
            if (value < 0 || output < 0 || output >= ProGaugeProtocol.OutputCount) return;

            lock (sync) pending[output] = Math.Min(value, ProGaugeProtocol.MaxOutputValue(output));
            // After Dispose the signal is closed, and a late value is dropped.
            try { signal.Set(); } catch (ObjectDisposedException) { }
        }

        /// <summary>Queues a whole frame, skipping channels marked -1.</summary>
        public void QueueAll(int[] values)
        {
            lock (sync)
            {
                for (int i = 0; i < ProGaugeProtocol.OutputCount && i < values.Length; i++)
                {
                    if (values[i] >= 0) pending[i] = Math.Min(values[i], ProGaugeProtocol.MaxOutputValue(i));
                }
            }
            try { signal.Set(); } catch (ObjectDisposedException) { }
        }

        /// <summary>Returns all gauges to zero, leaving the relay untouched.</summary>
        public void QueueStopGauges()
        {
            var frame = new int[ProGaugeProtocol.OutputCount];
            // -1 makes QueueAll skip the relay, while every other output is queued as 0.
            frame[ProGaugeProtocol.RelayOutput] = -1;
            QueueAll(frame);
        }

        private static int[] NewValues()
        {
            var values = new int[ProGaugeProtocol.OutputCount];
            for (int i = 0; i < values.Length; i++) values[i] = -1;
            return values;
        }

        private int QueryFirmwareVersion()
        {
            // The reply is read as byte 0 report ID, byte 1 echoed command and byte 2 version.
            var response = new byte[Math.Max(hidDevice.GetMaxInputReportLength(), 3)];
            var request = new byte[ProGaugeProtocol.SlotSize];
            request[0] = ProGaugeProtocol.CmdReadVersion;

            // Up to three requests are sent, each with a 600 ms window. A 300 ms read timeout ends
            // the window early and moves to the next request, and unrelated reports are skipped. A
            // result of -1 leaves FirmwareOk false, so the writer never sends.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Write(request);

                    var deadline = DateTime.UtcNow.AddMilliseconds(600);
                    while (DateTime.UtcNow < deadline)
                    {
                        int read = stream.Read(response, 0, response.Length);
                        if (read >= 3 && response[1] == ProGaugeProtocol.CmdReadVersion)
                        {
                            return response[2];
                        }
                    }
                }
                catch (TimeoutException)
                {
                    // The device did not reply in time. Retry.
                }
                catch (IOException e)
                {
                    Current.Warn("Pro-Gauge " + SerialNumber + ": firmware query failed: " + e.Message);
                    return -1;
                }
            }

            return -1;
        }

        private void WriterLoop()
        {
            while (running)
            {
                // The 1 s timeout lets the loop recheck running even when no signal arrives.
                signal.WaitOne(1000);
                if (!running) break;

                var values = new int[ProGaugeProtocol.OutputCount];
                // Pending values are swapped out under the lock. Values queued during a write stay
                // in pending and signal again. Several Queue calls between writes collapse into
                // the latest value per output.
                lock (sync)
                {
                    Array.Copy(pending, values, values.Length);
                    for (int i = 0; i < pending.Length; i++) pending[i] = -1;
                }

                try
                {
                    // Without supported firmware, queued values are discarded.
                    if (!FirmwareOk) continue;
                    WriteOutputs(values);
                }
                catch (Exception e) when (e is IOException || e is TimeoutException || e is ObjectDisposedException)
                {
                    // The board was unplugged. Report it once and let the
                    // device manager dispose this object from another thread.
                    if (running)
                    {
                        Current.Warn("Pro-Gauge " + SerialNumber + ": write failed: " + e.Message);
                        // Clearing running first makes Dispose skip the zero frame on a board that
                        // is gone, and prevents a second report.
                        running = false;
                        Faulted?.Invoke(this);
                    }
                    break;
                }
            }
        }

        private void WriteOutputs(int[] values)
        {
            var payload = new byte[ProGaugeProtocol.OutputCount * ProGaugeProtocol.SlotSize];
            bool any = false;

            for (int output = 0; output < values.Length; output++)
            {
                // A skipped output leaves its slot all zero, which is the value of CmdDoNothing.
                if (values[output] < 0 || values[output] == lastSent[output]) continue;

                ProGaugeProtocol.EncodeSlot(output, values[output], payload, output * ProGaugeProtocol.SlotSize);
                any = true;
            }

            if (!any) return;

            Write(payload);

            // lastSent is updated only after Write has returned.
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] >= 0) lastSent[i] = values[i];
            }
        }

        private void Write(byte[] payload)
        {
            var buffer = new byte[reportLength];
            buffer[0] = 0;     // no report ID
            // The payload is zero-padded to the full report length.
            Array.Copy(payload, 0, buffer, 1, Math.Min(payload.Length, buffer.Length - 1));
            stream.Write(buffer);
        }

        /// <summary>
        /// Returns the trimmed serial, or the device path when the serial is blank or cannot be
        /// read. Errors are swallowed, so boards without a serial can still be told apart.
        /// </summary>
        private static string ReadSerial(HidDevice device)
        {
            try
            {
                string serial = device.GetSerialNumber();
                if (!string.IsNullOrWhiteSpace(serial)) return serial.Trim();
            }
            catch (Exception)
            {
            }

            // No serial number: fall back to the device path.
            return device.DevicePath;
        }

        public void Dispose()
        {
            // Only a device that opened and did not fault gets the zero frame. A second Dispose
            // finds running already false and the signal already closed.
            bool wasRunning = running;
            running = false;
            // The writer is woken so it exits without waiting out its 1 s timeout. It is joined
            // before writing so the zero frame does not interleave with a writer frame.
            try { signal.Set(); } catch (ObjectDisposedException) { }
            worker?.Join(1000);

            if (wasRunning && FirmwareOk)
            {
                // Set all outputs to zero before releasing the board.
                try
                {
                    // Unlike QueueStopGauges, this also switches the relay off. It bypasses
                    // lastSent, so every slot is sent.
                    var off = new byte[ProGaugeProtocol.OutputCount * ProGaugeProtocol.SlotSize];
                    for (int output = 0; output < ProGaugeProtocol.OutputCount; output++)
                    {
                        ProGaugeProtocol.EncodeSlot(output, 0, off, output * ProGaugeProtocol.SlotSize);
                    }
                    Write(off);
                }
                catch (Exception)
                {
                }
            }

            try { stream?.Dispose(); } catch (Exception) { }
            signal.Dispose();
        }
    }
}
