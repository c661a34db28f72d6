// Stand-in for the PLC link of MX Component (ActUtlType), written from this program's calls alone.
// No PLC is attached: Open and Close succeed, and the devices live in a table in memory, where
// GetDevice gives what SetDevice last wrote to that device, 0 before that. On a station with the
// PLC, the vendor's interop assembly replaces this file.
using System.Collections.Generic;

namespace ActUtlTypeLib
{
    public class ActUtlType
    {
        private readonly Dictionary<string, int> devices = new Dictionary<string, int>();

        public int ActLogicalStationNumber { get; set; }

        public int Open()
        {
            return 0;
        }

        public int Close()
        {
            return 0;
        }

        public int GetDevice(string device, out int value)
        {
            lock (devices)
            {
                devices.TryGetValue(device, out value);
            }
            return 0;
        }

        public int SetDevice(string device, int value)
        {
            lock (devices)
            {
                devices[device] = value;
            }
            return 0;
        }
    }
}
