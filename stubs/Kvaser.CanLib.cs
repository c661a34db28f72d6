// Stand-in for the CAN interface library (Kvaser CANlib), written from this program's calls
// alone. No CAN interface is attached: channels open, writes and bus calls succeed, and no frame
// is ever received. On a station with the hardware, the vendor's assembly replaces this file.
namespace Kvaser.CanLib
{
    public static class Canlib
    {
        public enum canStatus
        {
            canOK = 0,
            canERR_NOMSG = -2,
        }

        public const int canOPEN_ACCEPT_VIRTUAL = 0x0020;
        public const int canMSG_ERROR_FRAME = 0x0020;

        public static void canInitializeLibrary()
        {
        }

        public static int canOpenChannel(int channel, int flags)
        {
            return 0;
        }

        public static canStatus canSetBusParams(int handle, int freq, int tseg1, int tseg2, int sjw, int noSamp)
        {
            return canStatus.canOK;
        }

        public static canStatus canBusOn(int handle)
        {
            return canStatus.canOK;
        }

        public static canStatus canBusOff(int handle)
        {
            return canStatus.canOK;
        }

        public static canStatus canResetBus(int handle)
        {
            return canStatus.canOK;
        }

        public static canStatus canWrite(int handle, int id, byte[] msg, int dlc, int flag)
        {
            return canStatus.canOK;
        }

        public static canStatus canReadWait(int handle, out int id, byte[] msg, out int dlc, out int flag, out long time, long timeout)
        {
            id = 0;
            dlc = 0;
            flag = 0;
            time = 0;
            return canStatus.canERR_NOMSG;
        }

        public static canStatus canGetErrorText(canStatus err, out string msg)
        {
            msg = err.ToString();
            return canStatus.canOK;
        }

        public static canStatus canClose(int handle)
        {
            return canStatus.canOK;
        }

        public static canStatus canUnloadLibrary()
        {
            return canStatus.canOK;
        }
    }
}
