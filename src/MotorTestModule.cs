using BkLogger;
using System;
using System.Linq;

namespace MelveDex
{
    /// <summary>
    /// Drives the position counter over Modbus RTU; frames are fixed byte arrays with their CRC
    /// already appended.
    /// </summary>
    class MotorTestModule : SerialComm
    {
        public MotorTestModule()
        {
        }

        public bool Start(string port)
        {
            return Connect(port, 9600);
        }


        public void ResetCounter()
        {
            if (!serialPort.IsOpen) return;

            // counter reset by Factory command
            byte[] msg_reset_counter = { 0x01, 0x05, 0x00, 0x00, 0xFF, 0x00, 0x8C, 0x3A };

            // The 8-byte reply is read only to drain it from the input buffer so the next read
            // starts aligned.
            Send(msg_reset_counter, 8);
            byte[] buff = new byte[8];
            Receive(buff, 8);
        }

        public void SendGetCountPos()
        {
            byte[] msg_read_position = { 0x01, 0x04, 0x03, 0xEB, 0x00, 0x04, 0x81, 0xB9};
            Send(msg_read_position, 8);
        }

        private int prevPos = 0;
        private int curPos = 0;
        /// <summary>
        /// Returns 0 when the port is closed or the reply is short or late; bytes left from an
        /// earlier reply are dropped before the request.
        /// </summary>
        public int ReadPosition()
        {
            if (!serialPort.IsOpen)
                return 0;

            prevPos = curPos;

            // Modbus RTU Factory Read Command
            byte[] msg_read_position = { 0x01, 0x04, 0x03, 0xEB, 0x00, 0x04, 0x81, 0xB9, };
            DiscardInBuffer();
            Send(msg_read_position, 8);

            byte[] buff = new byte[13]; 
            if (Receive(buff, 13) != 13)
                return 0;
            byte[] arr = new byte[4]; // 4byte Array

            // The high word (bytes 5-6) goes first and the low word (bytes 3-4) second, so after
            // the reverse the value is low word then high word.
            Array.Copy(buff, 5, arr, 0, 2);
            Array.Copy(buff, 3, arr, 2, 2);
            // On little-endian hosts the reversal turns the word-swapped big-endian bytes into
            // native order, e.g. reply 00 01 00 02 gives 0x00020001 = 131073.
            if (BitConverter.IsLittleEndian) Array.Reverse(arr); // convert from BigEndian!!

            curPos = BitConverter.ToInt32(arr, 0);
            return curPos;
        }
    }
}
