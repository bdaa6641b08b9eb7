using System.Text;

namespace DebugService
{
    /// <summary>
    /// Forwards messages to the LogConsumer singleton; the *Output calls put their level in front.
    /// </summary>
    internal static class DebugServiceGlobal
    {
        public static void Log(string str)
        {
            LogConsumer.LogConsumer.Instance.Write(str);
        }

        public static void DebugOutput(string str)
        {
            Log("[Debug]" + str);
        }

        public static void InfoOutput(string str)
        {
            Log("[Info]" + str);
        }

        public static void WarningOutput(string str)
        {
            Log("[Warning]" + str);
        }

        public static void ErrorOutput(string str)
        {
            Log("[Error]" + str);
        }

        /// <summary>
        /// The description followed by the first length bytes in hex, e.g. "Reset: 00 4C 6F".
        /// </summary>
        public static string GetDatString(string description, byte[] data, int length)
        {
            StringBuilder sb = new StringBuilder(description);
            sb.Append(":");
            for (int i = 0; i < length; i++)
            {
                sb.AppendFormat(" {0:X2}", data[i]);
            }
            return sb.ToString();
        }
    }
}
