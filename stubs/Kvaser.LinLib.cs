// Stand-in for the LIN interface library (Kvaser LINlib), written from this program's calls
// alone. No slave answers: channels open, writes and requests succeed, and every read finds no
// message. On a station with the hardware, the vendor's assembly replaces this file.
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

        public static void linInitializeLibrary()
        {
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
            return LinStatus.linOK;
        }

        public static LinStatus linReadMessage(int handle, out int id, byte[] msg, out int dlc, out int flags, LinMessageInfo info)
        {
            id = 0;
            dlc = 0;
            flags = 0;
            return LinStatus.linERR_NOMSG;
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
