/*
 * Plain data holders: tester settings with port names and feature switches, and a model's
 * descriptive fields, with no logic of their own.
 */
namespace MelveDex
{
    public class Config
    {
        public string TesterNumber;
        public int CANChannel;
        public string PSPort;
        public string CounterPort;
        public string GPIOPort;
        public bool UsePLC;
        public bool UseHwEnable;
        public bool UseDB;
    }

    public class ModelInfo
    {
        public string NAME;
        public string Car;
        public string Type;
        public string Class;
        public string Binary;
    }
}
