/*
 * Drives ProGaugeDevice and ProGaugeDeviceManager against simulated BoardDevice objects and checks
 * what reaches each board. The tests cover detection and removal events, frames built from queued
 * values, stopping and disposing, refusal of old firmware and a single fault on a pulled-out
 * board. Values reach a board after Queue returns, so the checks poll through WaitUntil or sleep
 * for a set time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ProGaugeBoard;
using Xunit;

namespace SimHubProGauge.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Checks the condition before each 10 ms sleep and fails the test once 5 seconds pass
        /// without it holding.
        /// </summary>
        static void WaitUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Fails the test at once if Open returns false; the caller owns the returned device and
        /// disposes it.
        /// </summary>
        static ProGaugeDevice Open(BoardDevice board)
        {
            var device = new ProGaugeDevice(board);
            Assert.True(device.Open());
            return device;
        }

        [Fact]
        public void PluggedBoardIsDetectedOnceAndItsRemovalReported()
        {
            var boards = BoardList.Install();
            // Events land in blocking collections so that each TryTake can wait up to 5 seconds
            // for one.
            var connected = new BlockingCollection<ProGaugeDevice>();
            var disconnected = new BlockingCollection<ProGaugeDevice>();
            using (var manager = new ProGaugeDeviceManager())
            {
                manager.DeviceConnected += connected.Add;
                manager.DeviceDisconnected += disconnected.Add;
                manager.Start();

                var board = new BoardDevice("PGA1", "/dev/board-a1", 3);
                boards.Plug(board);
                Assert.True(connected.TryTake(out var device, 5000));
                Assert.Equal("PGA1", device.SerialNumber);
                Assert.Equal(3, device.FirmwareVersion);
                // The lookup by "pga1" finds the board whose serial is "PGA1", and it returns the
                // same instance that the event delivered.
                Assert.Same(device, manager.FindAll("pga1").Single());

                // A second board's rescan leaves the first one as it is.
                var other = new BoardDevice("PGA2", "/dev/board-a2", 2);
                boards.Plug(other);
                Assert.True(connected.TryTake(out var second, 5000));
                Assert.Equal(2, second.FirmwareVersion);
                Assert.Empty(connected);

                boards.PullOut(board);
                Assert.True(disconnected.TryTake(out var gone, 5000));
                Assert.Same(device, gone);
                Assert.Empty(manager.FindAll("PGA1"));
                boards.PullOut(other);
                Assert.True(disconnected.TryTake(out _, 5000));
            }
        }

        [Fact]
        public void QueuedValuesReachTheBoardAndUnchangedOnesAreNotSentAgain()
        {
            var board = new BoardDevice("PGB1", "/dev/board-b1", 3);
            using (var device = Open(board))
            {
                // Nine values in output order: rpm, speed, small gauges 1 to 6, then the relay,
                // where 1 switches it on.
                device.QueueAll(new[] { 1000, 50000, 1, 2, 3, 4, 5, 4095, 1 });
                // All nine fit in one frame, so exactly one frame is written.
                WaitUntil(() => board.Frames.Length == 1);
                Assert.Equal(1000, board.RpmPpm);
                Assert.Equal(50000, board.SpeedPpm);
                Assert.Equal(new[] { 1, 2, 3, 4, 5, 4095 }, Enumerable.Range(1, 6).Select(board.Dac));
                Assert.True(board.RelayOn);

                device.Queue(ProGaugeProtocol.RpmOutput, 1000);
                device.Queue(ProGaugeProtocol.SpeedOutput, 60000);
                WaitUntil(() => board.SpeedPpm == 60000);
                // Rpm was requeued at its old value, so the next frame carries a command byte only
                // in the speed slot. Each output has a four-byte slot starting at 1 + 4 × output,
                // speed's command is 10, and every other slot's command byte is 0.
                var frame = board.Frames.Last();
                Assert.Equal(10, frame[1 + 4 * ProGaugeProtocol.SpeedOutput]);
                Assert.Equal(new byte[] { 10 }, Enumerable.Range(0, 9).Select(i => frame[1 + 4 * i]).Where(c => c != 0));

                // Values past an output's width are held at its maximum.
                device.Queue(ProGaugeProtocol.SmallGaugeOutput(3), 9000);
                WaitUntil(() => board.Dac(3) == 4095);
            }
        }

        [Fact]
        public void StoppingGaugesLeavesTheRelayAndDisposingSwitchesAllOff()
        {
            var board = new BoardDevice("PGC1", "/dev/board-c1", 3);
            var device = Open(board);
            device.QueueAll(new[] { 1000, 2000, 100, 100, 100, 100, 100, 100, 1 });
            WaitUntil(() => board.RpmPpm == 1000);

            // Stopping zeroes rpm, speed and all six DACs but sends nothing for the relay, which
            // stays on.
            device.QueueStopGauges();
            WaitUntil(() => board.RpmPpm == 0);
            Assert.Equal(0, board.SpeedPpm);
            Assert.All(Enumerable.Range(1, 6), c => Assert.Equal(0, board.Dac(c)));
            Assert.True(board.RelayOn);

            device.Dispose();
            // Dispose writes its last frame before returning, since these checks do not wait:
            // commands 9 and 10 for rpm and speed, 3 for each small gauge, and 7 for relay off.
            Assert.False(board.RelayOn);
            var last = board.Frames.Last();
            Assert.Equal(new byte[] { 9, 10, 3, 3, 3, 3, 3, 3, 7 }, Enumerable.Range(0, 9).Select(i => last[1 + 4 * i]));
        }

        [Fact]
        public void BoardWithOldFirmwareGetsNothing()
        {
            var board = new BoardDevice("PGD1", "/dev/board-d1", 2);
            var device = Open(board);
            Assert.Equal(2, device.FirmwareVersion);
            Assert.False(device.FirmwareOk);
            device.QueueAll(new[] { 1000, 2000, 100, 100, 100, 100, 100, 100, 1 });
            // Firmware v2 is read through the version query, which the stub answers without
            // recording a frame; nothing is written in 300 ms or on Dispose.
            Thread.Sleep(300);
            device.Dispose();
            Assert.Empty(board.Frames);
        }

        [Fact]
        public void WriteToPulledOutBoardFaultsOnce()
        {
            var board = new BoardDevice("PGE1", "/dev/board-e1", 3);
            using (var device = Open(board))
            {
                int faults = 0;
                // The count is changed with Interlocked because WaitUntil reads it while the
                // handler may run on another thread.
                device.Faulted += _ => Interlocked.Increment(ref faults);
                board.PullOut();
                // The stub's Write now throws IOException and the first write raises Faulted; a
                // second value sent 100 ms later must not raise it again.
                device.Queue(ProGaugeProtocol.RpmOutput, 1000);
                WaitUntil(() => faults == 1);
                device.Queue(ProGaugeProtocol.RpmOutput, 2000);
                Thread.Sleep(100);
                Assert.Equal(1, faults);
            }
        }
    }
}
