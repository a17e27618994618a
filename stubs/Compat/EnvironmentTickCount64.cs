// Stand-in for Environment.TickCount64, which net48 lacks: milliseconds from the Stopwatch clock.
using System.Diagnostics;

namespace System;

internal static class EnvironmentTickCount64
{
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }
}
