// Stands in for the outside logging library: only the members that the feedback library calls.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Google.Play.Games.Logging
{
    /// <summary>
    /// Writes one line per call, with the level and the class name, to standard error.
    /// </summary>
    public class Logger
    {
        private readonly string _name;

        private Logger(string name)
        {
            _name = name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger ForEnclosingType()
        {
            return new Logger(new StackFrame(1).GetMethod().DeclaringType.Name);
        }

        public static void Flush()
        {
            Console.Error.Flush();
        }

        public void Info(params string[] messages) => Write("INFO", messages);

        public void Warn(params string[] messages) => Write("WARN", messages);

        public void Error(params string[] messages) => Write("ERROR", messages);

        private void Write(string level, string[] messages)
        {
            Console.Error.WriteLine($"{level} {_name}: {string.Join(" ", messages)}");
        }
    }

    /// <summary>
    /// Replaces e-mail addresses and IPv4 addresses with a marker.
    /// </summary>
    public class PiiRedactor
    {
        public const string Marker = "<redacted>";

        private static readonly Regex Pii = new Regex(
            @"[\w.%+-]+@[\w-]+(\.[\w-]+)+|\b(25[0-5]|2[0-4]\d|1?\d?\d)(\.(25[0-5]|2[0-4]\d|1?\d?\d)){3}\b");

        public string RedactLogFile(string logFile)
        {
            return Pii.Replace(logFile, Marker);
        }
    }
}
