using System;
using System.IO;
using BkLogger;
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

            Assert.True(ltm.Open(0, ref error));
            Assert.False(ltm.FactoryMode(ref error));
            ltm.Close(ref error);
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
                Assert.Equal("", output.ToString());

                Logger.Instance.Error("error");
                Assert.Contains("[Error] error", output.ToString());
            }
            finally
            {
                Logger.Instance.SetLogLevel((int)(LOG_LEVEL.DEBUG | LOG_LEVEL.INFO | LOG_LEVEL.WARN | LOG_LEVEL.ERROR));
                Console.SetOut(console);
            }
        }
    }
}
