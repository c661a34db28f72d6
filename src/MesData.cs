/*
 * Mutable record of one result report: machine and part identifiers and version strings, with
 * plant and work center codes defaulting to "1000".
 */
namespace MelveDex
{
    class MesData
    {
        public string result;
        public string machineCode;
        public string serialNo;
        public string LotNo;
        public string PartNo;
        public string SwVer;
        public string HwVer;
        /// <summary>
        /// Blanks the per-unit fields; machineCode, plantCode and workCenterCode keep their values.
        /// </summary>
        public void Clear()
        {
            result = "";
            serialNo = "";
            PartNo = "";
            LotNo = "";
            SwVer = "";
            HwVer = "";
        }
        public string plantCode = "1000";
        public string workCenterCode = "1000";
    }
}
