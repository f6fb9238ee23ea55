/*
 * Prints a version line, hides the console window through Win32 calls, and passes the arguments to
 * MessagesClient, whose constructor runs the whole program.
 */
using System;
using System.Runtime.InteropServices;

namespace ws
{
    internal class Program
    {
        /// <summary>
        /// nCmdShow value that hides the window.
        /// </summary>
        private const int SW_HIDE = 0;
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private static void Main(string[] args)
        {
            Console.WriteLine("V 1.0");
            var handle = GetConsoleWindow();
            ShowWindow(handle, SW_HIDE);
            MessagesClient msgClient = new MessagesClient(args);
        }
    }
}
