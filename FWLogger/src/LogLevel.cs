/*
 * Defines the logger's severity levels; each nonzero value is a distinct power of two.
 */
namespace FWLogger
{
    /// <summary>
    /// Specify LogLevel
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Zero, so also the default value of an unassigned LogLevel.
        /// </summary>
        Disabled = 0,
        Error = 1,
        Warning = 2,
        Info = 4,
        Debug = 8,
        Trace = 16,
        Performance = 32
    }
}
