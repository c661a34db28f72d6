/*
 * Drives a device over a Kvaser LIN channel opened as master at 19200 bit/s. Open must succeed
 * first, since every other method uses the handle it stores, and Close ends the session and
 * unloads the library. Commands go out as 7-byte frames on id 0x16. Longer exchanges write 8-byte
 * frames on 0x3C and then request the reply on 0x3D, and a status byte is read from 0x17. Each
 * exchange is a write or request, then a fixed sleep, then ReadAllMessages, which drains the
 * receive queue into a buffer whose fixed byte positions the caller checks.
 */
using System;
using Kvaser.LinLib;
using BkLogger;

namespace MelveDex
{
    class LINTestModule
    {
        /// <summary>
        /// Stays -1 until Open stores the handle from linOpenChannel; negative library results are
        /// treated as failure throughout.
        /// </summary>
        private int LINHandle = -1;
        private int LINChannel = -1;


        public bool Open(int channel, ref string error)
        {
            LINChannel = channel;

            try
            {
                Kvaser.LinLib.Linlib.linInitializeLibrary();
            }
            catch (Exception ex)
            {
                error = "Failed to initialize LIN Lib : " + ex.Message;
                return false;
            }
            
            Console.WriteLine("Opening channel");
            // From here each failing step sets error and returns false, and steps after the handle
            // exists close it before returning.
            LINHandle = Kvaser.LinLib.Linlib.linOpenChannel(channel, Kvaser.LinLib.Linlib.LIN_MASTER);
            if (LINHandle < 0)
            {
                error = "Open LIN channel failed.";
                return false;
            }

            Console.WriteLine("Setting bitrate");
            if (Kvaser.LinLib.Linlib.linSetBitrate(LINHandle, 19200) < 0)
            {
                error = "Set LIN bitrate failed.";
                Kvaser.LinLib.Linlib.linClose(LINHandle);
                return false;
            }

            Console.WriteLine("Going on bus");
            if (Kvaser.LinLib.Linlib.linBusOn(LINHandle) < 0)
            {
                error = "Failed to bus On.";
                Kvaser.LinLib.Linlib.linClose(LINHandle);
                return false;
            }

            return true;
        }

        public void Enable()
        {
            // In every frame on id 0x16 in this class, byte 0 plus byte 6 equals 0x27 (0x04+0x23,
            // 0x02+0x25, 0x05+0x22, 0x00+0x27).
            byte[] msg = new byte[] { 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x27 };	// Test: off
            int id = 0x16;
            byte[] recvData = new byte[8];
            int dlc = 7;

            // A failed write is only logged; the reply read after the 50 ms wait is discarded and
            // nothing is returned.
            if (Kvaser.LinLib.Linlib.linWriteMessage(LINHandle, id, msg, dlc) < 0)
            {
                Logger.Instance.Debug("Write LIN Message failed!");
            }

            System.Threading.Thread.Sleep(50);

            ReadAllMessages(LINHandle, ref recvData);
            
        }

        /// <summary>
        /// Writes one frame, waits 100 ms, drains replies into a local buffer that is then dropped,
        /// and waits another 100 ms before the next exchange. It returns true only if at least one
        /// frame was read; a failed write sets error but does not by itself make the result false.
        /// </summary>
        private bool Send(int id, byte[] msg, int dlc, ref string error)
        {
            byte[] recvData = new byte[8];
            if (Kvaser.LinLib.Linlib.linWriteMessage(LINHandle, id, msg, dlc) < 0)
            {
                error = "Write LIN Message failed";
            }

            System.Threading.Thread.Sleep(100);
            bool result = ReadAllMessages(LINHandle, ref recvData);
            System.Threading.Thread.Sleep(100);
            return result;
        }



        /// <summary>
        /// Sends the header for id so the slave answers, waits 100 ms, then copies the last frame
        /// read into recvData; if no frame arrives, recvData keeps its old bytes and the result is
        /// false.
        /// </summary>
        private bool Receive(int id, ref byte[] recvData, ref string error)
        {
            if (Kvaser.LinLib.Linlib.linRequestMessage(LINHandle, id) < 0)
            {
                error = "Write LIN Message failed";
            }
            System.Threading.Thread.Sleep(100);
            return ReadAllMessages(LINHandle, ref recvData);
        }

