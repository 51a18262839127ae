// Stand-in for a Pro-Gauge board's HID stream: answers the firmware version query and hands every
// other output report to the board, which applies it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HidSharp;

namespace ProGaugeBoard
{
    /// <summary>
    /// A write whose second byte is the version command queues a firmware-version reply that Read
    /// waits for, and every other write goes to the board.
    /// </summary>
    public class BoardStream : HidStream
    {
        const byte CmdReadVersion = 1;

        readonly BoardDevice board;
        readonly Queue<byte[]> replies = new Queue<byte[]>();

        public BoardStream(BoardDevice board) : base(board)
        {
            this.board = board;
            ReadTimeout = 3000;
            WriteTimeout = 3000;
        }

        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }

        /// <summary>Returns the next reply, waiting up to ReadTimeout for one.</summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (replies)
            {
                var deadline = DateTime.UtcNow.AddMilliseconds(ReadTimeout);
                while (replies.Count == 0)
                {
                    var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || !Monitor.Wait(replies, left)) throw new TimeoutException("The board sent no report.");
                }
                var reply = replies.Dequeue();
                var length = Math.Min(count, reply.Length);
                Array.Copy(reply, 0, buffer, offset, length);
                return length;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!board.PluggedIn) throw new IOException("The board has been pulled out.");

            var report = new byte[count];
            Array.Copy(buffer, offset, report, 0, count);
            if (count > 1 && report[1] == CmdReadVersion)
            {
                var reply = new byte[BoardDevice.ReportLength];
                reply[1] = CmdReadVersion;
                reply[2] = (byte)board.FirmwareVersion;
                lock (replies)
                {
                    replies.Enqueue(reply);
                    Monitor.PulseAll(replies);
                }
            }
            else board.Apply(report);
        }

        /// <summary>
        /// Feature reports throw here, unlike HidSharp, where they reach the device.
        /// </summary>
        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
