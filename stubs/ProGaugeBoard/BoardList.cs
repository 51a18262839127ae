// Stand-in for the system's list of HID devices, holding the plugged stand-in boards. HidSharp has
// no way to add a device list of one's own, so Install puts this one in place of DeviceList.Local
// by reflection: this is the only way to the code here that enumerates boards.
using System.Collections.Generic;
using HidSharp;

namespace ProGaugeBoard
{
    public class BoardList : DeviceList
    {
        readonly List<BoardDevice> boards = new List<BoardDevice>();

        /// <summary>
        /// Puts a board list in place of DeviceList.Local, once; call it before anything subscribes to
        /// DeviceList.Local.Changed.
        /// </summary>
        public static BoardList Install()
        {
            lock (typeof(BoardList))
            {
                if (Local is BoardList installed) return installed;
                var list = new BoardList();
                typeof(DeviceList).GetProperty(nameof(Local)).SetValue(null, list);
                return list;
            }
        }

        public void Plug(BoardDevice board)
        {
            lock (boards) boards.Add(board);
            RaiseChanged();
        }

        public void PullOut(BoardDevice board)
        {
            board.PullOut();
            lock (boards) boards.Remove(board);
            RaiseChanged();
        }

        public override IEnumerable<Device> GetAllDevices()
        {
            lock (boards) return boards.ToArray();
        }

        public override bool AreDriversBeingInstalled => false;
    }
}
