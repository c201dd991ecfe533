// Stand-in for vvvv (beta), the host program: its logging interface (VVVV.Core.Logging).
namespace VVVV.Core.Logging
{
    /// <summary>
    /// Ordered from the most to the least verbose; Debug.cs compares levels in this order.
    /// </summary>
    public enum LogType
    {
        Debug,
        Message,
        Warning,
        Error,
    }

    public interface ILogger
    {
        void Log(LogType logType, string message);
    }
}
