namespace Protocol
{
    using System;

    /// <summary>
    /// Writes one line a message, with its level, to the console.
    /// </summary>
    public static class Log
    {
        public static void Debug(string message)
        {
            Write("Debug", message);
        }

        public static void Info(string message)
        {
            Write("Info", message);
        }

        public static void Error(string message)
        {
            Write("Error", message);
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {message}");
        }
    }
}
