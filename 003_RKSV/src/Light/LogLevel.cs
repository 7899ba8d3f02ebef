/*
 * Logging verbosity levels numbered 0 to 3, with Nothing as zero.
 */
namespace RKSV.Light
{
    public enum LogLevel
    {
        Nothing = 0,
        Exceptions = 1,
        AllErrors = 2,
        DebugOutput = 3
    }

}
