/*
 * Appends each message as one line, prefixed with local time to the second, to a fixed log file in
 * the temp folder.
 */
using System;
using System.IO;

namespace Galvira.Utils
{
    public class ToolsLib
    {
        public static readonly string LogFileName = Path.Combine(Path.GetTempPath(), "mceSkypeListener.log");

        public static void LogStr(string s)
        {
            File.AppendAllText(LogFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s + Environment.NewLine);
        }
    }
}
