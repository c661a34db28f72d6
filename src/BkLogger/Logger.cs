/*
 * Writes timestamped log lines through one shared instance. Debug, Info, Warn and Error each test
 * their bit in a level mask and, if it is set, pass a tagged line to Log. Log appends that line to
 * an hourly file under DebugLog in the working directory and echoes it to the console. The
 * directory is created when the instance is built, so its path comes from the working directory at
 * that moment.
 */
using System;
using System.IO;

namespace BkLogger
{
    public sealed class Logger
    {
        /// <summary>
        /// Built by the type initializer on first use of the class, so the constructor runs once
        /// and the directory exists before any write.
        /// </summary>
        private static readonly Logger _instance = new Logger();

        public static Logger Instance
        {
            get
            {
                return _instance;
            }
        }
        const int _DEBUG = 0x0001;
        const int _INFO = 0x0002;
        const int _WARN = 0x0004;
        const int _ERROR = 0x0008;

        private int LogLevel = _DEBUG | _INFO | _WARN | _ERROR;
        /// <summary>
        /// The level is a bit mask of enabled levels, and all four bits are set by default. For
        /// example, SetLogLevel(0x000C) keeps only Warn (0x0004) and Error (0x0008).
        /// </summary>
        public void SetLogLevel(int level) { LogLevel = level; }
        
        string logDir;
        string LogFile;
        private Logger()
        {
            logDir = System.Environment.CurrentDirectory + "\\DebugLog";
            CreateDirectory(logDir);
        }

        void CreateDirectory(string dir)
        {
            DirectoryInfo di = new DirectoryInfo(dir);
            if (!di.Exists)
            {
                di.Create();

                di = new DirectoryInfo(dir);
            }
        }
        /// <summary>
        /// Sets LogFile for the current hour and, if the directory is absent, creates it as Hidden;
        /// it returns true in every case.
        /// </summary>
        bool Create() {
            string filePath = System.Environment.CurrentDirectory + "\\debugLog";
            LogFile = filePath + "\\" + DateTime.Now.ToString("yyyyMMdd-HH") + ".log";
            FileInfo fi = new FileInfo(LogFile);
            {
                DirectoryInfo di = new DirectoryInfo(filePath);

                if (di.Exists == false)
                {
                    di.Create();
                    if ((di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        di.Attributes = di.Attributes | FileAttributes.Hidden;
                    }
                    di = new DirectoryInfo(filePath);
                }

            }

            return true;
        }
        public void Debug(string log)
        {
            if ((LogLevel & _DEBUG) == _DEBUG)
            {
                Log("[Debug] "+log);
            }
        }

        public void Info(string log)
        {
            if ((LogLevel & _INFO) == _INFO)
            {
                Log("[Info] " + log);
            }

        }
        public void Warn(string log)
        {
            if ((LogLevel & _WARN) == _WARN)
            {
                Log("[Warn] "+log);
            }
        }
        public void Error(string log)
        {
            if ((LogLevel & _ERROR) == _ERROR)
            {
                Log("[Error] " +log);
            }
        }



        private void Log(string log)
        {
            string LogPath;
            // A new file is chosen each hour: a line written at 14:xx goes to a name ending in
            // -14.log, opened in append mode.
            LogPath = logDir + "\\" + DateTime.Now.ToString("yyyyMMdd-HH") + ".log";
            // Any failure to open or write the file is caught and dropped, so callers never see an
            // exception, and the console echo is skipped too because it comes after the write.
            try
            {     
                using (StreamWriter w = new StreamWriter(LogPath, true))
                {
                    string msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + log;
                    w.WriteLine(msg);
                    System.Console.WriteLine(msg);
                }

            }
            catch (Exception ex) { }
        }
    }
}