        public bool FactoryMode(ref string error)
        {
            bool bSucceed = false;
            byte[] msg = new byte[] { 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x27 };	// Test: off
            int id = 0x16;
            byte[] request = new byte[8];
            int dlc = 7;

            // The command frame is sent twice, and every bSucceed before the check below is
            // overwritten, so only the reply bytes decide the result.
            bSucceed = Send(id, msg, dlc, ref error);
            bSucceed = Send(id, msg, dlc, ref error);

            msg = new byte[] { 0x10, 0x04, 0x2E, 0xB9, 0x01, 0x01, 0x00, 0x00 };
            id = 0x3C;
            dlc = 8;
            bSucceed = Send(id, msg, dlc, ref error);
            msg = new byte[]{ 0x10, 0x03, 0x22, 0xB9, 0x01, 0x00, 0x00, 0x00 };
            id = 0x3C;
            dlc = 8;
            bSucceed = Send(id, msg, dlc, ref error);

            // request starts as all zeros, so a missing reply fails the byte-0 test.
            id = 0x3D;
            dlc = 1;
            bSucceed = Receive(id, ref request, ref error);
            
            // Success needs bytes 0 to 4 to equal 10 04 62 B9 01 exactly.
            if (request[0] == 0x10 && request[1] == 0x04 && request[2] == 0x62 && request[3] == 0xB9 && request[4] == 0x01)
            {
                bSucceed = true;
            }
            else
            {
                bSucceed = false;
            }


            return bSucceed;
        }

        /// <summary>
        /// Requests a frame on id 0x17 and looks only at byte 1: 0x08 gives true, while 0x00 or any
        /// other value gives false. With no reply, recvData stays zero and the result is false.
        /// </summary>
        public bool GetInitStatus()
        {
            bool bFormalMode = false;
            byte[] recvData = new byte[8];
            int id = 0x17;
            Kvaser.LinLib.Linlib.linRequestMessage(LINHandle, id);
            System.Threading.Thread.Sleep(100);
            ReadAllMessages(LINHandle, ref recvData);

            if (recvData[1] == 0x08)
            {
                bFormalMode = true;
            }
            else if (recvData[1] == 0x00)
            {
                bFormalMode = false;
            }

            return bFormalMode;
        }

        /// <summary>
        /// bStart picks the frame starting 0x04 or the one starting 0x00; either way the result
        /// says whether a frame was read back, not whether the write worked.
        /// </summary>
        public bool ManualClose(bool bStart, ref string error)
        {
            int id = 0x16;
            byte[] recvData = new byte[8];
            int dlc = 7;

            bool result = false;

            if (bStart)
            {
                byte[] msg = new byte[] { 0x04, 0x02, 0x00, 0x00, 0x00, 0x00, 0x23 };
                if (Kvaser.LinLib.Linlib.linWriteMessage(LINHandle, id, msg, dlc) < 0)
                {
                    error = "Write Message failed";
                }

                System.Threading.Thread.Sleep(100);
                result = ReadAllMessages(LINHandle, ref recvData);
            }
            else
            {
                byte[] msg = new byte[] { 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x27 };	// Test: off
                dlc = 7;

                if (Kvaser.LinLib.Linlib.linWriteMessage(LINHandle, id, msg, dlc) < 0)
                {
                    error = "Write Message failed";
                }

                System.Threading.Thread.Sleep(100);
                result = ReadAllMessages(LINHandle, ref recvData);
            }

            return result;
        }

        /// <summary>
        /// Same pattern as ManualClose, with the frame starting 0x02 for bStart, but the read
        /// result is dropped, so only error reports a failed write.
        /// </summary>
        public void ManualOpen(bool bStart, ref string error)
        {
            int id = 0x16;
            byte[] recvData = new byte[8];
            int dlc = 7;
            if (bStart)
            {
                byte[] msg = new byte[] { 0x02, 0x02, 0x00, 0x00, 0x00, 0x00, 0x25 };
            
                if (Kvaser.LinLib.Linlib.linWriteMessage(LINHandle, id, msg, dlc) < 0)
                {
                    error = "Write Message failed";
                }

                System.Threading.Thread.Sleep(100);
                ReadAllMessages(LINHandle, ref recvData);
            }
            else
            {
                byte[] msg = new byte[] { 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x27 };	// Test: off
               
                if (Kvaser.LinLib.Linlib.linWriteMessage(LINHandle, id, msg, dlc) < 0)
                {
                    error = "Write Message failed";
                }

                System.Threading.Thread.Sleep(100);
                ReadAllMessages(LINHandle, ref recvData);
            }
        }

        /// <summary>
        /// Same pattern, with the frame starting 0x05 for bStart, but each branch waits only 25 ms
        /// before draining.
        /// </summary>
        public void AutoClose(bool bStart, ref string error)
        {
            int id = 0x16;
            byte[] recvData = new byte[8];
            int dlc = 7;

            if (bStart)
            {
                byte[] msg = new byte[] { 0x05, 0x02, 0x00, 0x00, 0x00, 0x00, 0x22 };

                if (Kvaser.LinLib.Linlib.linWriteMessage(LINHandle, id, msg, dlc) < 0)
                {
                    error = "Write Message failed";
                }

                System.Threading.Thread.Sleep(25);
                ReadAllMessages(LINHandle, ref recvData);

            }
            else
            {
                byte[] msg = new byte[] { 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x27 };	// Test: off
          
                if (Kvaser.LinLib.Linlib.linWriteMessage(LINHandle, id, msg, dlc) < 0)
                {
                    error = "Write Message failed";
                }
                
                System.Threading.Thread.Sleep(25);
                ReadAllMessages(LINHandle, ref recvData);

            }
        }

