// Stand-in for SimHub's log: each entry is one line on the console.
using System;

namespace SimHub.Logging
{
    public static class Current
    {
        public static void Info(string message) => Console.WriteLine("INFO  " + message);

        public static void Warn(string message) => Console.WriteLine("WARN  " + message);

        public static void Error(string message, Exception exception) => Console.WriteLine("ERROR " + message + ": " + exception);
    }
}
