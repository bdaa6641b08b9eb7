/*
 * Forwards text to the shared LogConsumer instance's Write method.
 */
using LogConsumer;

namespace ZGuiLib
{
    internal static class ZGlobal
    {
        public static void Log(string str)
        {
            LogConsumer.LogConsumer.Instance.Write(str);
        }
    }
}
