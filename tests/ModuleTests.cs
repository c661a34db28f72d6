using System;
using System.IO;
using BkLogger;
using Kvaser.LinLib;
using Xunit;

namespace MelveDex.Tests
{
    public class LINTestModuleTests
    {
        [Fact]
        public void FactoryMode_FailsWhenNoSlaveAnswers()
        {
            var ltm = new LINTestModule();
            string error = "";

            // Replies is static and persists between tests, so it is emptied first; with no
            // entries, every request goes unanswered.
            Linlib.Replies.Clear();

            Assert.True(ltm.Open(0, ref error));
            Assert.False(ltm.FactoryMode(ref error));
            ltm.Close(ref error);
        }

        [Fact]
        public void Version_TakesNoVersionFromAMissingReply()
        {
            var ltm = new LINTestModule();
            string error = "";
            byte[] hwReply = { 0x10, 0x06, 0x62, 0xF1, 0x93, (byte)'1', (byte)'0', (byte)'0' };
            byte[] swReply = { 0x10, 0x06, 0x62, 0xF1, 0xB2, (byte)'2', (byte)'0', (byte)'1' };
            Assert.True(ltm.Open(0, ref error));

            string pn = null, hw = null, sw = null;
            // Entries are consumed one per request, in order: five for the part number, then
            // hardware, then software.
            QueuePartNumber();
            Linlib.Replies.Enqueue(null);
            Linlib.Replies.Enqueue(swReply);
            // A missing hardware reply leaves hw null, yet Version still succeeds.
            Assert.True(ltm.Version(ref pn, ref hw, ref sw, ref error));
            Assert.Equal("0102030405", pn);
            Assert.Null(hw);
            Assert.Equal("201", sw);

            pn = hw = sw = null;
            QueuePartNumber();
            Linlib.Replies.Enqueue(hwReply);
            Linlib.Replies.Enqueue(null);
            // A missing software reply makes Version fail, while hw is still filled from its own
            // reply.
            Assert.False(ltm.Version(ref pn, ref hw, ref sw, ref error));
            Assert.Equal("100", hw);
            Assert.Null(sw);
            ltm.Close(ref error);
        }

        /// <summary>
        /// Clears the queue, then loads the five entries that the part-number requests consume.
        /// </summary>
        private static void QueuePartNumber()
        {
            Linlib.Replies.Clear();
            for (byte part = 0; part < 5; part++)
            {
                Linlib.Replies.Enqueue(new byte[] { 0x21, 0x06, 0x62, 0xF1, 0x87, part, (byte)'0', (byte)('1' + part) });
            }
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void LogLevel_MasksLowerLevels()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Logger.Instance.SetLogLevel((int)LOG_LEVEL.ERROR);
                Logger.Instance.Debug("debug");
                Logger.Instance.Info("info");
                Logger.Instance.Warn("warn");
                // With only ERROR set, the three lower-level calls must write nothing at all.
                Assert.Equal("", output.ToString());

                Logger.Instance.Error("error");
                Assert.Contains("[Error] error", output.ToString());
            }
            finally
            {
                // Logger.Instance is used across tests, so all four levels and the real console
                // are restored even when an assertion fails.
                Logger.Instance.SetLogLevel((int)(LOG_LEVEL.DEBUG | LOG_LEVEL.INFO | LOG_LEVEL.WARN | LOG_LEVEL.ERROR));
                Console.SetOut(console);
            }
        }
    }
}
