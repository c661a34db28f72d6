/*
 * Serial tests for MotorTestModule and SerialComm, each run against a PtyPair: the code opens Port
 * while the test plays the device on the linked end, usually through Answer, which waits for a
 * request of known length and then writes a prepared reply. The assembly attribute turns off
 * parallel runs, so no two tests share ports, Linlib.Replies or the logger at once.
 */
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveDex.Tests
{
    public class MotorTestModuleTests
    {
        [Theory]
        [InlineData(new byte[] { 0x00, 0x02, 0x00, 0x01 }, 0x00010002)]
        [InlineData(new byte[] { 0xFF, 0xFE, 0xFF, 0xFF }, -2)]
        public async Task ReadPosition_SendsReadFrameAndDecodesLowThenHighWord(byte[] words, int expected)
        {
            using (var pty = new PtyPair())
            {
                var motorTester = new MotorTestModule();
                Assert.True(motorTester.Start(pty.Port));
                // The 13-byte reply is three header bytes and eight data bytes, of which each case
                // fills the first four, followed by two zero bytes. The first word is the low
                // half: 00 02 then 00 01 gives 0x0001 << 16 | 0x0002 = 0x00010002, and FF FE then
                // FF FF gives 0xFFFFFFFE, which is -2 as an int.
                byte[] reply = new byte[13];
                reply[0] = 0x01;
                reply[1] = 0x04;
                reply[2] = 0x08;
                words.CopyTo(reply, 3);
                // Answer starts before ReadPosition, which waits for the reply; the task returns
                // the eight request bytes checked below.
                var request = pty.Answer(8, reply);

                int position = motorTester.ReadPosition();

                Assert.Equal(new byte[] { 0x01, 0x04, 0x03, 0xEB, 0x00, 0x04, 0x81, 0xB9 }, await request);
                Assert.Equal(expected, position);
                motorTester.Close();
            }
        }

        [Fact]
        public async Task ReadPosition_GivesZeroForShortReplyAndDropsItsLateBytes()
        {
            using (var pty = new PtyPair())
            {
                var motorTester = new MotorTestModule();
                Assert.True(motorTester.Start(pty.Port));
                byte[] reply = { 0x01, 0x04, 0x08, 0x00, 0x02, 0x00, 0x01, 0, 0, 0, 0, 0, 0 };
                // Only the first 5 of the 13 bytes are sent, so ReadPosition gives 0.
                var request = pty.Answer(8, reply[..5]);

                Assert.Equal(0, motorTester.ReadPosition());
                await request;
                // The other 8 bytes arrive late, and the next read must still decode its full
                // reply, so these stray bytes must be dropped rather than taken as its start.
                pty.Device.Write(reply, 5, 8);
                Thread.Sleep(200);
                request = pty.Answer(8, reply);

                Assert.Equal(0x00010002, motorTester.ReadPosition());
                await request;
                motorTester.Close();
            }
        }

        [Fact]
        public async Task ResetCounter_SendsResetFrameAndDrainsReply()
        {
            using (var pty = new PtyPair())
            {
                var motorTester = new MotorTestModule();
                Assert.True(motorTester.Start(pty.Port));
                byte[] frame = { 0x01, 0x05, 0x00, 0x00, 0xFF, 0x00, 0x8C, 0x3A };
                // The device echoes the request as its reply; an empty ReadExisting afterwards
                // shows ResetCounter consumed it.
                var request = pty.Answer(8, frame);

                motorTester.ResetCounter();

                Assert.Equal(frame, await request);
                Assert.Equal("", motorTester.ReadExisting());
                motorTester.Close();
            }
        }
    }

    public class SerialCommTests
    {
        [Fact]
        public void ClosedOrMissingPort_ReportsFailure()
        {
            // No port is open behind any of these calls; each reports failure or 0 without
            // throwing.
            Assert.False(new SerialComm().Connect("/nonexistent/tty", 9600));
            Assert.False(new SerialComm().Send("OUTP ON\n"));
            Assert.Equal(0, new MotorTestModule().ReadPosition());
        }

        [Fact]
        public async Task SerialQuery_SkipsEmptyLinesAndTimesOutWithoutAnswer()
        {
            using (var pty = new PtyPair())
            {
                var comm = new SerialComm();
                Assert.True(comm.Connect(pty.Port, 9600));
                // Both empty lines are skipped. There is only this one Answer, so the second query
                // gets no reply and times out.
                var request = pty.Answer(6, Encoding.ASCII.GetBytes("\r\n\r\n12.000\r\n"));
                string recv = "";

                Assert.True(comm.SerialQuery("VOLT?\n", ref recv));
                Assert.Equal("12.000", recv);
                Assert.Equal("VOLT?\n", Encoding.ASCII.GetString(await request));

                Assert.False(comm.SerialQuery("VOLT?\n", ref recv));
                Assert.Equal("timeout!", recv);
                comm.Close();
            }
        }

        [Fact]
        public void Receive_GivesMinusOneWhenReplyIsShort()
        {
            using (var pty = new PtyPair())
            {
                var comm = new SerialComm();
                Assert.True(comm.Connect(pty.Port, 9600, "\r\n", 300));
                pty.Device.Write(new byte[] { 1, 2, 3 }, 0, 3);

                // Three bytes arrive where eight are asked for, so Receive gives -1.
                Assert.Equal(-1, comm.Receive(new byte[8], 8));
                comm.Close();
            }
        }

        [Fact]
        public void SendToRelay_FramesTextWithStxAndEtx()
        {
            using (var pty = new PtyPair())
            {
                var comm = new SerialComm();
                Assert.True(comm.Connect(pty.Port, 9600));

                comm.SendToRelay("R1ON");

                Assert.Equal(new byte[] { 0x02, (byte)'R', (byte)'1', (byte)'O', (byte)'N', 0x03 }, pty.Read(6));
                comm.Close();
            }
        }
    }
}