        /// <summary>
        /// Builds PN in five exchanges, then reads the HW and SW version strings. Each exchange is
        /// a Send on 0x3C followed by a Receive on 0x3D, all reusing the same request buffer.
        /// </summary>
        public bool Version(ref string PN, ref string HwVersion, 
            ref string SwVersion, ref string error)
        {
            bool bSucceed = false;
            int msgId;
            byte[] request = new byte[8];
            byte[] msg;
            int dlc;

            msg = new byte[] {0x10, 0x04, 0x22, 0xF1, 0x87, 0x00, 0x00, 0x00}; 
            msgId = 0x3C;
            dlc = 8;
            Send(msgId, msg, dlc, ref error);

            msgId = 0x3D;
            dlc = 1;
            // This bSucceed is overwritten before it is read.
            bSucceed = Receive(msgId, ref request, ref error);
            // Bytes 6 and 7 of each reply become two characters, so after five steps (request byte
            // 5 running 0x00 to 0x04) PN holds ten characters; a step with no reply appends the
            // bytes left from the step before.
            char pno1 = (char)request[6];
            char pno2 = (char)request[7];
            PN = pno1.ToString() + pno2.ToString();

            msg = new byte[] {0x10, 0x04, 0x22, 0xF1, 0x87, 0x01, 0x00, 0x00};
            msgId = 0x3C;
            dlc = 8;
            Send(msgId, msg, dlc, ref error);

            msgId = 0x3D;
            dlc = 1;
            Receive(msgId, ref request, ref error);
            pno1 = (char)request[6];
            pno2 = (char)request[7];
            PN += pno1.ToString() + pno2.ToString();

            msg = new byte[] {0x10, 0x04, 0x22, 0xF1, 0x87, 0x02, 0x00, 0x00};            
            msgId = 0x3C;
            dlc = 8;
            Send(msgId, msg, dlc, ref error);

            msgId = 0x3D;
            dlc = 1;
            Receive(msgId, ref request, ref error);
            pno1 = (char)request[6];
            pno2 = (char)request[7];
            PN += pno1.ToString() + pno2.ToString();

            msg = new byte[] {0x10, 0x04, 0x22, 0xF1, 0x87, 0x03, 0x00, 0x00};            
            msgId = 0x3C;
            dlc = 8;
            Send(msgId, msg, dlc, ref error);

            msgId = 0x3D;
            dlc = 1;
            Receive(msgId, ref request, ref error);
            pno1 = (char)request[6];
            pno2 = (char)request[7];
            PN += pno1.ToString() + pno2.ToString();

            msg = new byte[] {0x10, 0x04, 0x22, 0xF1, 0x87, 0x04, 0x00, 0x00};            
            msgId = 0x3C;
            dlc = 8;
            Send(msgId, msg, dlc, ref error);

            msgId = 0x3D;
            dlc = 1;
            Receive(msgId, ref request, ref error);
            pno1 = (char)request[6];
            pno2 = (char)request[7];
            PN += pno1.ToString() + pno2.ToString();
            Logger.Instance.Debug("PN : " + PN);
            
            msg = new byte[] {0x10, 0x03, 0x22, 0xF1, 0x93, 0x00, 0x00, 0x00 };
            msgId = 0x3C;
            dlc = 8;
            Send(msgId, msg, dlc, ref error);

            msgId = 0x3D;
            dlc = 1;
            Receive(msgId, ref request, ref error);

            bSucceed = false;
            // The HW reply must start with 10 06 62 F1 93, and bytes 5 to 7 then give three
            // characters; otherwise HwVersion keeps the caller's value.
            if (request[0] == 0x10 && request[1] == 0x06 && request[2] == 0x62 && request[3] == 0xF1 && request[4] == 0x93)
            {
                bSucceed = true;
            }

            if (bSucceed)
            {
                char HwVer1 = (char)request[5];
                char HwVer2 = (char)request[6];
                char HwVer3 = (char)request[7];
                HwVersion = HwVer1.ToString() + HwVer2.ToString() + HwVer3.ToString();

                Logger.Instance.Debug("HW Version : " + HwVersion);
            }

            msg = new byte[] {0x10, 0x03, 0x22, 0xF1, 0xB2, 0x00, 0x00, 0x00};           
            msgId = 0x3C;
            dlc = 8;
            Send(msgId, msg, dlc, ref error);

            msgId = 0x3D;
            dlc = 1;
            Receive(msgId, ref request, ref error);

            bSucceed = false;
            // The return value comes from this SW check alone, so a failed HW step does not make
            // Version return false.
            if (request[0] == 0x10 && request[1] == 0x06 && request[2] == 0x62 && request[3] == 0xF1 && request[4] == 0xB2)
            {
                bSucceed = true;
            }

            if (bSucceed)
            {
                char SwVer1 = (char)request[5];
                char SwVer2 = (char)request[6];
                char SwVer3 = (char)request[7];

                SwVersion = SwVer1.ToString() + SwVer2.ToString() + SwVer3.ToString();
                Logger.Instance.Debug("SW Version : " + SwVersion);
            }

            return bSucceed;
        }

