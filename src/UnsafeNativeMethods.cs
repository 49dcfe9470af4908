using System.Diagnostics;

namespace BrivoZo
{
    /// <summary>
    /// The high-resolution counter HiResTimer asks for, over Stopwatch: on Windows Stopwatch reads
    /// QueryPerformanceCounter itself, elsewhere the system's monotonic clock.
    /// </summary>
    internal static class UnsafeNativeMethods
    {
        public static bool QueryPerformanceFrequency(out long frequency)
        {
            frequency = Stopwatch.Frequency;
            return Stopwatch.IsHighResolution;
        }

        public static bool QueryPerformanceCounter(out long count)
        {
            count = Stopwatch.GetTimestamp();
            return true;
        }
    }
}
