/*
 * Writes lines to the console: WritePlain prints the text as given, WriteLine prefixes a local
 * HH:mm:ss time, and WriteError writes the same form with ERROR: to standard error.
 */
using System;

namespace Holo
{
    /// <summary>
    /// Console output.
    /// </summary>
    public static class Out
    {
        public static void WritePlain(string text) { Console.WriteLine(text); }
        public static void WriteLine(string text) { Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text); }
        public static void WriteError(string text) { Console.Error.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] ERROR: " + text); }
    }
}
