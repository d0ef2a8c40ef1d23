/*
 * Mutable result holder with an exit code, a timeout flag, output and error text, and a truncation
 * flag for each text.
 */
using System.Collections.Concurrent;

namespace StartScreen.Helpers
{
    internal sealed class OwnedProcessResult
    {
        public int ExitCode { get; set; }
        public bool TimedOut { get; set; }
        public string Output { get; set; }
        public string Error { get; set; }
        public bool OutputTruncated { get; set; }
        public bool ErrorTruncated { get; set; }
    }
}
