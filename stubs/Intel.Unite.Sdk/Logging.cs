// Stand-in for the Intel Unite SDK's logging: each entry is one line on the console.
using System;

namespace Intel.Unite.Common.Logging
{
    public enum LogLevel
    {
        Debug,
        Verbose,
        Info,
        Warning
    }

    public class LogManager
    {
        public void LogMessage(LogLevel logLevel, string className, string message)
        {
            Console.WriteLine($"{logLevel} {className}: {message}");
        }

        public void LogException(string className, string message, Exception exception)
        {
            Console.WriteLine($"Error {className}: {message} {exception.GetType().Name}: {exception.Message}");
        }
    }
}
