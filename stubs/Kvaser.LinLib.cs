// Stand-in for the LIN interface library (Kvaser LINlib), written from this program's calls
// alone. Channels open and writes succeed; each frame request takes the next entry of Replies
// (none or null: the slave stays silent), and the next read returns it once. The program never
// fills Replies, so no slave answers; tests play the slave through it. On a station with the
// hardware, the vendor's assembly replaces this file.
using System.Collections.Generic;

namespace Kvaser.LinLib
{
    public static class Linlib
    {
        public enum LinStatus
        {
            linOK = 0,
            linERR_NOMSG = -1,
        }

        public class LinMessageInfo
        {
        }

        public const int LIN_MASTER = 1;

        public static readonly Queue<byte[]> Replies = new Queue<byte[]>();
        private static readonly Queue<byte[]> received = new Queue<byte[]>();

        public static void linInitializeLibrary()
        {
            received.Clear();
        }

        public static int linOpenChannel(int channel, int flags)
        {
            return 0;
        }

        public static LinStatus linSetBitrate(int handle, int bps)
        {
            return LinStatus.linOK;
        }

        public static LinStatus linBusOn(int handle)
        {
            return LinStatus.linOK;
        }

        public static LinStatus linBusOff(int handle)
        {
            return LinStatus.linOK;
        }

        public static LinStatus linWriteMessage(int handle, int id, byte[] msg, int dlc)
        {
            return LinStatus.linOK;
        }

        public static LinStatus linRequestMessage(int handle, int id)
        {
            byte[] reply = Replies.Count > 0 ? Replies.Dequeue() : null;
            if (reply != null)
            {
                received.Enqueue(reply);
            }
            return LinStatus.linOK;
        }

        public static LinStatus linReadMessage(int handle, out int id, byte[] msg, out int dlc, out int flags, LinMessageInfo info)
        {
            id = 0;
            dlc = 0;
            flags = 0;
            if (received.Count == 0)
            {
                return LinStatus.linERR_NOMSG;
            }
            byte[] reply = received.Dequeue();
            reply.CopyTo(msg, 0);
            dlc = reply.Length;
            return LinStatus.linOK;
        }

        public static LinStatus linClose(int handle)
        {
            return LinStatus.linOK;
        }

        public static void linUnloadLibrary()
        {
        }
    }
}