        /// <summary>
        /// Writes the same frame as FactoryMode but with byte 5 set to 0x00 instead of 0x01, then
        /// reads the reply on 0x3D the same way.
        /// </summary>
        public bool ReleaseFactoryMode(ref string error)
        {
            bool bSucceed = false;

            byte[] request = new byte[8];

            byte[] msg = new byte[] {0x10, 0x04, 0x2E, 0xB9, 0x01, 0x00, 0x00, 0x00};            
            int msgId = 0x3C;
            int dlc = 8;
            Send(msgId, msg, dlc, ref error);

            msg = new byte[] {0x10, 0x03, 0x22, 0xB9, 0x01, 0x00, 0x00, 0x00};            
            msgId = 0x3C;
            dlc = 8;
            Send(msgId, msg, dlc, ref error);

            msgId = 0x3D;
            dlc = 1;
            Kvaser.LinLib.Linlib.linRequestMessage(LINHandle, msgId);
            System.Threading.Thread.Sleep(100);
            ReadAllMessages(LINHandle, ref request);

            // Checks reply bytes 0, 2 and 3 and requires GetInitStatus to be false. Because &&
            // stops early, GetInitStatus runs its own 0x17 exchange only when byte 0 matches, and
            // it uses its own buffer, so request is untouched.
            if (request[0] == 0x10 && !GetInitStatus() && request[2] == 0x62 && request[3] == 0xB9)
            {
                bSucceed = true;
            }

            return bSucceed;
        }

        /// <summary>
        /// If both steps fail, error holds the second message; the library is unloaded whatever the
        /// outcome, so Open must run again before any further call.
        /// </summary>
        public bool Close(ref string error)
        {
            bool bResult = true;

            if (Kvaser.LinLib.Linlib.linBusOff(LINHandle) < 0)
            {
                error = "Off bus failed.";
                bResult = false;
            }

            if (Kvaser.LinLib.Linlib.linClose(LINHandle) < 0)
            {
                error = "Closing channel failed.";
                bResult = false;
            }

            Kvaser.LinLib.Linlib.linUnloadLibrary();

            return bResult;
        }

        /// <summary>
        /// Reads frames until linReadMessage returns a non-zero status. linERR_NOMSG is the normal
        /// end of an empty queue; any other status is only printed. Returns true if at least one
        /// frame was read.
        /// </summary>
        private bool ReadAllMessages(int handle, ref byte[] recved)
        {
            Kvaser.LinLib.Linlib.LinStatus stat = 0;
            int id = 0;
            byte[] msg = new byte[8];
            int dlc = 0;
            int flags = 0;
            bool bSucceed = false;

            Kvaser.LinLib.Linlib.LinMessageInfo info = new Kvaser.LinLib.Linlib.LinMessageInfo();
            string szMesg;
            while (stat == 0)
            {
                stat = Kvaser.LinLib.Linlib.linReadMessage(handle, out id, msg, out dlc, out flags, info);
                
                if (stat == 0)
                {
                    // For id 0x3D with bytes 10 04, the log text is "ID: 3d, message: 10 04 ".
                    szMesg = string.Format("ID: {0:x2}, message: ", id);
                    for (int j = 0; j < dlc; ++j)
                    {
                        szMesg += string.Format("{0:x2} ", msg[j]);
                    }

                    // Each frame overwrites the first dlc bytes of recved, so the last frame wins
                    // and bytes past its length keep older data; recved must hold at least 8
                    // bytes.
                    for (int i = 0; i < dlc; ++i)
                    {
                        recved[i] = msg[i];
                    }
                    Logger.Instance.Debug(" [<]" + szMesg);
                    bSucceed = true;
                }

            }

            if (stat != Kvaser.LinLib.Linlib.LinStatus.linERR_NOMSG)
            {
                Console.WriteLine("Error when reading message");
            }
            return bSucceed;
        }



    }
}
