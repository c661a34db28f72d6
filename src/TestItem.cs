using System.Windows.Media;

namespace MelveDex
{
    /// <summary>
    /// One row of the test list; Brush colours the row in the WPF view.
    /// </summary>
    public class TestItem
    {
        public int Num { get; set; }
        public bool bUse { get; set; }
        public string Item { get; set; }
        /// <summary>
        /// LimitL and LimitH are the exclusive min and max bounds for the measured value.
        /// </summary>
        public int LimitL { get; set; } //min
        public int LimitH { get; set; } //max
        public int Duration { get; set; }
        public string Measured { get; set; }
        public string Result { get; set; }
        public string Elapsed { get; set; }
        public SolidColorBrush Brush { get; set; }
    }
}
