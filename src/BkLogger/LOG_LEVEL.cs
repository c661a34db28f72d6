/*
 * Log severity levels, each a distinct single-bit value from 1 to 8.
 */
namespace BkLogger
{
    public enum LOG_LEVEL : int
    {
        DEBUG = 1,
        INFO = 2,
        WARN = 4,
        ERROR = 8,
    }
}
