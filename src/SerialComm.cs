/*
 * Wraps one SerialPort for text and binary exchanges. Connect must run first: it reopens the port
 * with 8 data bits, no parity and no handshake, and sets the read timeout that the read helpers
 * depend on. Text helpers write strings and read lines, while Send and Receive move raw byte
 * frames. Receive polls until a fixed count arrives or the timeout passes. SendToRelay frames a
 * string between STX and ETX bytes.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace MelveDex
{
    class SerialComm
    {
        // inner
        protected SerialPort serialPort = new SerialPort();
        private int Timeout = 1000;

        // API

        public bool Connect(string commPort, int baudrate, string newline = "\r\n", int timeout = 1000)
        {
            // COM close
            if (serialPort.IsOpen == true)
            {
                // PortName and other settings are changed on a closed port, so an open one is
                // closed first and given a 100 ms pause before reopening.
                serialPort.Close();
                System.Threading.Thread.Sleep(100);
            }

            Timeout = timeout;

            // 시리얼 포트 설정
            serialPort.PortName = commPort;
            serialPort.BaudRate = baudrate;
            serialPort.DataBits = 8;
            serialPort.Parity = Parity.None;
            serialPort.Handshake = Handshake.None;
            serialPort.ReadTimeout = timeout;
            serialPort.WriteTimeout = timeout;
            serialPort.NewLine = newline;

            // 포트 오픈!
            try
            {
                serialPort.Open();            
            }
            catch (Exception ex)
            {                
                BkLogger.Logger.Instance.Error("COMM OPEN ERROR : " + ex.Message);
                return false;
            }

            // Open either succeeds or throws, so this reports the state after a successful open.
            return serialPort.IsOpen;
        }

        public Boolean IsOpen()
        {
            return serialPort.IsOpen;
        }

        public void Close()
        {
            serialPort.Close();
        }

        /// <summary>
        /// Both discard helpers do nothing on a closed port instead of letting SerialPort throw.
        /// </summary>
        public void DiscardInBuffer()
        {
            if (serialPort.IsOpen)
                serialPort.DiscardInBuffer();
        }

        public void DiscardOutBuffer()
        {
            if (serialPort.IsOpen)
                serialPort.DiscardOutBuffer();
        }


        /// <summary>
        /// Returns false when the port is closed or the write throws; the string goes out as is,
        /// with no NewLine appended.
        /// </summary>
        public bool Send(string cmd) // send without read
        {
            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.Write(cmd);
                    BkLogger.Logger.Instance.Debug("[SEND] " + cmd);
                }
                catch (Exception ex)
                {
                    BkLogger.Logger.Instance.Debug("[SERIAL SEND ERROR] "+ex.Message);
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when closed, so callers can tell a closed port from an empty string meaning
        /// no data.
        /// </summary>
        public string ReadExisting()
        {
            if (!serialPort.IsOpen)
                return null;

            return serialPort.ReadExisting();
        }

        public string ReadLine()
        {
            if (!serialPort.IsOpen)
                return null;

            return serialPort.ReadLine();
        }


        /// <summary>
        /// Writes cmd, then waits for a non-empty line. Returns true with the line in recv; a
        /// timeout sets recv to "timeout!" and any other error sets it to the exception message,
        /// and both return false.
        /// </summary>
        public bool SerialQuery(string cmd, ref string recv)
        {
            int count = 0;
            serialPort.Write(cmd);

            BkLogger.Logger.Instance.Debug(cmd);

            while (true)
            {
                // The loop ends only after more than ReadTimeout empty lines; with 1000 it allows
                // 1001 empty reads.
                if (count > serialPort.ReadTimeout)
                    break;

                Thread.Sleep(10);
                try
                {
                    // ReadLine blocks up to ReadTimeout for the NewLine set in Connect and returns
                    // the text without it, so a bare terminator yields an empty string.
                    recv = serialPort.ReadLine();
                    if (recv != "")
                        return true;
                }
                catch (TimeoutException ex)
                {
                    recv = "timeout!";
                    return false;
                }
                catch (Exception ex)
                {
                    recv = ex.Message;
                    return false;
                }
                count++;
            }

            // Reached only after the empty-line limit, when recv holds an empty string.
            BkLogger.Logger.Instance.Debug(" >> "+recv);
            
            return false;// Query timeout!!
        }        

        /// <summary>
        /// Writes the first toSendLength bytes with no open check, so a closed port makes
        /// SerialPort throw to the caller.
        /// </summary>
        public void Send(byte[] buffer, int toSendLength)
        {
            this.serialPort.Write(buffer, 0, toSendLength);
        }

        /// <summary>
        /// Fills buffer from index 0. Returns numBytes on success, -1 when the read timeout
        /// elapses, or the count so far if another exception ends the loop.
        /// </summary>
        public int Receive(byte[] buffer, int numBytes)
        {
            int bytesRead = 0;
            int remainSize = numBytes;
            int latestBytesRead = 0;
            int offset = 0;
            var watch = System.Diagnostics.Stopwatch.StartNew();

            while (bytesRead < numBytes)
            {
                // A negative ReadTimeout such as infinite disables this deadline. With 1000 ms and
                // only 8 of 13 bytes arrived, the call returns -1 after about one second.
                if (serialPort.ReadTimeout >= 0 && watch.ElapsedMilliseconds > serialPort.ReadTimeout)
                {
                    BkLogger.Logger.Instance.Info("timeout!");
                    return -1;
                }

                try
                {
                    latestBytesRead = serialPort.BytesToRead;
                    if (latestBytesRead > 0)
                    {
                        // Clamping leaves bytes beyond numBytes in the driver buffer for a later
                        // read.
                        if (latestBytesRead > remainSize)
                            latestBytesRead = remainSize;

                        serialPort.Read(buffer, offset, latestBytesRead);
                        offset = offset + latestBytesRead;
                    }
                }
                catch (TimeoutException ex) { BkLogger.Logger.Instance.Info("timeout!"); return -1; }
                catch (Exception ex) { BkLogger.Logger.Instance.Info(ex.Message); break;  }

                // Asking for 13 and getting 8 then 5 leaves remainSize at 5 after the first pass
                // and ends the loop after the second.
                if (latestBytesRead > 0)
                {
                    bytesRead = bytesRead + latestBytesRead;
                    remainSize = remainSize - latestBytesRead;
                }
                // Sleep(0) yields the time slice between polls rather than waiting a fixed
                // interval.
                Thread.Sleep(0);
            }

            return bytesRead;
        }

        /// <summary>
        /// Sends STX, the text, then ETX as three separate writes with 1 ms pauses between them.
        /// </summary>
        public void SendToRelay(string toSend)
        {
            byte[] STX = { 0x02 };
            byte[] ETX = { 0x03 };

            serialPort.Write(STX, 0, STX.Length);
            Thread.Sleep(1);

            // The text is encoded with the platform default encoding, so non-ASCII characters
            // depend on the runtime's setting.
            byte[] data = Encoding.Default.GetBytes(toSend);
            serialPort.Write(data, 0, data.Length);
            Thread.Sleep(1);

            serialPort.Write(ETX, 0, ETX.Length);

            BkLogger.Logger.Instance.Debug(" >> " + toSend);
        }
    }
}
