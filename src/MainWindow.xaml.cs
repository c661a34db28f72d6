/*
 * Runs a test station window that powers a unit from a serial power supply, switches fixture lines
 * through a serial GPIO board, measures motor travel with a position counter, and talks to the
 * unit over CAN through Kvaser CANlib or through LINTestModule. A test starts either from the
 * Start button or from a START device that a background loop polls on a PLC, and both paths end in
 * StartProc. StartProc reads a CSV sequence, runs MainTest or SecondaryTest by model type, appends
 * rows to a per-unit CSV log, optionally checks and records the unit in a SQL Server database, and
 * reports OK or NG to the PLC. TestFlow, PcbBarcode, modelInfo, measData and pop_sw_version are
 * shared fields that one step fills and later steps read, so the order of steps inside StartProc
 * matters. Work runs on PLC, timer and thread-pool threads, so the helpers that touch controls
 * marshal through Dispatcher.Invoke, and CAN writes are serialized by lockobject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Data.SqlClient;
using System.Globalization;
using System.ComponentModel;
using ActUtlTypeLib;
using System.Data;
using System.Linq;
using System.Xml;
using Kvaser.CanLib;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Windows.Input;
using Kvaser.LinLib;
using System.Windows.Controls;

namespace MelveDex
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handle used for every canWrite and for setting bus parameters; -1 means no channel is
        /// open. CANOpen sets it and CANClose puts it back to -1.
        /// </summary>
        private int CANHandle = -1;
        private int CANChannel = -1;
        /// <summary>
        /// Second handle on the same channel, used only by Receive for reading. Receive's loop does
        /// not run at all while this is below zero, so a closed channel makes every receive fail at
        /// once.
        /// </summary>
        private int CANReadHandle = -1;
        /// <summary>
        /// True only after canBusOn succeeds on CANHandle. Receive loops only while it is true, so
        /// after CANClose any receive still waiting stops at its next check.
        /// </summary>
        private bool onBus = false;
        /// <summary>
        /// Set to 200 ms in Window_ContentRendered; while running it calls EnableDUT from a
        /// thread-pool thread. MainTest starts it only when UseHwEnable is off and stops it before
        /// closing the bus.
        /// </summary>
        private System.Timers.Timer CANEnableTimer = new System.Timers.Timer();
        /// <summary>
        /// Held around each canWrite in CANSend, so frames from the enable timer and frames from
        /// the test sequence never reach canWrite at the same time.
        /// </summary>
        public object lockobject = new object();

        /// <summary>
        /// PLC link from ActUtlTypeLib; PLCOpen treats any nonzero Open result as failure, while
        /// the GetDevice and SetDevice results elsewhere are read into iRC.
        /// </summary>
        private ActUtlType actUtlType = new ActUtlType();
        /// <summary>
        /// Device names loaded by ReadPLCInterface; every GetDevice and SetDevice call in this
        /// class takes its address from here or from registers counted up from one of these
        /// entries.
        /// </summary>
        private PLCInterface plcInterface = new PLCInterface();
        /// <summary>
        /// These paths are built from Environment.CurrentDirectory when the window is constructed,
        /// so they follow the working directory the process started in rather than the executable's
        /// folder.
        /// </summary>
        public readonly string ConfigFile = System.Environment.CurrentDirectory + "\\Config\\Config.xml";
        public readonly string dbInfoFile = System.Environment.CurrentDirectory + "\\Config\\db.xml";
        public readonly string flowFile_MGlass = System.Environment.CurrentDirectory + "\\Config\\glass_sequence.csv";
        public readonly string flowFile_BVision = System.Environment.CurrentDirectory + "\\Config\\vision_sequence.csv";
        public readonly string flowFile_Secondary = System.Environment.CurrentDirectory + "\\Config\\secondary_sequence.csv";
        public readonly string ModelConfFile = System.Environment.CurrentDirectory + "\\Config\\RCM_Models.xml";
        /// <summary>
        /// Filled by ReadModelLists; its row order matches the order of the cmbModel items, which
        /// cmbModel_SelectionChanged relies on to map a combo index to a row.
        /// </summary>
        private DataTable modelListTable = new DataTable();
        /// <summary>
        /// Replaced as a whole by ReadConfig at startup and after the config dialog;
        /// cmbUseHandler_Click writes UsePLC into it directly.
        /// </summary>
        public Config config = new Config();
        /// <summary>
        /// Serial link to the power supply; commands are text lines such as OUTP ON, VOLT 12 and
        /// MEAS:CURR?, and replies are read with ReadExisting after a fixed wait.
        /// </summary>
        private SerialComm powersupplyComm = new SerialComm();
        /// <summary>
        /// Serial link to the GPIO board; SetGPIO, ReadGPIO and SetAP send text commands ending in
        /// a carriage return and read any reply with ReadExisting.
        /// </summary>
        private SerialComm gpioHandler = new SerialComm();
        /// <summary>
        /// Type and Class come from the model combo box or from OnPLCStart; StartProc, MainTest and
        /// CheckPreprocess branch on them.
        /// </summary>
        private ModelInfo modelInfo = new ModelInfo();
        /// <summary>
        /// Holds the part number and versions read from the unit and the fields InsertDb sends;
        /// MainTest clears it before its version step.
        /// </summary>
        private MesData measData = new MesData();
        /// <summary>
        /// Filled by ReadDBInfo and read for each connection string built in CheckPreprocess and
        /// SaveToDB.
        /// </summary>
        private DBConf dbConf;
        /// <summary>
        /// Position counter; the motor tests read it before and after moving the motor and report
        /// differences between readings.
        /// </summary>
        private MotorTestModule motorTester = new MotorTestModule();
        /// <summary>
        /// Blinks the result label every 500 ms while StartProc runs; started and stopped inside
        /// StartProc.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Reset and started at the beginning of each StartProc; every step writes its time since
        /// then into Elapsed as mm:ss.fff.
        /// </summary>
        private Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Software version returned by the database in CheckPreprocess; the version steps compare
        /// the unit's version to it only when UseDB is set.
        /// </summary>
        private string pop_sw_version;
        /// <summary>
        /// Counts Timer_Elapsed calls; its parity picks the label colour, and it is only reset at
        /// startup.
        /// </summary>
        private int timerCount;
        /// <summary>
        /// Set only by FetchBarcode; used in log file names, log rows and the database insert.
        /// Without the PLC it keeps the last value read, and is null at first, which string
        /// concatenation treats as empty.
        /// </summary>
        private string PcbBarcode;
        /// <summary>
        /// Rows of the current sequence CSV, indexed by position: StartProc uses rows 0 and 1,
        /// SecondaryTest rows 2 to 7 and MainTest rows 2 to 8, so the file must list its rows in
        /// that order.
        /// </summary>
        private List<TestItem> TestFlow;
        /// <summary>
        /// With prevClass, holds the last tested Type and Class; StartProc resets GPIO and reloads
        /// the sequence file only when the new Type or Class differs from these.
        /// </summary>
        private string prevType = "";
        private string prevClass = "";
        private System.Timers.Timer LINEnableTimer = new System.Timers.Timer();
        /// <summary>
        /// Created and opened fresh in each SecondaryTest run and set back to null when that run
        /// ends.
        /// </summary>
        private LINTestModule ltm;
        /// <summary>
        /// Polling task started by PLCOpen; it ends on its own once PLCClose clears bPLCReading.
        /// </summary>
        private Task plcTask;
        public MainWindow()
        {
            InitializeComponent();
        }

        public bool CANOpen(int channel, ref string details)
        {
            // CANlib is initialised on every open and unloaded by CANClose, so each MainTest run
            // does a full open and close cycle.
            Canlib.canInitializeLibrary();
            CANChannel = channel;
            // canOPEN_ACCEPT_VIRTUAL lets a virtual channel be opened as well as a physical one; a
            // negative return is an error status and ends the open.
            int chHandle = Canlib.canOpenChannel(CANChannel, Canlib.canOPEN_ACCEPT_VIRTUAL);
            if (chHandle >= 0)
            {
                CANHandle = chHandle;
            }
            else
            {
                details = "Failed to open CAN channel.";
                return false;
            }

            int bitrate = -2; //default 500kHz
            // Bus parameters are set only on CANHandle and before bus on; the read handle opened
            // below shares the same channel.
            Canlib.canSetBusParams(CANHandle, bitrate, 0, 0, 0, 0);
            Canlib.canStatus status = Canlib.canBusOn(CANHandle);
            if (status == Canlib.canStatus.canOK)
            {
                onBus = true;
                // The read handle is opened and put on bus only after the write handle is on bus;
                // the results of these two calls are not checked.
                CANReadHandle = Canlib.canOpenChannel(CANChannel, Canlib.canOPEN_ACCEPT_VIRTUAL);
                Canlib.canBusOn(CANReadHandle);
            }
            else
            {
                // On bus-on failure CANClose releases the write handle, clears onBus and unloads
                // the library before false is returned with a reason in details.
                CANClose();
                details = "Failed to bus on.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on a timer thread every 200 ms; EnableDUT goes through CANSend, so it waits on
        /// lockobject if a test frame is being written.
        /// </summary>
        private void CANTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            EnableDUT();
        }

        private void LINTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ltm.Enable();
        }

        /// <summary>
        /// Sends one fixed 8-byte frame on ID 0xff. CANSend recognises this exact payload by
        /// content and logs it only at debug level, so the timer does not flood the notify box.
        /// </summary>
        public void EnableDUT()
        {
            int canId = 0xff;
            int dlc = 8;
            byte[] data = new byte[8]{ 0, 0, 0x40, 0, 0, 0, 0, 0 };
            CANSend(canId, data, dlc);
        }

        public bool CANFactoryMode(ref string details)
        {
            details = "";
            bool ret = false;
            int CANid = 0xff;
            int dlc = 8;
            int[] resData = new int[8];
            string msg = "";

            // Two enable frames go out before the exchange, followed by a 200 ms pause before the
            // first request.
            for (int i = 0; i < 2; i++)
            {
                EnableDUT();
            }
            System.Threading.Thread.Sleep(200);

            //Tester present
            CANid = 0x592;
            // Each request below is followed by a read for ID 1434 through ReceiveCANMessage,
            // which overwrites resData with the matching frame and leaves it untouched on failure.
            byte[] Testerpresent = { 0x10, 0x0B, 0x2E, 0xB9, 0, 0, 0, 0 };
            CANSend(CANid, Testerpresent, dlc);
            System.Threading.Thread.Sleep(300);

            //receive
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData))
            {
                // Only the first failed read shows this fixed text; the later failures show the
                // msg that Receive left, such as its timeout or error text.
                DisplayText("CAN open error!", true);
                return false;
            }

            //Request
            byte[] Request = { 0x21, 0x00, 0x01, 0, 0, 0, 0, 0 };
            CANSend(CANid, Request, 8);
            System.Threading.Thread.Sleep(100);

            //receive
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData))
            {
                DisplayText(msg, true);
                return false;
            }
            // Byte checks on the second and third replies set ret but do not stop the exchange
            // when they fail; the sequence continues either way.
            if (resData[0] == 0x03 && resData[1] == 0x6E && resData[2] == 0xB9 && resData[3] == 0x00)
            {
                ret = true;
            }

            //response 2
            System.Threading.Thread.Sleep(100);
            byte[] Response_2 = { 0x03, 0x22, 0xB9, 0x00, 0, 0, 0, 0 };
            CANSend(CANid, Response_2, 8);
            System.Threading.Thread.Sleep(100);

            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData))
            {
                DisplayText(msg, true);
                return false;
            }
            if (resData[0] == 0x10 && resData[1] == 0x0B && resData[2] == 0x62 && resData[3] == 0xB9)
            {
                ret = true;
            }

            System.Threading.Thread.Sleep(100);
            byte[] Response_3 = { 0x30, 0x00, 0x00, 0x00, 0, 0, 0, 0 };
            CANSend(CANid, Response_3, 8);

            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData))
            {
                DisplayText(msg, true);
                return false;
            }
            // Only bytes 0 and 2 are compared here, and ret is assigned on both branches, so this
            // check on the fourth reply alone decides the method's result.
            if (resData[0] == 0x21 && resData[2] == 0x01)
            {
                ret = true;
                DisplayText("공장 모드 진입 성공 ", true);
            }
            else
            {
                ret = false;
            }
            if (ret)
            {
                // Sent only after success; the two reads that follow are not checked, so they
                // cannot change the return value.
                byte[] Response_4 = { 0x04, 0x14, 0xff, 0xff, 0xff, 0x00, 0, 0 };
                CANSend(CANid, Response_4, 8);
                ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData);
                System.Threading.Thread.Sleep(10);
                ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData);
            }
            return ret;
        }

        public bool CANDTC(ref string details)
        {
            bool ret = false;
            int CANid = 0x592;
            string msg = "";
            // Prefilled with 1 so that when the first read fails, resData[0] is 1, which matches
            // neither 0x03 nor 0x10, and the method returns false with details left as it was.
            int[] resData = new int[8] { 1, 1, 1, 1, 1, 1, 1, 1 };
            int[] resData1 = new int[8];
            int[] resData2 = new int[8];
            byte[] DTC = { 0x03, 0x19, 0x02, 0x09, 0xff, 0, 0, 0 };
            CANSend(CANid, DTC, 8);
            System.Threading.Thread.Sleep(300);

            // Only a reply starting 0x03 0x59 returns true; every other path returns false, so any
            // reported code fails the step.
            if (ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData))
            {
                if (resData[0] == 0x03 && resData[1] == 0x59)
                {
                    ret = true;// no-dtc
                    return ret;
                }
            }

            // When byte 0 is 0x10, byte 1 is taken as nDTCCount, bytes 5 and 6 give the first
            // code, and a 0x30 frame asks for the next frame.
            if (resData[0] == 0x10)
            {
                int nDTCCount = resData[1];

                ret = false;
                string dtccode = GetDtcCode(resData[5], resData[6]);
                details = dtccode;
                string dtccode1 = "";
                string dtccode2 = "";
                byte[] response = { 0x30, 0x00, 0x00, 0x00, 0, 0, 0, 0 };

                CANSend(CANid, response, 8);
                // This read is not checked; on failure resData1 keeps its zeros, and GetDtcCode(0,
                // 0) yields "P0000" for the second code.
                ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData1);
                dtccode1 = GetDtcCode(resData1[2], resData1[3]);
                details += ", " + dtccode1;

                // A third frame is requested only when nDTCCount is above 13.
                if (nDTCCount > 13) {
                    CANSend(CANid, response, 8);
                    ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData2);
                    dtccode2 = GetDtcCode(resData1[6], resData1[7]);
                    details += ", " + dtccode2;
                }
            }

            return ret;
        }

        private string GetDtcCode(int data1, int data2)
        {
            // The top two bits pick the letter, so e_code is always 0 to 3. Example: data1 0x45,
            // data2 0x12 gives e_code 1 ("C"), d1 0, d2 5, d3 1, d4 2, so "C0512". Each nibble
            // prints in decimal, so a nibble of 0xA prints as "10" and the code gets longer than
            // five characters.
            int e_code = (data1 & 0xC0) >> 6;

            int d1 = (data1 & 0x30) >> 4;
            int d2 = (data1 & 0x0F);
            int d3 = (data2 & 0xF0) >> 4;
            int d4 = (data2 & 0x0F);

            string code = "";
            switch (e_code)
            {
                case 0x00:
                    code = "P";
                    break;
                case 0x01:
                    code = "C";
                    break;
                case 0x02:
                    code = "B";
                    break;
                case 0x03:
                    code = "U";
                    break;
                default:
                    return "";
            }
            string str_num = String.Format("{0}{1}{2}{3}", d1, d2, d3, d4);
            code += str_num;

            return code;
        }

        public bool CANVersion(ref string strPartNumber, ref string HwVersion, ref string SwVersion, ref string details)
        {
            bool bResult = false;
            int arbId = 0x592;
            string msg = "";
            int[] bData = new int[8];

            // Ten characters: three from the first reply (bytes 5 to 7) and seven from the second
            // (bytes 1 to 7).
            int[] partNumberData = new int[10];
            strPartNumber = "";

            //Part Number
            byte[] PartNumber1 = { 0x03, 0x22, 0xF1, 0x87, 0x00, 0x00, 0x00, 0x00 };
            CANSend(arbId, PartNumber1, 8);
            System.Threading.Thread.Sleep(100);

            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref bData))
            {
                return false;
            }
            // Receive fills all eight entries of bData, so bytes 5 to 7 are copied to positions 0
            // to 2 of partNumberData.
            Array.Copy(bData, 5, partNumberData, 0, 3);
            System.Threading.Thread.Sleep(50);
            //requesthandshake
            byte[] RequestHandshake = { 0x30, 0x00, 0x00, 0x00, 0x00, 0, 0, 0 };
            // A 0x30 frame is sent after the first reply to get the remaining seven characters.
            CANSend(arbId, RequestHandshake, 8);
            System.Threading.Thread.Sleep(100);

            //receive
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref bData))
            {
                return false;
            }
            Array.Copy(bData, 1, partNumberData, 3, 7);
            System.Threading.Thread.Sleep(50);
            // Each int becomes a char as is, zeros included, so strPartNumber is always ten
            // characters long, with NUL characters wherever the unit sent zeros.
            foreach (int ii in partNumberData)
            {
                char chartemp = (char)ii;
                strPartNumber = strPartNumber + chartemp;
            }


            //HW Version
            byte[] HWVersion = { 0x03, 0x22, 0xF1, 0x93, 0x00, 0x00, 0x00, 0x00 };
            CANSend(arbId, HWVersion, 8);
            System.Threading.Thread.Sleep(100);

            //receive
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref bData))
            {
                return false;
            }
            System.Threading.Thread.Sleep(50);
            // Three characters from bytes 4 to 6 of the reply; the software version below is taken
            // the same way.
            HwVersion = ((char)(bData[4])).ToString() + ((char)(bData[5])).ToString() + ((char)(bData[6])).ToString();


            //SW Version
            byte[] SWVersion = { 0x03, 0x22, 0xF1, 0xB1, 0x00, 0x00, 0x00, 0x00 };
            CANSend(arbId, SWVersion, 8);
            System.Threading.Thread.Sleep(100);

            //receive
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref bData))
            {
                return false;
            }
            System.Threading.Thread.Sleep(50);

            SwVersion = ((char)(bData[4])).ToString() + ((char)(bData[5])).ToString() + ((char)(bData[6])).ToString();

            // These strings have fixed lengths of 10, 3 and 3 here, so this check passes whenever
            // all four reads succeeded.
            if (strPartNumber != "" && HwVersion != "" && SwVersion != "")
                bResult = true;
            return bResult;
        }

        public bool CANSerialNumber(ref string serialNumber, ref string details)
        {
            int source = 0x592;
            bool bResult = false;
            string msg = "";
            int[] resData = new int[8];
            // Seventeen characters: bytes 5 to 7 of the first reply, then bytes 1 to 7 of each of
            // the two following replies into positions 3 to 9 and 10 to 16. Unlike CANVersion, no
            // pause comes before the reads.
            int[] serialNumberData = new int[17];

            //serial number
            byte[] Serial_Number_1 = { 0x03, 0x22, 0xF1, 0x8C, 0, 0, 0, 0 };
            CANSend(source, Serial_Number_1, 8);
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData))
            {
                return false;
            }
            Array.Copy(resData, 5, serialNumberData, 0, 3);
            System.Threading.Thread.Sleep(50);
            byte[] Request_Handshake1 = { 0x30, 0x00, 0x00, 0x00, 0x00, 0, 0, 0 };
            CANSend(source, Request_Handshake1, 8);
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData))
            {
                return false;
            }
            Array.Copy(resData, 1, serialNumberData, 3, 7);
            System.Threading.Thread.Sleep(50);
            byte[] Request_Handshake2 = { 0x30, 0x00, 0x00, 0x00, 0x00, 0, 0, 0 };
            CANSend(source, Request_Handshake2, 8);
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref resData))
            {
                return false;
            }
            Array.Copy(resData, 1, serialNumberData, 10, 7);
            serialNumber = "";
            for (int i = 0; i < serialNumberData.Count(); i++)
            {
                char charTemp = (char)serialNumberData[i];
                serialNumber = serialNumber + charTemp;
            }
            // serialNumber always has 17 characters at this point, so this branch does not return
            // false.
            if (serialNumber == "")
            {
                bResult = false;
            }
            else
            {
                bResult = true;
            }

            return bResult;
        }

        public bool CANReleaseFactoryMode(string strPartNumber, ref string details)
        {
            int ID = 0x592;
            bool bResult = false;
            string msg = "";
            int[] bData = new int[8];

            // Repeats the four exchanges of CANFactoryMode, differing only in byte 2 of the second
            // request; the replies must arrive but their bytes are not checked.
            byte[] Testerpresent = { 0x10, 0x0B, 0x2E, 0xB9, 0x00, 0, 0, 0 };
            CANSend(ID, Testerpresent, 8);
            System.Threading.Thread.Sleep(100);

            //receive
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref bData))
            {
                return false;
            }
            System.Threading.Thread.Sleep(50);

            byte[] Request = { 0x21, 0x00, 0x00, 0, 0, 0, 0, 0 };
            CANSend(ID, Request, 8);
            System.Threading.Thread.Sleep(100);

            //receive
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref bData))
            {
                return false;
            }
            System.Threading.Thread.Sleep(50);

            byte[] Response_2 = { 0x03, 0x22, 0xB9, 0x00, 0, 0, 0, 0 };
            CANSend(ID, Response_2, 8);
            System.Threading.Thread.Sleep(100);
            //receive
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref bData))
            {
                return false;
            }
            System.Threading.Thread.Sleep(50);

            byte[] Response_3 = { 0x30, 0x00, 0x00, 0x00, 0, 0, 0, 0 };
            CANSend(ID, Response_3, 8);
            System.Threading.Thread.Sleep(100);
            //receive
            if (!ReceiveCANMessage(CANReadHandle, 1434, ref msg, ref bData))
            {
                return false;
            }
            System.Threading.Thread.Sleep(50);

            // An empty part number skips the final read and returns false.
            if (strPartNumber != "")
            {
                //1000 & 6000 is same routine(main glass maual window true)
                string strVersion = strPartNumber.Substring(6).Trim('\0');

                // Takes the characters from index 6 on and trims NULs: a part number "xxxxxx1000"
                // gives "1000". A part number shorter than six characters makes Substring throw.
                if (strVersion.Equals("1000") || strVersion.Equals("6000"))
                {
                    ReceiveCANMessage(CANReadHandle, 0x3c7, ref msg, ref bData);
                }
                else if (strVersion.Equals("1500"))
                {
                    ReceiveCANMessage(CANReadHandle, 0x3c8, ref msg, ref bData);
                }

                // Byte 7 of the last frame read decides: 0x02 gives true, 0x00 or anything else
                // false. When the version matched neither branch, or the read failed, bData still
                // holds the reply to the 0x30 frame.
                switch (bData[7])
                {
                    case 0x00:
                        bResult = false;
                        break;
                    case 0x02:
                        bResult = true;
                        break;
                }

            }
            return bResult;
        }

        public void CANResetBus()
        {
            Canlib.canResetBus(CANHandle);
        }

        private void CANSend(int id, byte[] data, int dlc)
        {
            lock (lockobject)
            {
                // The status goes only to CheckStatus; a failed write is reported in the log or
                // notify box and is not returned to the caller.
                Canlib.canStatus status = Canlib.canWrite(CANHandle, id, data, dlc, 0);
                //check status
                String msg = String.Format("{0},    {1:x2} {2:x2} {3:x2} {4:x2} {5:x2} {6:x2} {7:x2} {8:x2}", id, data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7]);
                // Frames equal to the EnableDUT payload are logged at debug level only; the
                // comparison is by content and length, so any 8-byte frame with these bytes is
                // treated the same.
                byte[] enableData = new byte[8] { 0, 0, 0x40, 0, 0, 0, 0, 0 };
                if (data.SequenceEqual(enableData))
                {
                    CheckStatus("[TX] " + msg, status, false);
                }
                else
                    CheckStatus("[TX] " + msg, status, true);
            }
        }

        /// <summary>
        /// Tries Receive up to three times and stops at the first success; timeouts, error frames
        /// and other read errors all lead to another try. The caller's array is written only on
        /// success.
        /// </summary>
        private bool ReceiveCANMessage(int handle, int RxId, ref string msg, ref int[] d)
        {
            bool bResult = false;
            for (int i = 0; i < 3; i++)
            {
                if (Receive(handle, RxId, ref msg, ref d) == 0)
                {
                    bResult = true;
                    break;
                }
            }

            return bResult;
        }

        private int Receive(int handle, int RxId, ref string msg, ref int[] d)
        {
            Canlib.canStatus status;
            int readId;
            byte[] data = new byte[8];
            int dlc;
            int flag;
            long timestamp;
            // Returns 0 on a matching frame, -1 on timeout or when the loop never runs (bus off or
            // no read handle), -2 on an error frame and -3 on any other read status.
            int bResult = -1;

            bool bDone = true;
            msg = "";
            int cnt = 0;
            // At most 501 reads: cnt is checked before each read and the next pass exits. Each
            // canReadWait waits up to 50 ms and frames with other IDs also count, so a silent bus
            // gives up after about 25 seconds, and ReceiveCANMessage can take about three times
            // that.
            while (bDone && onBus && CANReadHandle >= 0)
            {
                if (cnt > 500)
                {
                    bResult = -1;
                    msg = "no response.";
                    bDone = false;
                    BkLogger.Logger.Instance.Warn("CAN Receive Message : " + msg);
                    break;
                }
                status = Canlib.canReadWait(CANReadHandle, out readId, data, out dlc, out flag, out timestamp, 50);
                if (status == Canlib.canStatus.canOK)
                {
                    if ((flag & Canlib.canMSG_ERROR_FRAME) != 0)
                    {
                        msg = "***ERROR FRAME RECEIVED***";
                        BkLogger.Logger.Instance.Error(msg);
                        bDone = false;
                        bResult = -2;
                        break;
                    }
                    else
                    {
                        // Frames with other IDs are skipped; the first frame with RxId ends the
                        // search and is shown in the notify box.
                        if (readId == RxId)
                        {
                            msg = String.Format("{0}, {1:x2} {2:x2} {3:x2} {4:x2} {5:x2} {6:x2} {7:x2} {8:x2} \tdlc: {9}\n",
                                readId, data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7], dlc);
                            DisplayText(msg, true);
                            // Copies exactly eight bytes, so d must have at least eight entries;
                            // bytes beyond the frame's DLC keep whatever the buffer held.
                            for (int i = 0; i < 8; i++)
                            {
                                d[i] = data[i];
                            }
                            CheckStatus("[RX] " + msg, status);
                            return 0;
                        }
                    }
                }
                else if (status != Canlib.canStatus.canERR_NOMSG)
                {
                    msg = "other error";
                    bDone = false;
                    bResult = -3;
                    break;
                }
                cnt++;
            }
            return bResult;
        }

        /// <summary>
        /// Builds "action failed: error text" from CANlib on a bad status; bDisplay chooses the
        /// notify box, which also logs at info, or a debug log entry only.
        /// </summary>
        private void CheckStatus(string action, Canlib.canStatus status, bool bDisplay = true)
        {
            string msg = "";
            if (status != Canlib.canStatus.canOK)
            {
                string error;
                Canlib.canGetErrorText(status, out error);
                msg = action + " failed: " + error;
            }
            else
            {
                msg = action;
            }
            if (bDisplay)
            {
                DisplayText(msg, true);
            }
            else
            {
                BkLogger.Logger.Instance.Debug(msg);
            }
        }

        /// <summary>
        /// Closes the write handle and the read handle.
        /// </summary>
        public void CANClose()
        {
            // Clearing onBus here makes any Receive loop still running stop at its next check;
            // CANlib is unloaded last and CANOpen initialises it again.
            Canlib.canBusOff(CANHandle);
            onBus = false;
            Canlib.canClose(CANHandle);
            CANHandle = -1;
            Canlib.canBusOff(CANReadHandle);
            Canlib.canClose(CANReadHandle);
            CANReadHandle = -1;
            Canlib.canUnloadLibrary();
        }

        public bool PLCOpen(int stationNumber)
        {
            int iRC;
            actUtlType.ActLogicalStationNumber = stationNumber;
            iRC = actUtlType.Open();
            if (iRC == 0)
            {
                bPLCReading = true;
                // Each successful call starts another polling loop on the thread pool, and all of
                // them stop together when PLCClose clears bPLCReading.
                plcTask = Task.Run(new Action(ReadPLCDataProc));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps ReadPLCDataProc looping; set true by PLCOpen and false by PLCClose.
        /// </summary>
        private bool bPLCReading = false;

        private void ReadPLCDataProc()
        {
            // iVal holds the latest read of START and then DONE; iValz holds the START value from
            // the previous pass.
            int iRC, iVal = 0, iValz = 0;
            // Latches after a START so one START pulse runs one test; it clears only when START,
            // having been 1 on the previous pass, reads anything else.
            bool bIgnoreHandler = false;
            int i = 0;

            DisplayText("핸들러 통신 시작합니다.", true);

            while (bPLCReading)
            {
                // Five passes gray, then five green, so the icon blinks with a period of about ten
                // polls, a bit over one second with the 100 ms sleep.
                if ((i % 10) < 5)
                {
                    SetPLCStatusIcon(ImgPlcStatus, STATUS.DEFAULT);
                }
                else
                {
                    SetPLCStatusIcon(ImgPlcStatus, STATUS.OK);
                }
                i++;
                try
                {
                    iRC = actUtlType.GetDevice(plcInterface.START, out iVal);
                }
                catch (Exception e)
                {
                    BkLogger.Logger.Instance.Debug("Read PLC " + plcInterface.START + "; " + e.Message);
                }

                // OnPLCStart runs StartProc on this same thread, so polling, DONE handling and the
                // blinking all pause until the whole test has finished.
                if ((bIgnoreHandler == false) && (iVal == 1))
                {
                    bIgnoreHandler = true;
                    BkLogger.Logger.Instance.Debug("[PLC RX] START");
                    int modelId = -1;
                    iRC = actUtlType.GetDevice(plcInterface.MODELID, out modelId);
                    BkLogger.Logger.Instance.Debug("PLC selected number : " + modelId.ToString());

                    OnPLCStart(modelId);
                    BkLogger.Logger.Instance.Debug("OnPLCStart complete.");
                }

                // Example: START reads 1, 1, 0 on three passes. The first starts the test, the
                // second is ignored by the latch, and on the third iValz is 1 and iVal is 0, so
                // the latch clears and the next 1 starts a new test.
                if (iValz == 1)
                {
                    if (bIgnoreHandler == true && iVal != 1)
                    {
                        bIgnoreHandler = false;
                    }
                }
                iValz = iVal;

                try
                {
                    iRC = actUtlType.GetDevice(plcInterface.DONE, out iVal);
                }
                catch (Exception e)
                {
                    BkLogger.Logger.Instance.Debug("[EXCEPTION] Read PLC " + plcInterface.DONE + "; " + e.Message);
                }
                // While DONE reads 1 this runs on every poll, clearing OK, NG and COMPLETE and
                // writing 6 to READY each time.
                if (iVal == 1)
                {
                    BkLogger.Logger.Instance.Debug("[PLC RX] DONE ");
                    iRC = actUtlType.SetDevice(plcInterface.OK, 0);
                    iRC = actUtlType.SetDevice(plcInterface.NG, 0);
                    iRC = actUtlType.SetDevice(plcInterface.COMPLETE, 0);
                    BkLogger.Logger.Instance.Debug("[PLC TX] OK,NG 0.");
                    iRC = actUtlType.SetDevice(plcInterface.READY, 6);
                    BkLogger.Logger.Instance.Debug("[PLC TX] Ready");
                }

                // 100 ms between polls; the sleep also sets the blink timing above.
                Thread.Sleep(100);
            }

            SetPLCStatusIcon(ImgPlcStatus, STATUS.DEFAULT);
            DisplayText("핸들러 통신 종료.", true);
        }

        public string FetchModelName(PLCInterface plcInterface, int selected_idx)
        {
            int iRC, iVal;
            // The part of the MODELINFO entry after its first character is the first register: for
            // an entry "D1000" StartModelReg is 1000. selected_idx is 1-based, so 0 or a value
            // past the loaded entries throws.
            int StartModelReg = int.Parse(plcInterface.MODELINFO[selected_idx-1].Substring(1));
            string model_name = "";
            // Reads nine consecutive D registers, two characters each, up to 18 characters. For a
            // register value 0x4241 the low byte 0x41 gives "A" first and the high byte "B"
            // second.
            for (int i = 0; i < 9; i++)
            {
                // ToString("D4") pads to four digits, so register 50 is read as D0050.
                iRC = actUtlType.GetDevice("D" + StartModelReg.ToString("D4"), out iVal);
                byte[] retvalue = new byte[4] { 0, 0, (byte)(iVal >> 8), (byte)iVal };
                char chr = (char)retvalue[3];
                model_name += chr.ToString();
                chr = (char)retvalue[2];
                model_name += chr.ToString();
                BkLogger.Logger.Instance.Debug("D" + StartModelReg.ToString("D4") + " " + ((char)retvalue[3]).ToString() + " " + ((char)retvalue[2]).ToString());
                StartModelReg += 1;
            }
            // Only trailing NULs are removed; NULs in the middle of the name stay.
            model_name = model_name.TrimEnd('\0');
            BkLogger.Logger.Instance.Debug("selected model : " + model_name);
            return model_name;
        }

        private void OnPLCStart(int selectedModelId)
        {
            // The name is fetched first, so an id that does not index MODELINFO throws here before
            // Type or Class change.
            string sModel = FetchModelName(plcInterface, selectedModelId);

            // Id 1 maps to Main/G, 2 to Main/B and 4 to 7 to Secondary/B; any other id leaves Type
            // and Class from the previous run or the combo box, and StartProc runs with those.
            if (selectedModelId == 1)
            {
                modelInfo.Type = "Main";
                modelInfo.Class = "G";
            }
            else if (selectedModelId == 2)
            {
                modelInfo.Type = "Main";
                modelInfo.Class = "B";
            }
            else if (selectedModelId >= 4 && selectedModelId < 8)
            {
                modelInfo.Type = "Secondary";
                modelInfo.Class = "B";
            }
          
            // ModelName is only shown; the test branches on Type and Class set above.
            ModelName = sModel;
            SetText(txtModelInfo, ModelName);
            StartProc();
        }

        /// <summary>
        /// Writes 8 to OK or 9 to NG, then 7 to COMPLETE; ReadPLCDataProc clears all three when
        /// DONE reads 1.
        /// </summary>
        private void WriteResultToPLC(bool bOK, string details)
        {
            if (bOK)
            {
                actUtlType.SetDevice(plcInterface.OK, 8);
            }
            else
            {
                actUtlType.SetDevice(plcInterface.NG, 9);
            }
            actUtlType.SetDevice(plcInterface.COMPLETE, 7);
        }

        private void PLCClose()
        {
            // The loop flag is cleared before the link closes, so the polling loop ends at its
            // next pass.
            bPLCReading = false;
            actUtlType.Close();
        }

        public void SetText(TextBox tbox, string text)
        {
            // Dispatcher.Invoke runs the update on the UI thread and blocks the caller until it is
            // done; callers include the PLC polling thread and thread-pool workers.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    tbox.Text = text;
                }));
        }

        public void DisplayText(string msg, bool bAppend = true)
        {
            // bAppend false replaces the whole notify box, which StartProc uses to start each run
            // with a fresh view; every message is also written to the info log on the UI thread.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    if (bAppend)
                    {
                        txtNotify.AppendText(msg + "\r\n");
                        txtNotify.ScrollToEnd();
                    }
                    else
                    {
                        txtNotify.Text = msg;
                    }
                    BkLogger.Logger.Instance.Info(msg);
                }));
        }

        private void SetLableBackground(Label component, System.Windows.Media.Color color, string text)
        {
            // The brush is created inside the UI delegate, so it belongs to the UI thread; the
            // overload with text also replaces the label content.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    SolidColorBrush colorBrush = new SolidColorBrush(color);
                    component.Background = colorBrush;
                    component.Content = text;
                }));
        }

        private void SetLableBackground(Label component, System.Windows.Media.Color color)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    SolidColorBrush colorBrush = new SolidColorBrush(color);
                    component.Background = colorBrush;
                }));
        }

        /// <summary>
        /// Picks the icon in SetPLCStatusIcon: OK green, NG red, DEFAULT gray.
        /// </summary>
        enum STATUS
        {
            NG, OK, DEFAULT
        }
        /// <summary>
        /// 0 -> NG, 1 -> OK
        /// </summary>
        /// <param name="imgControl"></param>
        /// <param name="status"></param>
        private void SetPLCStatusIcon(System.Windows.Controls.Image imgControl, STATUS status)
        {
            // Each icon resource is converted to a bitmap, saved as PNG into a memory stream and
            // decoded with BitmapFrame.Create on the calling thread; only the Source assignment
            // runs on the UI thread.
            BitmapFrame bmpFrame = null;
            switch (status)
            {
                case STATUS.OK:
                    using (var bitmap = MelveDex.Properties.Resources.green.ToBitmap())
                    {
                        var mem = new MemoryStream();
                        bitmap.Save(mem, System.Drawing.Imaging.ImageFormat.Png);
                        bmpFrame = BitmapFrame.Create(mem);
                    }
                    break;
                case STATUS.NG:
                    using (var bitmap = MelveDex.Properties.Resources.red.ToBitmap())
                    {
                        var mem = new MemoryStream();
                        bitmap.Save(mem, System.Drawing.Imaging.ImageFormat.Png);
                        bmpFrame = BitmapFrame.Create(mem);
                    }
                    break;
                case STATUS.DEFAULT:
                    using (var bitmap = MelveDex.Properties.Resources.gray.ToBitmap())
                    {
                        var mem = new MemoryStream();
                        bitmap.Save(mem, System.Drawing.Imaging.ImageFormat.Png);
                        bmpFrame = BitmapFrame.Create(mem);
                    }
                    break;
                default:
                    break;
            }
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    imgControl.Source = bmpFrame;
                }));
        }

        /// <summary>
        /// 0 -> NG, 1 -> OK
        /// </summary>
        /// <param name="imgControl"></param>
        /// <param name="status"></param>
        private void SetStatusIcon(System.Windows.Controls.Image imgControl, bool status)
        {
            // true shows the checked icon, false the unchecked one; used for the UseDB indicator
            // at startup and after the config dialog.
            BitmapFrame bmpFrame = null;
            if (status)
            {
                using (var bitmap = MelveDex.Properties.Resources._checked.ToBitmap())
                {
                    var mem = new MemoryStream();
                    bitmap.Save(mem, System.Drawing.Imaging.ImageFormat.Png);
                    bmpFrame = BitmapFrame.Create(mem);
                }
            }
            else
            {
                using (var bitmap = MelveDex.Properties.Resources._unchecked.ToBitmap())
                {
                    var mem = new MemoryStream();
                    bitmap.Save(mem, System.Drawing.Imaging.ImageFormat.Png);
                    bmpFrame = BitmapFrame.Create(mem);
                }
            }
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    imgControl.Source = bmpFrame;
                }));
        }

        private void AddListItem(TestItem item, bool result)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    if (result)
                    {
                        item.Result = "PASS";
                        item.Brush = new SolidColorBrush(System.Windows.Media.Colors.MediumSeaGreen);
                    }
                    else
                    {
                        item.Result = "FAIL";
                        item.Brush = new SolidColorBrush(System.Windows.Media.Colors.Salmon);
                    }
                    // Num is replaced by the list position, so the number shown is the item's
                    // place in the list, not the number from the CSV.
                    item.Num = FlowListView.Items.Count + 1;
                    FlowListView.Items.Add(item);
                }));
        }

        /// <summary>
        /// Model name read from the PLC in OnPLCStart and shown in txtModelInfo.
        /// </summary>
        private string ModelName;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            string error = "";

            // Timer intervals and handlers are wired once here; Timer_Elapsed blinks the result
            // label and CANTimer_Elapsed sends enable frames.
            timer.Interval = 500;
            timer.Elapsed += Timer_Elapsed;
            timerCount = 0;

            CANEnableTimer.Interval = 200;
            CANEnableTimer.Elapsed += CANTimer_Elapsed;

            LINEnableTimer.Interval = 200;
            LINEnableTimer.Elapsed += LINTimer_Elapsed;

            DisplayText("Config 읽는 중...", true);
            // A missing or unreadable config ends the process, so nothing below runs without a
            // config.
            config = ReadConfig(ref error);
            if (config == null)
            {
                MessageBox.Show(error);
                Environment.Exit(0);
            }

            SetStatusIcon(imgUseDB, config.UseDB);
            // With UseDB, a db.xml that cannot be read also ends the process.
            if (config.UseDB)
            {
                if (!ReadDBInfo())
                {
                    MessageBox.Show("db 설정 파일 읽기 실패!");
                    Environment.Exit(0);
                }
            }

            // TesterNumber must parse as an integer; a non-numeric value throws here.
            int testerNumber = Int32.Parse(config.TesterNumber);

            // 테스터 번호가 짝수면 주 모니터의 오른쪽 절반, 홀수면 왼쪽 절반에 배치
            this.Top = 0;
            // Example: on a 1920-pixel-wide primary screen Width is 960; tester 2 gets Left 960
            // and tester 3 Left 0. Height is the work area height.
            this.Width = System.Windows.SystemParameters.PrimaryScreenWidth / 2.0;
            this.Height = System.Windows.SystemParameters.WorkArea.Height;
            if ((testerNumber % 2) == 0)
            {
                this.Left = System.Windows.SystemParameters.PrimaryScreenWidth / 2.0;
            }
            else
            {
                this.Left = 0;
            }
            txtTitle.Text = "PELRATIA RCM Tester " + config.TesterNumber;
            txtTitleBar.Text = "PELRATIA RCM Tester " + config.TesterNumber;
            this.Title = "PELRATIA RCM Tester " + config.TesterNumber;

            // Fills the model combo box; a missing RCM_Models.xml leaves it empty without any
            // message.
            ReadModelLists();

            DisplayText("Power supply 연결중... ", true);
            // Power supply opens at 9600 baud with a newline terminator; failure to open ends the
            // process.
            powersupplyComm.Connect(config.PSPort, 9600, "\n", 1000);
            if (!powersupplyComm.IsOpen())
            {
                DisplayText("Failed to open Power Supply " + config.PSPort, true);
                MessageBox.Show("Failed to open Power Supply " + config.PSPort);
                Environment.Exit(0);
            }
            // Output on, 12 V set, output off again: the supply starts idle with its voltage set,
            // and PowerSupplyOn later only switches the output.
            powersupplyComm.Send("OUTP ON\n");
            Thread.Sleep(100);
            DisplayText("Power on", true);
            powersupplyComm.Send("VOLT 12\n");
            DisplayText("volt 12", true);
            Thread.Sleep(100);
            powersupplyComm.Send("OUTP OFF\n");
            DisplayText("Power off", true);


            DisplayText("GPIO 연결중...", true);
            // The GPIO board is opened with CR LF as terminator, while its commands below end in a
            // bare carriage return.
            gpioHandler.Connect(config.GPIOPort, 9600, "\r\n", 1000);
            if (!gpioHandler.IsOpen())
            {
                DisplayText("Failed to open GPIO " + config.GPIOPort, true);
                MessageBox.Show("Failed to open GPIO " + config.GPIOPort);
                Environment.Exit(0);
            }

            if (gpioHandler.IsOpen())
            {
                try
                {
                    // Asks the board for its version and waits 20 ms; eight characters from index
                    // 5 of the reply are shown.
                    gpioHandler.Send("ver\r");
                    Thread.Sleep(20);
                    string result = gpioHandler.ReadExisting();
                    if (result != null && result.Length >= 13)
                    {
                        // Needs at least 13 characters of reply; a shorter one skips the version.
                        string ver = result.Substring(5, 8);
                        DisplayText("GPIO 연결되었습니다. ver : " + ver, true);
                        BkLogger.Logger.Instance.Debug("gpio ver : " + ver);
                    }
                    // Sent even when the version reply was short; any exception from these calls
                    // is swallowed so startup goes on.
                    gpioHandler.Send("gpio iodir 0x01\r");
                }
                catch (Exception) { }
            }
            // If the motor counter port fails, the method returns here, so the PLC setup below is
            // skipped while the window stays open.
            if (!motorTester.Start(config.CounterPort))
            {
                MessageBox.Show("모터 카운터 " + config.CounterPort + "와 연결 실패!");
                return;
            }

            if (config.UsePLC)
            {
                cmbUseHandler.IsChecked = true;
                // A missing or bad PLC interface file ends the process.
                if (ReadPLCInterface(ref error))
                {
                    DisplayText("PLC 에 연결중입니다..", true);
                    int number = Int32.Parse(config.TesterNumber);
                    int station = 1;
                    bool bOpen;
                    // Up to three attempts, all on station 1.
                    bOpen = PLCOpen(station);
                    if (!bOpen)
                    {
                        bOpen = PLCOpen(station);
                        if (!bOpen)
                        {
                            bOpen = PLCOpen(station);
                            if (!bOpen)
                            {
                                // When all three attempts fail only this message is shown; Start
                                // and the model list stay enabled for manual runs.
                                MessageBox.Show("PLC 연결 실패! 네트워크를 확인하세요.");
                            }
                        }
                    }
                    // OK, NG and COMPLETE are cleared and READY is set to 6, the same state
                    // ReadPLCDataProc writes after DONE; Start and the model list are disabled so
                    // only the PLC starts tests.
                    if (bOpen)
                    {
                        DisplayText("PLC connected.", true);
                        actUtlType.SetDevice(plcInterface.OK, 0);
                        actUtlType.SetDevice(plcInterface.NG, 0);
                        actUtlType.SetDevice(plcInterface.COMPLETE, 0);
                        actUtlType.SetDevice(plcInterface.READY, 6);
                        btnStart.IsEnabled = false;
                        cmbModel.IsEnabled = false;
                    }
                }
                else
                {
                    MessageBox.Show(error);
                    Environment.Exit(0);
                }
            }
        }


        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread; even counts give AliceBlue and odd counts LightBlue, about
            // one colour change every 500 ms.
            if (timerCount % 2 == 0)
            {
                SetLableBackground(lblResult, System.Windows.Media.Colors.AliceBlue);
            }
            else if (timerCount % 2 == 1)
            {
                SetLableBackground(lblResult, System.Windows.Media.Colors.LightBlue);
            }
            timerCount++;
        }

        private void ReadModelLists()
        {
            if (File.Exists(ModelConfFile))
            {
                DataSet ds = new DataSet();
                ds.ReadXml(ModelConfFile);
                // Only the first table of the XML is used.
                modelListTable = ds.Tables[0];
                DataColumn[] PrimaryKey = new DataColumn[1];
                // DataColumnCollection name lookups fall back to ignoring case, so "NAME" here and
                // "Name" below reach the same column; duplicate names make setting the primary key
                // throw.
                PrimaryKey[0] = modelListTable.Columns["NAME"];
                modelListTable.PrimaryKey = PrimaryKey;

                // Items are added in row order, so a combo index equals a row index.
                for(int i=0; i<modelListTable.Rows.Count; i++)
                {
                    cmbModel.Items.Add(modelListTable.Rows[i]["Name"]);
                }
            }
        }

        private void cmbModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Copies the row at the combo's index into modelInfo; with the PLC, OnPLCStart later
            // overwrites Type and Class for ids it maps.
            int nSelected = cmbModel.SelectedIndex;

            modelInfo.NAME = modelListTable.Rows[nSelected]["Name"].ToString();
            modelInfo.Car = modelListTable.Rows[nSelected]["Car"].ToString();
            modelInfo.Type = modelListTable.Rows[nSelected]["Type"].ToString();
            modelInfo.Class = modelListTable.Rows[nSelected]["Class"].ToString();
        }
               
        private void SetConfig_Click(object sender, RoutedEventArgs e)
        {
            ConfigForm popup = new ConfigForm();
            popup.Owner = this;
            popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            popup.ShowDialog();
            if (popup.DialogResult == true)
            {
                string error = "";
                Config prevConfig = config;
                // Only config is refreshed; open ports and the PLC link are not reopened. On
                // failure the old object is put back so the window keeps the previous settings.
                config = ReadConfig(ref error);
                if (config == null)
                {
                    DisplayText("Failed to read config! " + error, true);
                    config = prevConfig;
                }
                SetStatusIcon(imgUseDB, config.UseDB);
                // SetAdmin is unchecked afterwards, so another login is needed to open the dialog
                // again.
                SetAdmin.IsChecked = false;
            }
        }

        private void btnCanTest_Click(object sender, RoutedEventArgs e)
        {
    
        }


        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if (cmbModel.SelectedIndex < 0)
            {
                DisplayText("모델을 선택하세요", false);
                return;
            }

            // StartProc runs on a thread-pool thread so the UI keeps responding; StartProc itself
            // disables Start through the dispatcher.
            Task.Run(new Action(StartProc));
        }

        bool CreateDirectory(string dir)
        {
            // DirectoryInfo.Create also makes missing parent folders; the method always returns
            // true and any exception from Create passes to the caller.
            DirectoryInfo di = new DirectoryInfo(dir);
            if (!di.Exists)
            {
                di.Create();
                di = new DirectoryInfo(dir);
            }

            return true;
        }

        public void StartProc()
        {
            string details = "";
            bool bResult = true;
            // Green PLC icon for the run; when the PLC loop is active it resumes blinking after
            // the run.
            SetPLCStatusIcon(ImgPlcStatus, STATUS.OK);
            // Without a Type (no model chosen and no PLC mapping), the run stops before the timer,
            // power or logs are touched.
            if (modelInfo.Type == null || modelInfo.Type == "")
            {
                DisplayText("선택된 모델 정보를 확인하세요.", true);
                return;
            }

            timer.Start();
            SetLableBackground(lblResult, System.Windows.Media.Colors.AntiqueWhite, "Running");
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    btnStart.IsEnabled = false;
                    cmbModel.IsEnabled = false;
                    FlowListView.Items.Clear();
                }));
            // Clears the notify box so it shows only this run's messages.
            DisplayText("--- 시험 시작 \r\n", false);
            stopwatch.Reset();
            stopwatch.Start();

            // The comparison ignores case. The sequence CSV is reread only here, so edits to it
            // take effect after a type or class change or a restart.
            if (modelInfo.Type.ToUpper() != prevType.ToUpper() || modelInfo.Class.ToUpper() != prevClass.ToUpper())
            {
                DisplayText("GPIO 초기화", true);
                for (int i = 1; i < 8; i++)
                {
                    SetGPIO(i.ToString(), false);
                    Thread.Sleep(500);
                }
                Thread.Sleep(500);

                // Picks the sequence file: Main with class G, any Secondary, then any other Main.
                // These comparisons are case-sensitive, unlike the switch below; a Type matching
                // none keeps the previous TestFlow, and a missing file sets TestFlow to null, so
                // the TestFlow[0] access below throws.
                if (modelInfo.Type == "Main" && modelInfo.Class.ToUpper() == "G") //main glass
                {
                    TestFlow = ReadFlowFile(flowFile_MGlass);
                    DisplayText("시험 시퀀스 파일 읽기 " + flowFile_MGlass, true);
                }
                else if (modelInfo.Type == "Secondary" ) //secondary
                {
                    TestFlow = ReadFlowFile(flowFile_Secondary);
                    DisplayText("시험 시퀀스 파일 읽기 " + flowFile_Secondary, true);
                }
                else if (modelInfo.Type == "Main") //main vision
                {
                    TestFlow = ReadFlowFile(flowFile_BVision);
                    DisplayText("시험 시퀀스 파일 읽기 " + flowFile_BVision, true);
                }

                switch (modelInfo.Type.ToUpper())
                {
                    case "MAIN":
                        SetGPIO("1", true);
                        Thread.Sleep(500);
                        DisplayText("CAN 연결", true);
                        SetGPIO("1", false);
                        break;
                    case "SECONDARY":
                        SetGPIO("1", false);
                        Thread.Sleep(500);
                        DisplayText("LIN 연결", true);
                        SetGPIO("1", true);
                        break;
                    default:
                        break;
                }
                Thread.Sleep(500);
            }
            // Updated even when the block above was skipped, so the next run compares against this
            // one.
            prevType = modelInfo.Type;
            prevClass = modelInfo.Class;
            Thread.Sleep(500);

            // No return follows, so the power-off at the end runs for every outcome that does not
            // throw; the 2 s wait comes before any step.
            PowerSupplyOn(true);
            Thread.Sleep(2000);

            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    FlowListView.Items.Clear();
                }));

            if (config.UsePLC)
            {
                DisplayText("PCB 바코드 읽는 중 .. ", true);

                // Barcode and its result become row 0. A failed read sets bResult false, so no log
                // file is made, every later step is skipped and NG goes to the PLC.
                bResult = FetchBarcode();
                if (bResult)
                {
                    DisplayText(string.Format("PCB 바코드 : {0}", PcbBarcode), true);
                }
                else
                {
                    string info = "PCB 바코드 읽기 실패 : " + PcbBarcode;
                    DisplayText(info, true);
                }
                TestFlow[0].Measured = PcbBarcode;

                var t = stopwatch.Elapsed;
                TestFlow[0].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[0], bResult);
            }
            else
            {
                // Without a PLC, row 0 is shown as passed and PcbBarcode keeps its previous value.
                AddListItem(TestFlow[0], true);
            }

            // Log layout: Log\<Type> <Class>\yyyyMM\dd\<barcode>_HHmmss.csv, with each folder
            // created if missing.
            CreateDirectory(System.Environment.CurrentDirectory + "\\Log\\");
            string modelDir = System.Environment.CurrentDirectory + "\\Log\\" + modelInfo.Type + " " + modelInfo.Class;
            CreateDirectory(modelDir);
            string folderName1 = modelDir + "\\" + System.DateTime.Now.ToString("yyyyMM");
            CreateDirectory(folderName1);
            string folderName = folderName1 + "\\" + System.DateTime.Now.ToString("dd");
            CreateDirectory(folderName);

            // The file is created only when bResult is true, and the test methods append rows to
            // it; the rename at the end only runs if it exists.
            string logFile = folderName + "\\" + PcbBarcode + "_" + System.DateTime.Now.ToString("HHmmss") + ".csv";
            if (bResult)
            {
                //CSV file 생성
                using (StreamWriter write = new StreamWriter(logFile, true, Encoding.UTF8))
                {
                    string header = "Date,PCB Barcode,Item,Result,Details";
                    write.WriteLine(header);
                     
                }

                // With UseDB, CheckPreprocess decides row 1 and also loads pop_sw_version, which
                // the version steps compare against; without it row 1 passes.
                if (config.UseDB)
                {
                    DisplayText("이전 공정 체크 중... ", true);
                    string str = "";
                    bResult = CheckPreprocess(ref details);
                    if (bResult)
                    {
                        str = "OK";
                        DisplayText("이전 공정 체크 " + str, true);
                    }
                    else
                    {
                        str = "NG";
                        DisplayText("이전공정 체크 실패 : " + details, true);
                    }
                    TestFlow[1].Measured = str;
                    var t = stopwatch.Elapsed;
                    TestFlow[1].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                    AddListItem(TestFlow[1], bResult);
                }
                else
                {
                    AddListItem(TestFlow[1], true);
                }

                if (bResult)
                {
                    if (bResult)
                    {
                        // Type is compared in upper case; a Type other than MAIN or SECONDARY runs
                        // no tests and keeps bResult true.
                        switch (modelInfo.Type.ToUpper())
                        {
                            case "MAIN":
                                bResult = MainTest(logFile, ref details);
                                break;
                            case "SECONDARY":
                                bResult = SecondaryTest(logFile, ref details);
                                break;
                            default:
                                break;
                        }
                    }

                    // details holds the last message the test method left in it.
                    DisplayText(details, true);
                    if (config.UseDB)
                    {
                        DisplayText("MES 로 결과 전송중...", true);
                        // A failed database write turns the run into NG even when all tests
                        // passed.
                        bool bWrite = SaveToDB(bResult, ref details);
                        DisplayText("MES 결과 전송 " + bWrite.ToString() + " : " + details, true);
                        if (!bWrite)
                        {
                            bResult = false;
                        }
                    }
                }
            }

            // The PLC gets the final result after the database write, so a failed write is
            // reported to it as NG.
            if (config.UsePLC)
            {
                //핸들러로 결과 전송
                WriteResultToPLC(bResult, details);
                DisplayText("핸들러에 결과 전송", true);
            }

            if (!bResult)
            {
                // On NG, the config values plus the GPIO board version and the power supply's
                // voltage reply go to the debug log.
                BkLogger.Logger.Instance.Debug("tester number : " + config.TesterNumber);
                BkLogger.Logger.Instance.Debug("power supply : " + config.PSPort);
                BkLogger.Logger.Instance.Debug("GPIO : " + config.GPIOPort);
                BkLogger.Logger.Instance.Debug("counter : " + config.CounterPort);
                BkLogger.Logger.Instance.Debug("CAN channel : " + config.CANChannel.ToString());
                BkLogger.Logger.Instance.Debug("useDB : " + config.UseDB.ToString());
                BkLogger.Logger.Instance.Debug("usePLC : " + config.UsePLC.ToString());
                BkLogger.Logger.Instance.Debug("UseHwEnable : " + config.UseHwEnable.ToString());
                if (gpioHandler.IsOpen())
                {
                    try
                    {
                        gpioHandler.Send("ver\r");
                        Thread.Sleep(20);
                        string result = gpioHandler.ReadExisting();
                        if (result != null && result.Length >= 13)
                        {
                            string ver = result.Substring(5, 8);
                            BkLogger.Logger.Instance.Debug("gpio ver : " + ver);
                        }
                        gpioHandler.Send("gpio iodir 0x01\r");
                    }
                    catch (Exception e) {
                        BkLogger.Logger.Instance.Debug("StartProc gpioHandler check : " + e.Message);
                    }

                }
                if (powersupplyComm.IsOpen())
                {
                    powersupplyComm.Send("VOLT?\n");
                    Thread.Sleep(500);
                    string r = powersupplyComm.ReadExisting();
                    BkLogger.Logger.Instance.Debug("power VOLT? >> " + r);
                }
            }
            
            DisplayText("result : " + bResult.ToString(), true);
            if (bResult)
            {
                //log 파일 이름을 ok로 저장
                string newFile = folderName + "\\OK_" + PcbBarcode + "_" + System.DateTime.Now.ToString("HHmmss") + ".csv";
                // The new name takes a fresh HHmmss timestamp, so it can differ from the time in
                // the original file name.
                DisplayText("log file : " + newFile, true);
                try
                {
                    if (File.Exists(logFile))
                    {
                        File.Move(logFile, newFile);
                    }
                }
                catch (Exception ex)
                {
                    DisplayText("exception at rename! : " + ex.Message, true);
                }

                SetLableBackground(lblResult, System.Windows.Media.Colors.MediumSeaGreen, "OK");
            }
            else
            {
                string newFile = folderName + "\\NG_" + PcbBarcode + "_" + System.DateTime.Now.ToString("HHmmss") + ".csv";
                try
                {
                    if (File.Exists(logFile))
                    {
                        File.Move(logFile, newFile);
                    }
                }
                catch (Exception ex)
                {
                    DisplayText("exception at rename! : " + ex.Message, true);
                }

                SetLableBackground(lblResult, System.Windows.Media.Colors.Salmon, "NG");
            }

            // With the PLC, Start and the model list stay disabled; otherwise they are enabled
            // again for the next manual run.
            if (!config.UsePLC)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    btnStart.IsEnabled = true;
                    cmbModel.IsEnabled = true;
                }));
            }

            // The blink timer stops, then the supply output is switched off after 500 ms.
            timer.Stop();
            Thread.Sleep(500);
            PowerSupplyOn(false);
            Thread.Sleep(1000);
            DisplayText("Test procedure end.", true);
        }

        private bool SecondaryTest(string logfile, ref string error)
        {
            bool currResult = false;

            // A new LINTestModule is opened for each run on the configured CAN channel; an open
            // failure returns false before any row is logged.
            ltm = new LINTestModule();
            currResult = ltm.Open(config.CANChannel, ref error);
            if (!currResult)
            {
                return currResult;
            }
             
            // With UseHwEnable, GPIO 5 is turned on before the steps and off again at the end.
            if (config.UseHwEnable) {
                BkLogger.Logger.Instance.Info("USE H.W. Enable");
                SetGPIO("5", true);
                Thread.Sleep(500);
            }
             
            // currResult starts as the Open result (true here), and each enabled step is ANDed in,
            // so skipped steps do not affect the outcome.
            if (TestFlow[2].bUse)
            {
                //공장 모드
                bool bResult = ltm.FactoryMode(ref error);
                var t = stopwatch.Elapsed;
                TestFlow[2].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[2], bResult);
                currResult &= bResult;

                // Each enabled step appends one CSV row: time, barcode, item, result and measured
                // value.
                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string result = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[2].Item, bResult, TestFlow[2].Measured);
                    sw.WriteLine(result);
                }
            }
            Thread.Sleep(500);
            DisplayText("모터 시험을 시작합니다.", true);
             
            // trq_val is shared by the three motor steps; each writes it before it is read.
            string trq_val = "";
            //수동 Close
            if (TestFlow[3].bUse)
            {
                // Limits are exclusive: with LimitL 100 and LimitH 500, a move of 100 fails and
                // 101 passes.
                bool bResult = MotorCloseTestLIN(ltm, TestFlow[3].Duration, TestFlow[3].LimitL, TestFlow[3].LimitH, ref trq_val, ref error);
                TestFlow[3].Measured = trq_val;
                var t = stopwatch.Elapsed;
                TestFlow[3].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[3], bResult);
                currResult &= bResult;

                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string result = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[3].Item, bResult, TestFlow[3].Measured);
                    sw.WriteLine(result);
                }
            }

            //수동 Open
            if (TestFlow[4].bUse)
            {
                bool bResult = MotorOpenTestLIN(ltm, TestFlow[4].Duration, TestFlow[4].LimitL, TestFlow[4].LimitH, ref trq_val, ref error);
                TestFlow[4].Measured = trq_val;
                var t = stopwatch.Elapsed;
                TestFlow[4].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[4], bResult);
                currResult &= bResult;

                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string result = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[4].Item, bResult, TestFlow[4].Measured);
                    sw.WriteLine(result);
                }
            }

            //Auto Close & AP On
            if (TestFlow[5].bUse)
            {
                bool isAPWithinLimit = false;

                // The return is the move measured over the final manual close in
                // MotorReverseTestLIN; only it is checked against the limits, and trq_val carries
                // the same number as text.
                int move3 = MotorReverseTestLIN(ltm, TestFlow[5].Duration, ref trq_val, ref error);
                if ((TestFlow[5].LimitL < move3) && (move3 < TestFlow[5].LimitH))
                {
                    isAPWithinLimit = true;
                }
                else
                {
                    error = "AP 시험 Fail!";
                    isAPWithinLimit = false;
                }
                TestFlow[5].Measured = trq_val;
                var t = stopwatch.Elapsed;
                TestFlow[5].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[5], isAPWithinLimit);
                currResult &= isAPWithinLimit;

                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string result = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[5].Item, isAPWithinLimit, TestFlow[5].Measured);
                    sw.WriteLine(result);
                }
            }

            Thread.Sleep(100);
            //sw version
            if (TestFlow[6].bUse)
            {
                // On this path a null version fails, and with UseDB it must equal pop_sw_version
                // exactly, case included; without UseDB any non-null version passes.
                bool bResult = ltm.Version(ref measData.PartNo, ref measData.HwVer, ref measData.SwVer, ref error);
                DisplayText("Part Number : " + measData.PartNo, true);
                DisplayText("HW Version : " + measData.HwVer, true);
                DisplayText("SW Version : " + measData.SwVer, true);
                TestFlow[6].Measured = measData.SwVer;

                var t = stopwatch.Elapsed;
                TestFlow[6].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);

                if (measData.SwVer == null)
                {
                    bResult = false;
                }
                else
                {
                    if (config.UseDB)
                    {
                        if (pop_sw_version.Equals(measData.SwVer))
                        {
                            bResult = true;
                            DisplayText("버전 체크 OK", true);
                        }
                        else
                        {
                            bResult = false;
                        }
                    }
                    else
                    {
                        bResult = true;
                    }
                }
                AddListItem(TestFlow[6], bResult);
                currResult &= bResult;

                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string result = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[6].Item, bResult, "Part Number : " + measData.PartNo + " HW Version : " + measData.HwVer + "SW Version : " + measData.SwVer);
                    sw.WriteLine(result);
                }
            }

            //공장 모드 해제
            if (TestFlow[7].bUse)
            {
                bool bResult = ltm.ReleaseFactoryMode(ref error);

                var t = stopwatch.Elapsed;
                TestFlow[7].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[7], bResult);
                currResult &= bResult;

                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string result = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[7].Item, bResult, "");
                    sw.WriteLine(result);
                }
            }

            Thread.Sleep(500);
            // The LIN module is closed and dropped once the steps finish; GPIO 5 goes off only
            // with UseHwEnable.
            ltm.Close(ref error);
            ltm = null;
            if (config.UseHwEnable) {
                SetGPIO("5", false);
                Thread.Sleep(500);
            }

            return currResult;
        }

        private List<TestItem> ReadFlowFile(string flowFile)
        {
            // A missing file returns null, not an empty list.
            if (!File.Exists(flowFile))
            {
                return null;
            }
            List<TestItem> items = new List<TestItem>();

            string[] contents = File.ReadAllLines(flowFile);
            int line = 0;
            foreach (string content in contents)
            {
                line++;
                // The first line is a header and is skipped.
                if (line == 1) //header
                    continue;
                // Example: "3,1,Manual Close,-500,-100,1500" gives Num 3, bUse true, Item "Manual
                // Close", LimitL -500, LimitH -100 and Duration 1500.
                string[] values = content.Split(',');
                // Lines with fewer than three fields are dropped without a placeholder, which
                // shifts the positions the test methods index by.
                if (values.Length > 2)
                {
                    TestItem item = new TestItem();
                    // Num and the limits go through Convert.ToInt32, so a non-numeric value throws
                    // and stops the read; empty limit fields keep TestItem's defaults.
                    item.Num = Convert.ToInt32(values[0]);
                    // bUse is true only for "1" once tabs and surrounding spaces are removed.
                    item.bUse = (values[1].Replace("\t", "").Trim() == "1" ? true : false);
                    item.Item = values[2].Replace("\t", "");

                    if (values.Length > 3)
                    {
                        if (values[3].Trim() != "")
                        {
                            item.LimitL = Convert.ToInt32(values[3]);
                        }
                    }
                    if (values.Length > 4)
                    {
                        if (values[4].Trim() != "")
                        {
                            item.LimitH = Convert.ToInt32(values[4]);
                        }
                    }
                    if (values.Length > 5)
                    {
                        if (values[5].Trim() != "")
                        {
                            item.Duration = Convert.ToInt32(values[5]);
                        }
                    }
                    items.Add(item);
                }
            }

            return items;
        }

        private bool MainTest(string logfile, ref string details)
        {
            bool bResult = false;

            string msg = "";
            // A CAN open failure returns false before any row is logged; GPIO 5 and the enable
            // timer are not touched in that case.
            bResult = CANOpen(config.CANChannel, ref msg);
            Thread.Sleep(500);
            if (!bResult)
            {
                return bResult;
            }

            if (config.UseHwEnable) {
                // If the first command gets no reply text, it is sent once more.
                string hwenable = SetGPIO("5", true);
                Thread.Sleep(500);

                if (hwenable == "") {
                    SetGPIO("5", true);
                }
            }

            if (TestFlow[2].bUse)
            {
                DisplayText("공장모드 요청", true);
                bool factoryMode = CANFactoryMode(ref msg);
                var t = stopwatch.Elapsed;
                TestFlow[2].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[2], factoryMode);
                // Assigned rather than ANDed, which gives the same result here because bResult is
                // true after CANOpen.
                bResult = factoryMode;
                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string result = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[2].Item, factoryMode, "");
                    sw.WriteLine(result);
                }
            }
            // Without hardware enable, enable frames go out every 200 ms from here until after the
            // last step.
            if (!config.UseHwEnable) {
                CANEnableTimer.Start();
            }
            //본격적인 모터 시험 시작
            DisplayText("모터 시험을 시작합니다.", true);

            if (TestFlow[3].bUse)
            {
                DisplayText("Manual Close", true);
                int result = MotorManualCloseTest(TestFlow[3].Duration, ref msg);
                bool motorCheck = false;
                // Exclusive limits as in the LIN path; msg gets a fail text only when the move is
                // out of range.
                if ((TestFlow[3].LimitL < result) && (result < TestFlow[3].LimitH))
                {
                    motorCheck = true;
                }
                else
                {
                    msg = "Close 시험 Fail!";
                    motorCheck = false;
                }
                TestFlow[3].Measured = result.ToString();
                var t = stopwatch.Elapsed;
                TestFlow[3].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[3], motorCheck);
                bResult &= motorCheck;
                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string rs = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[3].Item, motorCheck, TestFlow[3].Measured);
                    sw.WriteLine(rs);
                }
            }

            if (TestFlow[4].bUse)
            {
                DisplayText("Manual Open", true);
                int result = MotorManualOpenTest(TestFlow[4].Duration, ref msg);
                bool motorCheck = false;
                if ((TestFlow[4].LimitL < result) && (result < TestFlow[4].LimitH))
                {
                    motorCheck = true;
                }
                else
                {
                    msg = "Open 시험 Fail!";
                    motorCheck = false;
                }
                TestFlow[4].Measured = result.ToString();
                var t = stopwatch.Elapsed;
                TestFlow[4].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[4], motorCheck);
                bResult &= motorCheck;
                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string rs = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[4].Item, motorCheck, TestFlow[4].Measured);
                    sw.WriteLine(rs);
                }
            }

            if (TestFlow[5].bUse)
            {
                string measured = "";
                int ac0 = 0;
                int ac1 = 0;
                int ac2 = 0;
                bool motorCheck = false;
                bool isDirectionOk = false;
                DisplayText("Auto Close & Reverse", true);
                // Direction check by class: G needs the first move positive and the second
                // negative, other classes the reverse. ac0, ac1 and ac2 receive move1, move2 and
                // move3 from MotorReverseTest.
                if (modelInfo.Class == "G")
                {
                    MotorReverseTest(TestFlow[5].Duration, ref ac0, ref ac1, ref ac2, ref measured, ref msg);
                    if (ac0 > 0 && ac1 < 0) {
                        isDirectionOk = true;
                    }
                }
                else
                {
                    MotorReverseTest(TestFlow[5].Duration, ref ac0, ref ac1, ref ac2, ref measured, ref msg);
                    if (ac0 < 0 && ac1 > 0) {
                        isDirectionOk = true;
                    }
                }

                // Example: class G, ac0 120, ac1 -40, ac2 15, limits 5 and 30: the direction is
                // right and 15 is in range, so the step passes; ac2 30 fails because the limits
                // are exclusive.
                if ((TestFlow[5].LimitL < ac2) && (ac2 < TestFlow[5].LimitH))
                {
                    motorCheck = isDirectionOk;
                }
                else
                {
                    msg = "AP 시험 Fail!";
                    motorCheck = false;
                }
                TestFlow[5].Measured = measured;
                var t = stopwatch.Elapsed;
                TestFlow[5].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[5], motorCheck);
                bResult &= motorCheck;
                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string rs = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[5].Item, motorCheck, TestFlow[5].Measured);
                    sw.WriteLine(rs);
                }
            }

            if (TestFlow[6].bUse)
            {
                DisplayText("DTC 진단", true);
                // msg receives the codes from CANDTC, and the log row records it.
                bool dtc = CANDTC(ref msg);
                var t = stopwatch.Elapsed;
                TestFlow[6].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[6], dtc);
                bResult &= dtc;
                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string rs = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[6].Item, dtc, msg);
                    sw.WriteLine(rs);
                }
            }

            // Cleared before the version step, so when that step is disabled the release step gets
            // PartNo as Clear left it.
            measData.Clear();
            if (TestFlow[7].bUse)
            {
                DisplayText("버전 체크", true);
                bool bSwCheck = CANVersion(ref measData.PartNo, ref measData.HwVer, ref measData.SwVer, ref msg);
                DisplayText("Part Number : " + measData.PartNo, true);
                DisplayText("HW Version : " + measData.HwVer, true);
                DisplayText("SW Version : " + measData.SwVer, true);
                // Without UseDB, the CANVersion result is kept as it is.
                if (config.UseDB)
                {
                    if (measData.SwVer == null)
                    {
                        bSwCheck = false;
                    }
                    else
                    {
                        if (pop_sw_version.Equals(measData.SwVer))
                        {
                            bSwCheck = true;
                            DisplayText("버전 체크 OK", true);
                        }
                        else
                        {
                            bSwCheck = false;
                        }
                    }
                }
                TestFlow[7].Measured = measData.SwVer;
                var t = stopwatch.Elapsed;
                TestFlow[7].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[7], bSwCheck);
                bResult &= bSwCheck;
                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string rs = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[7].Item, bSwCheck, "Part Number : " + measData.PartNo + " HW Version : "
                        + measData.HwVer + " SW Version : " + measData.SwVer);
                    sw.WriteLine(rs);
                }
            }
            if (TestFlow[8].bUse)
            {
                DisplayText("공장모드 해제", true);
                // The release step uses the PartNo the version step stored to pick which frame to
                // read.
                bool factoryMode = CANReleaseFactoryMode(measData.PartNo, ref msg);
                var t = stopwatch.Elapsed;
                TestFlow[8].Elapsed = string.Format("{0:00}:{1:00}.{2:000}", t.Minutes, t.Seconds, t.Milliseconds);
                AddListItem(TestFlow[8], factoryMode);
                bResult &= factoryMode;
                using (StreamWriter sw = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string result = String.Format("{0},{1},{2},{3},{4}", DateTime.Now.ToString("HH:mm:ss"),
                        PcbBarcode, TestFlow[8].Item, factoryMode, "");
                    sw.WriteLine(result);
                }
            }
            // Enable frames stop before the bus reset and close.
            if (!config.UseHwEnable) {
                CANEnableTimer.Stop();
            }
            Thread.Sleep(1000);
            // Reset, then close after 500 ms; CANClose unloads CANlib, so the next run opens from
            // scratch.
            CANResetBus();
            Thread.Sleep(500);
            CANClose();
            if (config.UseHwEnable) {
                SetGPIO("5", false);
                Thread.Sleep(500);
            }

            return bResult;
        }

        public bool FetchBarcode()
        {
            int iRC, iVal;
            // BARCODE's number after its first character is the first register; 30 registers give
            // up to 60 characters, low byte first. Example: a register value 0x3231 adds "12".
            int StartModelReg = int.Parse(plcInterface.BARCODE.Substring(1));
            PcbBarcode = "";
            for (int i = 0; i < 30; i++)
            {
                iRC = actUtlType.GetDevice("D" + StartModelReg.ToString("D4"), out iVal);
                byte[] retvalue = new byte[4] { 0, 0, (byte)(iVal >> 8), (byte)iVal };
                char chr = (char)retvalue[3];
                PcbBarcode += chr.ToString();
                chr = (char)retvalue[2];
                PcbBarcode += chr.ToString();
                StartModelReg += 1;
            }
            // Only trailing NULs are removed before the "NG" check.
            PcbBarcode = PcbBarcode.TrimEnd('\0');
            // NG가 넘어오는 경우는 바코드를 읽지 못한 경우이므로
            // Surpervisor 에서는 따로 체크를 하지 않는다.
            if (PcbBarcode.Equals("NG"))
            {
                return false;
            }

            return true;
        }

        private bool CheckPreprocess(ref string errorMsg)
        {
            bool bResult = false;
            // Any empty field stops before connecting; the DBName placeholder set by ReadDBInfo is
            // not empty and passes.
            if ((dbConf.IP == "") || (dbConf.UserID == "") || (dbConf.Pwd == "") || (dbConf.DBName == ""))
            {
                errorMsg = "DB 정보가 없습니다 DB설정을 확인하세요!";
                BkLogger.Logger.Instance.Error(errorMsg);
                return false;
            }
            // TCP port 1433 is fixed in the connection string.
            string connectionInfo = String.Format("server = {0},1433; uid = {1}; pwd = {2}; database = {3}", dbConf.IP, dbConf.UserID, dbConf.Pwd, dbConf.DBName);
            SqlConnection sqlConnection = new SqlConnection();
            sqlConnection.ConnectionString = connectionInfo;
            try
            {
                sqlConnection.Open();
            }
            catch (Exception)
            {
                errorMsg = "Failed to open DB!";
                BkLogger.Logger.Instance.Error("DB connecting error : " + dbConf.IP + ", " + dbConf.DBName);
                return false;
            }

            if(sqlConnection.State == ConnectionState.Open)
            {
                string car_type = "";

                if (modelInfo.Type == "Main")
                {
                    car_type = "M";
                }
                else if(modelInfo.Type == "Secondary")
                {
                    car_type = "S";
                }

                // Reset before the query, so a failed check leaves pop_sw_version empty.
                pop_sw_version = "";

                // Example: barcode ABC, Type Main, Class G gives {"barcode_no":"ABC",
                // "machine_code":"...", "car_type":"M", "gubun":"G"}; a Type other than Main or
                // Secondary sends an empty car_type.
                string jsonParam = "{\"barcode_no\":\"" + PcbBarcode + "\"";
                jsonParam += ", \"machine_code\":\"EGAM-SUN1-020\"";
                jsonParam += ", \"car_type\":\"" + car_type + "\"";
                jsonParam += ", \"gubun\":\"" + modelInfo.Class + "\"}";
                string query = "EXEC SP_SMD_IF_PCB_CHECK_SUNROOF '20', @jsonParam";
                BkLogger.Logger.Instance.Debug(query + " : " + jsonParam);

                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandText = query;
                sqlCommand.Parameters.AddWithValue("@jsonParam", jsonParam);

                try
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        // Only the first row is read: column 0 "OK" means pass and column 1 is the
                        // software version; otherwise column 1 is the reason shown.
                        if (reader.Read())
                        {
                            string result = reader.GetString(0);
                            if (result.Equals("OK"))
                            {
                                pop_sw_version = reader.GetString(1);
                                // An OK row with an empty version still fails the check.
                                if (pop_sw_version == "")
                                {
                                    errorMsg = "[MES] sw version 을 받아오는데 실패했습니다 " + pop_sw_version;
                                    bResult = false;
                                }
                                else
                                {
                                    DisplayText("pop sw version : " + pop_sw_version, true);
                                    bResult = true;
                                }
                            }
                            else
                            {
                                result = reader.GetString(1);
                                errorMsg = "이전 공정 체크 NG : " + result;
                                bResult = false;
                            }
                        }
                        else
                        {
                            errorMsg = "이전 공정 체크 오류";
                            bResult = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorMsg = "이전 공정 체크 오류 : " + query + " " + jsonParam + ex.Message;
                    BkLogger.Logger.Instance.Error(errorMsg);
                    bResult = false;
                }

                // The connection is closed on this path; the early returns above happen before it
                // is open.
                sqlConnection.Close();
            }

            return bResult;
        }

        private int MotorManualCloseTest(int duration, ref string error)
        {
            // AP is set low and given 2 s before the counter reset, then GPIO 6 drives the motor
            // for duration milliseconds.
            SetAP(false);
            Thread.Sleep(2000);
            motorTester.ResetCounter();
            Thread.Sleep(100);
            int before = motorTester.ReadPosition();
            DisplayText("motor pos : " + before.ToString(), true);
            Thread.Sleep(1000);
            SetGPIO("6", true);
            DisplayText("Manual Close 지속시간 : " + duration.ToString(), true);
            Thread.Sleep(duration);
            SetGPIO("6", false);
            Thread.Sleep(500);
            int after = motorTester.ReadPosition();
            DisplayText("motor pos : " + after.ToString(), true);
            // Example: before 0 and after -350 returns -350, which MainTest checks against row 3's
            // limits.
            return (after - before);
        }

        private bool MotorCloseTest(ref string value, ref string error)
        {
            bool bResult = false;

            int before = 0;
            int after = 0;

            // Unlike the manual tests, the counter is read right after the reset without a pause.
            motorTester.ResetCounter();
            before = motorTester.ReadPosition();
            DisplayText("motor pos : " + before.ToString(), true);

            // Pulses output 7 until input 0 reads other than "0", "" included; this loops forever
            // if the input never changes.
            while (ReadGPIO("0") == "0")
            {
                SetGPIO("7", true);
                Thread.Sleep(50);
                SetGPIO("7", false);
            }
            Thread.Sleep(500);
            DisplayText("AP set pos : " + motorTester.ReadPosition().ToString(), true);
            SetAP(true);
            Thread.Sleep(2000);
            SetGPIO("6", true);
            Thread.Sleep(3000);
            SetGPIO("6", false);
            Thread.Sleep(2000);

            after = motorTester.ReadPosition();
            DisplayText("motor pos : " + after.ToString(), true);
            // Passes when after minus before is negative: 0 then -120 passes, 0 then 0 fails.
            if ((after - before) < 0)
            {
                bResult = true;
            }
            else
            {
                error = "Close 시험 Fail!";
                bResult = false;
            }
            value = (after - before).ToString();
            Thread.Sleep(300);
            // Ends with one 50 ms pulse on GPIO 7 and AP set low.
            SetGPIO("7", true);
            Thread.Sleep(50);
            SetGPIO("7", false);
            Thread.Sleep(500);
            SetAP(false);

            return bResult;
        }

        private int MotorManualOpenTest(int duration, ref string error)
        {
            int before = 0;
            int after = 0;

            // Same measurement as the manual close but on GPIO 7, without the AP change or the
            // initial 2 s wait.
            motorTester.ResetCounter();
            Thread.Sleep(100);
            before = motorTester.ReadPosition();
            DisplayText("motor pos1 : " + before.ToString(), true);
            SetGPIO("7", true);
            DisplayText("Manual Open 지속시간 : " + duration.ToString(), true);
            Thread.Sleep(duration);
            SetGPIO("7", false);
            Thread.Sleep(500);
            after = motorTester.ReadPosition();
            DisplayText("motor pos2 : " + after.ToString(), true);
            return (after - before);
        }

        private void MotorReverseTest(int duration, ref int move1, ref int move2, ref int move3, ref string value, ref string error)
        {
            // Pulses GPIO 7 for 50 ms every 550 ms until input 0 reads "1"; there is no limit on
            // tries, and ReadGPIO returning "" for a closed port keeps it looping.
            while (true)
            {
                if (ReadGPIO("0") == "1")
                {
                    break;
                }
                SetGPIO("7", true);
                Thread.Sleep(50);
                SetGPIO("7", false);
                Thread.Sleep(500);
            }
            DisplayText("ReadGPIO(0) " + ReadGPIO("0").ToString(), true);
            SetAP(true);
            Thread.Sleep(2000);
            motorTester.ReadPosition();
            DisplayText("모터 영점설정 시작합니다", true);

            // GPIO 6 runs about 2.2 s here; the supply current is queried during the run and
            // shown.
            SetGPIO("6", true);

            powersupplyComm.Send("MEAS:CURR?\n");
            Thread.Sleep(200);
            string current = powersupplyComm.ReadExisting();
            DisplayText(" curr " + current, true);

            Thread.Sleep(2000);
            SetGPIO("6", false);

            motorTester.ReadPosition();
            Thread.Sleep(1000);
            SetGPIO("7", true);
            Thread.Sleep(50);
            SetGPIO("7", false);
            Thread.Sleep(1000);
            // After AP goes low and the open drive of duration ms, input 0 is waited for again
            // before the measured sequence.
            SetAP(false);
            Thread.Sleep(2000);
            
            BkLogger.Logger.Instance.Debug("모터 영점설정 후 pos : " + motorTester.ReadPosition().ToString());
            SetGPIO("7", true);
            DisplayText("영점 설정 후 Open 지속시간 : " + duration.ToString(), true);
            Thread.Sleep(duration);
            SetGPIO("7", false);
            Thread.Sleep(500);
            BkLogger.Logger.Instance.Debug("모터 영점설정 후 충분히 Open 후 pos : " + motorTester.ReadPosition().ToString());
            while (true)
            {
                if (ReadGPIO("0") == "1")
                {
                    break;
                }
                SetGPIO("7", true);
                Thread.Sleep(50);
                SetGPIO("7", false);
                Thread.Sleep(500);
            }
            SetAP(true);
              
            Thread.Sleep(2000);
            // move0 is the reference: GPIO 6 on, GPIO 2 on after 100 ms, read 1; both off 100 ms
            // apart, read 2; GPIO 6 for 1 s, read 3.
            int move0 = motorTester.ReadPosition();
            DisplayText("ac0 = " + move0.ToString(), true); 
            DisplayText("Auto Close & AP ", true);

            SetGPIO("6", true);
            Thread.Sleep(100);
            SetGPIO("2", true);
            int move1_1 = motorTester.ReadPosition();
            DisplayText("ac1 = " + move1_1.ToString(), true);

            Thread.Sleep(100);
            SetGPIO("2", false);
            Thread.Sleep(100);
            SetGPIO("6", false);
            int move2_1 = motorTester.ReadPosition();
            DisplayText("ac2 = " + move2_1.ToString(), true);

            Thread.Sleep(500);
            DisplayText("반전 여부 체크", true);
            SetGPIO("6", true);
            Thread.Sleep(1000);
            SetGPIO("6", false);
            Thread.Sleep(500);
            int move3_1 = motorTester.ReadPosition();
            DisplayText("ac3 = " + move3_1.ToString(), true); ;

            // Three differences between consecutive reads. Example: reads 1000, 1120, 1080, 1095
            // give move1 120, move2 -40, move3 15 and value "120 / -40(15)".
            move1 = (move1_1 - move0);
            move2 = (move2_1 - move1_1);
            move3 = (move3_1 - move2_1);
            value = move1.ToString() + " / " + move2.ToString() + "(" + move3.ToString() + ")";
            SetGPIO("7", true);
            Thread.Sleep(200);
            SetGPIO("7", false);
            Thread.Sleep(500);
            SetAP(false);
            Thread.Sleep(500);
        }


        private bool MotorCloseTestLIN(LINTestModule ltm, int duration, int limitLow, int limitHigh, ref string value, ref string error)
        {
            bool bResult = true;

            // AP is set low only when input 0 reads "0"; any other reading leaves AP as it is.
            if (ReadGPIO("0") == "0") {
                SetAP(false);
            }
             
            int before = 0;
            int after = 0; 

            motorTester.ResetCounter();
            before = motorTester.ReadPosition();
            DisplayText("motor pos : " + before.ToString(), true);
             
            DisplayText("Manual Close 지속시간 : " + duration.ToString(), true);
            // The LIN module drives the close for duration ms; the counter difference is then
            // checked against exclusive limits.
            ltm.ManualClose(true, ref error);
            Thread.Sleep(duration);
            ltm.ManualClose(false, ref error);
             
            Thread.Sleep(500);
            after = motorTester.ReadPosition();
            DisplayText("motor pos : " + after.ToString(), true);
            int move = after - before;
            if ((limitLow < move) && (move < limitHigh))
            {
                bResult = true;
            }
            else
            {
                error = "Close 시험 Fail!";
                bResult = false;
            }
            value = move.ToString();

            return bResult;
        }

        private bool MotorOpenTestLIN(LINTestModule ltm, int duration, int limitLow, int limitHigh, ref string value, ref string error)
        {
            bool bResult = false;
            // AP is set low every time before the open drive, unlike the close test.
            SetAP(false);
            Thread.Sleep(500);
            
            int before = 0;
            int after = 0;
            
            motorTester.ResetCounter();
            before = motorTester.ReadPosition();
            DisplayText("motor pos : " + before.ToString(), true);
             
            DisplayText("Manual Open 지속시간 : " + duration.ToString(), true);
            ltm.ManualOpen(true, ref error);
            Thread.Sleep(duration);
            ltm.ManualOpen(false, ref error);

            Thread.Sleep(500);

            after = motorTester.ReadPosition();
            DisplayText("motor pos : " + after.ToString(), true);
            int move = after - before;
            if ((limitLow < move) && (move < limitHigh))
            {
                bResult = true;
            }
            else
            {
                error = "Open 시험 Fail!";
                bResult = false;
            }
            value = move.ToString();

            return bResult;
        }

        private int MotorReverseTestLIN(LINTestModule ltm, int duration, ref string value, ref string error)
        {
            int ac2 = 0;
            motorTester.ResetCounter();
            Thread.Sleep(100);

            // Same wait for input 0 as the CAN path, but pulsing the LIN manual open for 20 ms
            // every 520 ms; there is no limit on tries.
            while (true)
            {
                if (ReadGPIO("0") == "1")
                {
                    break;
                }
                 
                ltm.ManualOpen(true, ref error);
                Thread.Sleep(20);
                ltm.ManualOpen(false, ref error);
                Thread.Sleep(500);
            }
            SetAP(true);
              
            Thread.Sleep(2000);
            int move0 = motorTester.ReadPosition();
            ltm.ManualClose(true, ref error);
            DisplayText(error, true);
            Thread.Sleep(1000);
            ltm.ManualClose(false, ref error);
            DisplayText(error, true);
            Thread.Sleep(500);

            ltm.ManualOpen(true, ref error);
            Thread.Sleep(20);
            ltm.ManualClose(false, ref error);

            Thread.Sleep(500);
            SetAP(false);
            Thread.Sleep(2000);
             
            DisplayText("영점 설정 후 Open 지속시간 : " + duration.ToString(), true);
            ltm.ManualOpen(true, ref error);
            DisplayText(error, true);
            Thread.Sleep(duration);
            ltm.ManualOpen(false, ref error);
            DisplayText(error, true);

            Thread.Sleep(500);
            while (true)
            {
                if (ReadGPIO("0") == "1")
                {
                    break;
                }
                ltm.ManualOpen(true, ref error);
                Thread.Sleep(20);
                ltm.ManualOpen(false, ref error);
                Thread.Sleep(500);
             }
            SetAP(true);
             
            Thread.Sleep(2000);

            motorTester.ReadPosition();
            // Auto close is held for 1 s; the counter is read right after it starts and right
            // after it stops (move1_2).
            ltm.AutoClose(true, ref error);
            int move1_1 = motorTester.ReadPosition();
            DisplayText("ac1 = " + move1_1.ToString(), true);

            Thread.Sleep(1000);
            ltm.AutoClose(false, ref error);
            int move1_2 = motorTester.ReadPosition();
            DisplayText("ac2 = " + move1_2.ToString(), true);

            ltm.ManualClose(true, ref error);
            DisplayText(error, true);
            Thread.Sleep(1000);
            ltm.ManualClose(false, ref error);
            Thread.Sleep(500);
            DisplayText(error, true);

            int move3 = motorTester.ReadPosition();
            DisplayText("ac3 = " + move3.ToString(), true); ;

            // Only the last step counts: the position after the 1 s manual close minus move1_2.
            // Example: move1_2 800 and move3 815 give 15.
            ac2 = move3 - move1_2;
            value = ac2.ToString();
            ltm.ManualOpen(true, ref error);
            DisplayText(error, true);
            Thread.Sleep(20);
            ltm.ManualOpen(false, ref error);
            DisplayText(error, true);

            Thread.Sleep(1000);
            SetAP(false);
            Thread.Sleep(500);

            return ac2;
        }

        private bool PowerSupplyOn(bool on)
        {
            // Reopens the port if it was closed, this time with CR LF as terminator; returns false
            // only when that reopen fails, and the callers here ignore the return value.
            if (!powersupplyComm.IsOpen())
            {
                Thread.Sleep(200);
                powersupplyComm.Connect(config.PSPort, 9600, "\r\n", 1000);
                if (!powersupplyComm.IsOpen())
                {
                    DisplayText("Failed to open " + config.PSPort, true);
                    return false;
                }
            }

            // Each switch is followed by 500 ms before returning.
            if (on)
            {
                powersupplyComm.Send("OUTP ON\n");
                Thread.Sleep(500);

                DisplayText("Power on", true);
            }
            else
            {
                powersupplyComm.Send("OUTP OFF\n");
                Thread.Sleep(500);

                DisplayText("Power off", true);
            }
            
            return true;
        }

        public bool ReadDBInfo()
        {
            if (System.IO.File.Exists(dbInfoFile))
            {
                XmlDocument xmlDoc = new XmlDocument();

                try
                {
                    xmlDoc.Load(dbInfoFile);

                    XmlNode xmlNode = xmlDoc.SelectSingleNode("/DBInfo");

                    if (xmlNode != null)
                    {
                        // Addr, User and Pwd are required under /DBInfo; DBName is optional.
                        if((xmlNode["Addr"] == null) || (xmlNode["User"] == null) || (xmlNode["Pwd"] == null))
                        {
                            return false;
                        }
                        dbConf.IP = xmlNode["Addr"].InnerText;
                        dbConf.UserID = xmlNode["User"].InnerText;
                        dbConf.Pwd = xmlNode["Pwd"].InnerText;
                        if (xmlNode["DBName"] != null)
                        {
                            dbConf.DBName = xmlNode["DBName"].InnerText;
                        }
                        else
                        {
                            // A placeholder is stored when DBName is missing, so the name is never
                            // empty after a successful read.
                            dbConf.DBName = "    ***   ";
                        }
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    BkLogger.Logger.Instance.Error("MainWindow:ReadDBInfo : " + ex.Message + " ---" + dbInfoFile);
                    return false;
                }
            }

            // A missing file or a missing root node both return false.
            return false;
        }

        public Config ReadConfig(ref string error)
        {
            // Returns null with error set when the file is missing or deserialization fails;
            // callers treat null as failure.
            Config cfg = null;
            if (System.IO.File.Exists(ConfigFile))
            {
                try
                {
                    using (StreamReader reader = new StreamReader(ConfigFile))
                    {
                        XmlSerializer deserializer = new XmlSerializer(typeof(Config));
                        cfg = (Config)deserializer.Deserialize(reader);

                        BkLogger.Logger.Instance.Debug("tester number : " + cfg.TesterNumber);
                        BkLogger.Logger.Instance.Debug("power supply : " + cfg.PSPort);
                        BkLogger.Logger.Instance.Debug("GPIO : " + cfg.GPIOPort);
                        BkLogger.Logger.Instance.Debug("counter : " + cfg.CounterPort);
                        BkLogger.Logger.Instance.Debug("CAN channel : " + cfg.CANChannel.ToString());
                        BkLogger.Logger.Instance.Debug("useDB : " + cfg.UseDB.ToString());
                        BkLogger.Logger.Instance.Debug("usePLC : " + cfg.UsePLC.ToString());
                        BkLogger.Logger.Instance.Debug("UseHwEnable : " + cfg.UseHwEnable.ToString());
                    }
                }
                catch (Exception ex)
                {
                    error = "Failed to read config.";
                    BkLogger.Logger.Instance.Warn(error + ex.Message);
                    return cfg;
                }
            }
            else
            {
                error = "Config file could not be found!";
                BkLogger.Logger.Instance.Warn(error);
                return cfg;
            }

            return cfg;
        }

        public bool ReadPLCInterface(ref string error)
        {
            // The file name includes TesterNumber; for tester "3" it is Config\PLCInterface3.xml.
            string plcInterfaceFile = System.Environment.CurrentDirectory + "\\Config\\PLCInterface" + config.TesterNumber + ".xml";
            if (System.IO.File.Exists(plcInterfaceFile))
            {
                XmlDocument xmlDoc = new XmlDocument();

                try
                {
                    xmlDoc.Load(plcInterfaceFile);

                    XmlNode xmlNode = xmlDoc.SelectSingleNode("/PLCInterface");

                    // A missing root or element makes InnerText throw a NullReferenceException,
                    // caught below, so every element read here is required.
                    plcInterface.START = (xmlNode["START"]).InnerText;
                    plcInterface.DONE = (xmlNode["DONE"]).InnerText;
                    plcInterface.BARCODE = (xmlNode["BARCODE"]).InnerText;
                    plcInterface.READY = (xmlNode["READY"]).InnerText;
                    plcInterface.COMPLETE = (xmlNode["COMPLETE"]).InnerText;
                    plcInterface.OK = (xmlNode["OK"]).InnerText;
                    plcInterface.NG = (xmlNode["NG"]).InnerText;
                    plcInterface.MODELID = (xmlNode["MODELID"]).InnerText;
                    // MODELINFO1 to MODELINFO8 fill indexes 0 to 7, which FetchModelName reaches
                    // with the 1-based model id.
                    for(int i=0; i<8; i++)
                    {
                        plcInterface.MODELINFO[i] = (xmlNode["MODELINFO" + (i+1).ToString()]).InnerText;
                    }
                }
                catch (Exception ex)
                {
                    error = "PLC Interface 를 확인하십시오.";
                    BkLogger.Logger.Instance.Warn(ex.Message);
                    return false;
                }
            }
            else
            {
                error = "PLC Interface 설정 파일이 없습니다.";
                BkLogger.Logger.Instance.Warn(error + " : " + plcInterfaceFile);
                return false;
            }
            return true;
        }

        public bool SaveToDB(bool testResult, ref string errorMsg)
        {
            bool bResult = false;
            BkLogger.Logger.Instance.Info("Save to DB ... ");

            string connectionInfo = String.Format("server = {0},1433; uid = {1}; pwd = {2}; database = {3}", dbConf.IP, dbConf.UserID, dbConf.Pwd, dbConf.DBName);
            SqlConnection sqlConnection = new SqlConnection();
            sqlConnection.ConnectionString = connectionInfo;
            try
            {
                sqlConnection.Open();
            }
            catch (Exception)
            {
                errorMsg = "Failed to open DB!";
                BkLogger.Logger.Instance.Error("DB connecting error : " + dbConf.IP + ", " + dbConf.DBName);
                return false;
            }
            if (sqlConnection.State == ConnectionState.Open)
            {
                if (testResult)
                {
                    // measData.result becomes "Y" or "N" and goes into the insert.
                    measData.result = "Y";
                }
                else
                {
                    measData.result = "N";
                }
                BkLogger.Logger.Instance.Debug("insert data ... ");
                if (!InsertDb(sqlConnection, ref errorMsg))
                {
                    BkLogger.Logger.Instance.Error(errorMsg);
                }
                else
                {
                    bResult = true;
                }

                // Closed after the insert and its retries.
                sqlConnection.Close();
            }

            return bResult;
        }

        private bool InsertDb(SqlConnection sqlConnection, ref string errorMsg)
        {
            bool bResult = false;
            SqlCommand sqlCommand = new SqlCommand();
            sqlCommand.Connection = sqlConnection;

            // Parameterized insert of one row; the plant, work centre and machine codes are fixed
            // values set just below.
            sqlCommand.CommandText = "insert into SMD_INTERFACE_SUNROOF_Func(plant_code,work_center_code, work_date, machine_code, barcode_no, result_yn, cellnum) " +
                " values (@param1,@param2,@param3, @param4, @param5, @param6, @param7)";
            measData.plantCode = "1000";
            measData.workCenterCode = "1000";
            measData.machineCode = "EGAM-SUN1-020";

            sqlCommand.Parameters.AddWithValue("@param1", measData.plantCode);
            sqlCommand.Parameters.AddWithValue("@param2", measData.workCenterCode);
            // work_date is formatted as yyyyMMddHHmmss with en-US culture, so its digits and
            // layout do not depend on the PC's regional settings.
            sqlCommand.Parameters.AddWithValue("@param3", DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.CreateSpecificCulture("en-US")));
            sqlCommand.Parameters.AddWithValue("@param4", measData.machineCode);
            sqlCommand.Parameters.AddWithValue("@param5", PcbBarcode);
            sqlCommand.Parameters.AddWithValue("@param6", measData.result);
            sqlCommand.Parameters.AddWithValue("@param7", config.TesterNumber);

            try
            {
                int rowaffected = sqlCommand.ExecuteNonQuery();
                // Success means exactly one affected row; otherwise the same command runs again up
                // to three more times, reopening the connection first if it is no longer open.
                if (rowaffected == 1)
                {
                    bResult = true;
                    BkLogger.Logger.Instance.Info("DB에 저장 성공");
                    errorMsg = "";
                }
                else
                {
                    BkLogger.Logger.Instance.Warn("execute returned " + rowaffected.ToString());
                    BkLogger.Logger.Instance.Info("DB 저장 재시도 ...1");
                    if (sqlCommand.Connection.State != ConnectionState.Open)
                    {
                        BkLogger.Logger.Instance.Info("DB를 재연결합니다.");
                        sqlConnection.Open();
                    }
                    rowaffected = sqlCommand.ExecuteNonQuery();
                    BkLogger.Logger.Instance.Info("DB 저장 재시도 결과 : " + rowaffected.ToString());
                    if (rowaffected == 1)
                    {
                        bResult = true;
                    }
                    else
                    {
                        BkLogger.Logger.Instance.Info("DB 저장 재시도 ...2");
                        BkLogger.Logger.Instance.Warn("execute returned " + rowaffected.ToString());
                        if (sqlCommand.Connection.State != ConnectionState.Open)
                        {
                            BkLogger.Logger.Instance.Info("DB를 재연결합니다.");
                            sqlConnection.Open();
                        }
                        rowaffected = sqlCommand.ExecuteNonQuery();
                        BkLogger.Logger.Instance.Info("DB 저장 재시도 결과 : " + rowaffected.ToString());
                        if (rowaffected == 1)
                        {
                            bResult = true;
                        }
                        else
                        {
                            BkLogger.Logger.Instance.Info("DB 저장 재시도 ...3");
                            BkLogger.Logger.Instance.Warn("execute returned " + rowaffected.ToString());
                            if (sqlCommand.Connection.State != ConnectionState.Open)
                            {
                                BkLogger.Logger.Instance.Info("DB를 재연결합니다.");
                                sqlConnection.Open();
                            }
                            rowaffected = sqlCommand.ExecuteNonQuery();
                            BkLogger.Logger.Instance.Info("DB 저장 재시도 결과 : " + rowaffected.ToString());
                            if (rowaffected == 1)
                            {
                                bResult = true;
                            }
                            else
                            {
                                errorMsg = "D/B Uploading is failed!";
                                bResult = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception on any attempt ends the retries and returns false with this
                // message.
                errorMsg = "Failed to get data from DB. \r\nPlease check DB table or fields. " + ex.Message;
                BkLogger.Logger.Instance.Error("DB execute error : " + sqlCommand.CommandText);
            }

            return bResult;
        }

        /// <summary>
        /// DB 에 결과 저장
        /// </summary>
        /// <param name="sqlConnection"></param>
        /// <param name="ScannedQR"></param>
        /// <param name="qrScanResult"></param>
        /// <param name="markingResult"></param>
        /// <param name="error_code"></param>
        /// <param name="errorMsg"></param>
        private bool UpdateDb(SqlConnection sqlConnection, string ScannedQR, string qrScanResult, string markingResult, string error_code, ref string errorMsg)
        {
            return false;
        }

        private void SaveLog(string serial, bool result)
        {
            string logResult = "";
            CreateDir(System.Environment.CurrentDirectory + "\\Log");

            //file name changed to only date
            string logfile = System.Environment.CurrentDirectory + "\\Log\\" + DateTime.Now.ToString("yyyyMMdd") + ".csv";
            // The header is written once, when the day's file is first created.
            if (!File.Exists(logfile))
            {
                using (StreamWriter write = new StreamWriter(logfile, true, Encoding.UTF8))
                {
                    string header = "Time, PCB Barcode, S/N, Result";
                    write.WriteLine(header);
                }
            }

            if (result)
            {
                logResult = "PASS";
            }
            else
            {
                logResult = "FAIL";
            }
            // Up to three append attempts; the break inside using leaves the loop after a
            // successful write, and the using still closes the file.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(logfile, true))
                    {
                        string wStr = DateTime.Now.ToString("HH:mm:ss") + "," + PcbBarcode + "," + serial + "," + logResult;
                        sw.WriteLine(wStr);
                        break;
                    }
                }
                catch (Exception)
                {
                    BkLogger.Logger.Instance.Warn("Log 저장 실패! 재시도합니다.");
                }
            }
        }

        private bool CreateDir(string path)
        {
            // Same behaviour as CreateDirectory: parents are created too and the result is always
            // true.
            DirectoryInfo di = new DirectoryInfo(path);
            if (!di.Exists)
            {
                di.Create();
                di = new DirectoryInfo(path);
            }

            return true;
        }

        private void SetAP(bool bHigh)
        {
            // Stale replies are dropped first so they do not show up in the next ReadExisting.
            gpioHandler.DiscardInBuffer();
            if (bHigh)
            {
                gpioHandler.Send("gpio set 4\r");
                Thread.Sleep(500);
                gpioHandler.Send("gpio clear 3\r");
            }
            else
            {
                gpioHandler.Send("gpio set 3\r");
                Thread.Sleep(500);
                gpioHandler.Send("gpio clear 4\r");
            }
            // Only the output buffer is flushed afterwards; replies to these commands stay in the
            // input buffer.
            gpioHandler.DiscardOutBuffer();
        }

        private string SetGPIO(string number, bool bOn)
        {
            string msg = "";

            // bOn true sends "gpio clear" and false sends "gpio set", so on means the line is
            // cleared.
            if (bOn)
            {
                gpioHandler.Send("gpio clear " + number + "\r");
            }
            else
            {
                gpioHandler.Send("gpio set " + number + "\r");
            }
            // The reply after 50 ms is returned and logged; MainTest treats an empty reply as a
            // reason to resend.
            Thread.Sleep(50);
            msg = gpioHandler.ReadExisting();
            BkLogger.Logger.Instance.Debug(msg);
            return msg;
        }

        private string ReadGPIO(string number)
        {
            string result = "";
            // A closed port returns "" at once, which the wait loops read as not "1".
            if (!gpioHandler.IsOpen())
            {
                return "";
            }
            // Always three reads of about 520 ms each, and only the last one is returned.
            for (int n = 0; n < 3; n++)
            {
                gpioHandler.Send("gpio read " + number + "\r");
                Thread.Sleep(20);
                result = gpioHandler.ReadExisting();
                BkLogger.Logger.Instance.Debug(result);
                if (result != null)
                {
                    // Takes the single character 13 positions after the echoed "gpio read 0" text;
                    // a reply shorter than that gives "".
                    int index = result.IndexOf("gpio read 0");
                    // The search text names input 0, and every call in this file reads input 0;
                    // when the text is not found, index is -1 and the character at position 12 is
                    // taken.
                    result = result.Length > index + 13 ? result.Substring(index + 13, 1) : "";
                    BkLogger.Logger.Instance.Debug(result);
                }
                Thread.Sleep(500);
            }

            return result;
        }

        private void SetAdmin_Click(object sender, RoutedEventArgs e)
        {
            // Checking asks for a login; on success the handler checkbox and config button become
            // usable, and on cancel the box is unchecked again.
            if (SetAdmin.IsChecked == true)
            {
                LoginForm loginPopup = new LoginForm();
                if (loginPopup.ShowDialog() == true)
                {
                    cmbUseHandler.IsEnabled = true;
                    SetConfig.IsEnabled = true;
                }
                else
                {
                    SetAdmin.IsChecked = false;
                }
            }
            else
            {
                cmbUseHandler.IsEnabled = false;
                SetConfig.IsEnabled = false;
            }
        }

        private void SetAdmin_Changed(object sender, RoutedEventArgs e)
        {
            // Unchecking disables the handler checkbox and config button.
            if (SetAdmin.IsChecked == true)
            {

            }
            else
            {
                cmbUseHandler.IsEnabled = false;
                SetConfig.IsEnabled = false;
            }
        }

        private void cmbUseHandler_Click(object sender, RoutedEventArgs e)
        {
            if (cmbUseHandler.IsChecked == true)
            {
                string error = "";
                // Same connect sequence as startup: three tries on station 1, then OK, NG and
                // COMPLETE cleared and READY set to 6.
                if (ReadPLCInterface(ref error))
                {
                    DisplayText("PLC 에 연결중입니다..", true);
                    int number = Int32.Parse(config.TesterNumber);
                    int station = 1;
                    bool bOpen;
                    bOpen = PLCOpen(station);
                    if (!bOpen)
                    {
                        bOpen = PLCOpen(station);
                        if (!bOpen)
                        {
                            bOpen = PLCOpen(station);
                            if (!bOpen)
                            {
                                MessageBox.Show("PLC 연결 실패! 네트워크를 확인하세요.");
                            }
                        }
                    }
                    if (bOpen)
                    {
                        DisplayText("PLC connected.", true);
                        actUtlType.SetDevice(plcInterface.OK, 0);
                        actUtlType.SetDevice(plcInterface.NG, 0);
                        actUtlType.SetDevice(plcInterface.COMPLETE, 0);
                        actUtlType.SetDevice(plcInterface.READY, 6);
                        btnStart.IsEnabled = false;
                        cmbModel.IsEnabled = false;
                    }
                }
                else
                {
                    // An unreadable interface file ends the process here too.
                    MessageBox.Show(error);
                    Environment.Exit(0);
                }

                // Start and the model list are disabled even when the PLC open failed.
                btnStart.IsEnabled = false;
                cmbModel.IsEnabled = false;
            }
            else
            {
                // Stops the polling loop and closes the link, then waits 500 ms before enabling
                // manual start.
                PLCClose();
                Thread.Sleep(500);
                btnStart.IsEnabled = true;
                cmbModel.IsEnabled = true;
            }

            // Copies the checkbox state into config; SaveConfig writes the checkbox state on exit.
            config.UsePLC = (bool)cmbUseHandler.IsChecked;
        }

        public void SaveConfig()
        {
            // Writes the current settings to Config.xml when the window closes, with UsePLC taken
            // from the checkbox.
            XDocument writerXML = new XDocument();
            XElement config_element = new XElement("Config",
                new XElement("TesterNumber", config.TesterNumber),
                new XElement("PSPort", config.PSPort),
                new XElement("GPIOPort", config.GPIOPort),
                new XElement("CounterPort", config.CounterPort),
                new XElement("CANChannel", config.CANChannel),
                new XElement("UseDB", config.UseDB),
                new XElement("UsePLC", cmbUseHandler.IsChecked),
                new XElement("UseHwEnable", config.UseHwEnable)
            );

            writerXML.Add(config_element);
            writerXML.Save(ConfigFile);
        }
        
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The power supply closes outside the try; inside it, an exception from one close
            // skips the ones after it. The config is saved afterwards.
            powersupplyComm.Close();
            try
            {
                PLCClose();
                gpioHandler.Close();
                motorTester.Close();
            }
            catch (Exception) { }
            SaveConfig();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                // Resize border thickness so there isn't a white frame around the edges, because the user can't interact with the application
                MainWindowBorder.BorderThickness = new Thickness(8);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                MainWindowBorder.BorderThickness = new Thickness(0);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }

        #region WindowStateFlow
        /*******************************************************************************************
         ******************* Code for when Maximize/Restore/Minimize/Close buttons are pressed *****
         *******************************************************************************************/
        // The following code tells the SystemCommands class which actions should be performed each event.
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Every window command is always allowed.
            e.CanExecute = true;
        }
        private void CommandBinding_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandBinding_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        #endregion

        /// <summary>
        /// Raised by the CloseMotor button; it runs the close test directly on the UI thread, which
        /// blocks for several seconds.
        /// </summary>
        private void CloseMotor_Click(object sender, RoutedEventArgs e)
        {
            // Runs on the UI thread: power on, MotorCloseTest, power off; the measured change is
            // shown and the pass result is not.
            PowerSupplyOn(true);
            Thread.Sleep(500);

            string msg = ""; string value = "";
            MotorCloseTest(ref value, ref msg);
            DisplayText("value = " + value, true);

            PowerSupplyOn(false);
        }

        private void OpenMotor_Click(object sender, RoutedEventArgs e)
        {
            // Runs on the UI thread: power on, one 20 ms pulse on GPIO 7, power off; no position
            // is read.
            PowerSupplyOn(true);
            Thread.Sleep(500);

            SetGPIO("7", true);
            Thread.Sleep(20);
            SetGPIO("7", false);
            Thread.Sleep(500);

            PowerSupplyOn(false);
        }
    }
}
