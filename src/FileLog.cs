using System;
using BepInEx.Logging;

namespace HerdBellMod
{
    // Writes a line straight to BepInEx's disk log listener, so it ends up in the log file
    // without going to the other listeners.
    //
    // If there is no disk listener, the line falls back to the source's normal Debug
    // output - which only shows with BepInEx debug logging switched on, but never throws.
    internal static class FileLog
    {
        private static ILogListener s_disk;
        private static bool s_looked;

        internal static void Info(ManualLogSource src, string msg)
        {
            try
            {
                // The search runs only once; a disk listener added later is never picked up.
                if (!s_looked)
                {
                    s_looked = true;
                    foreach (ILogListener listener in Logger.Listeners)
                    {
                        if (listener is DiskLogListener)
                        {
                            s_disk = listener;
                            break;
                        }
                    }
                }

                if (s_disk != null)
                {
                    // Only the disk listener gets the event, so the console and other listeners do
                    // not show it.
                    s_disk.LogEvent(src, new LogEventArgs(msg, LogLevel.Info, src));
                    return;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (src != null)
                {
                    src.LogDebug(msg);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
