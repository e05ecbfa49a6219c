// Stand-in for the host platform the plug-ins run on (not that platform): the log (kept in memory).
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Log
{
    public static partial class Logger
    {
        public static List<string> Entries { get; } = new List<string>();

        public static void Error(string module, string message, Exception ex)
        {
            Entries.Add("Error " + module + ": " + message + (ex == null ? "" : " (" + ex.Message + ")"));
        }

        public static void Info(string module, string message) { Entries.Add("Info " + module + ": " + message); }
    }
}
