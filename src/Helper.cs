/*
 * Timestamps a message, prints it, and appends it as a line to a fixed log file.
 */
using System;
using System.IO;

namespace ws
{
    internal class Helper
    {
        public static void wsLog(string text)
        {
            text = DateTime.Now.ToString("dd/MM/yy HH:mm:ss") + ": " + text;
            Console.WriteLine(text);
            File.AppendAllText("C:\\temp\\ws.log", text + "\r\n");
        }
    }
}
