using System;

namespace IxmeZo.Utility.SnfsCommonUtil
{
    /// <summary>
    /// Writes the library's messages, one line per call, to standard error: the logger's name,
    /// the severity and the message.
    /// </summary>
    public class Logger
    {
        public enum EventSeverity
        {
            EventError,
            EventInformation
        }

        private string m_name;

        public Logger(string name)
        {
            m_name = name;
        }

        // Every failure in the library is logged through this overload.
        public void Write(string message)
        {
            Write(message, EventSeverity.EventError);
        }

        public void Write(string message, EventSeverity severity)
        {
            Console.Error.WriteLine(m_name + " " + severity + ": " + message);
        }
    }
}
