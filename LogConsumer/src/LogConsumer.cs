using System;

namespace LogConsumer
{
    /// <summary>
    /// Receives the log messages of both libraries; each message is written as one line to
    /// standard error.
    /// </summary>
    public class LogConsumer
    {
        private static readonly LogConsumer _instance = new LogConsumer();

        public static LogConsumer Instance
        {
            get { return _instance; }
        }

        private LogConsumer()
        {
        }

        public void Write(string str)
        {
            Console.Error.WriteLine(str);
        }
    }
}
