// Stand-in for Sebarf's diagnostics, which no registry serves: the assertion and the logger that
// teltetro calls.
using System;

namespace Sebarf.Diagnostics.Interfaces
{
    public static class Check
    {
        /// <summary>
        /// Throws with the message when the condition is false.
        /// </summary>
        public static void AssertException(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }

    public static class Logger
    {
        public static void WriteDebug(string message)
        {
            Console.Error.WriteLine("debug: " + message);
        }

        public static void WriteInformation(string message)
        {
            Console.Error.WriteLine("info: " + message);
        }
    }
}
