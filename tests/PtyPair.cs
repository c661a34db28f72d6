using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace MelveDex.Tests
{
    /// <summary>
    /// Two linked pseudo terminals made by socat: the code under test opens Port, and the test
    /// plays the device on Device.
    /// </summary>
    sealed class PtyPair : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("pty").FullName;
        private readonly Process socat;

        public string Port { get { return Path.Combine(dir, "port"); } }
        public SerialPort Device { get; }

        public PtyPair()
        {
            string device = Path.Combine(dir, "device");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={device}");
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(device)); i++)
            {
                Thread.Sleep(50);
            }
            Device = new SerialPort(device, 9600) { ReadTimeout = 2000 };
            Device.Open();
        }

        public byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            for (int offset = 0; offset < count;)
            {
                offset += Device.Read(buffer, offset, count - offset);
            }
            return buffer;
        }

        /// <summary>
        /// Waits for a request of the given length, then sends the reply; the task gives the request.
        /// </summary>
        public Task<byte[]> Answer(int requestLength, byte[] reply)
        {
            return Task.Run(() =>
            {
                byte[] request = Read(requestLength);
                Device.Write(reply, 0, reply.Length);
                return request;
            });
        }

        public void Dispose()
        {
            Device.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
