/*
 * Wraps the Windows kernel Beep function for native calls.
 */
#pragma warning disable CS1591
using System.Runtime.InteropServices;

namespace BrivoZo.Sprockets;

/// <summary>
/// For Windows implementations
/// </summary>
internal static class UnsafeNativeMethods
{
    /// <summary>
    /// Frequency is in hertz and duration in milliseconds; it returns false when the call fails.
    /// </summary>
    [DllImport("Kernel32.dll")]
    public static extern bool Beep(int dwFreq, int dwDuration);
};
