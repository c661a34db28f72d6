/*
 * Public string fields for model data, with an eight-slot info array, plus start, done, barcode
 * and status values.
 */
namespace MelveDex
{
    public class PLCInterface
    {
        public string MODELID;
        public string[] MODELINFO = new string[8];

        public string START;
        public string DONE;

        public string BARCODE;

        public string READY;
        public string COMPLETE;
        public string OK;
        public string NG;
    }
}
