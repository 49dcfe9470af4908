namespace BrivoZo
{
    /// <summary>
    /// Hi resolution timer for binding to appropriate function calls under different OSes
    /// </summary>
    public class HiResTimer
    {
        /// <summary>
        /// Set only when the native frequency query succeeds; it decides which clock Value reads.
        /// </summary>
        private bool isPerfCounterSupported = false;
        private long frequency;

        public HiResTimer()
        {
            // Query the high-resolution timer only if it is supported.
            // A returned frequency of 1000 typically indicates that it is not
            // supported and is emulated by the OS using the same value that is
            // returned by Environment.TickCount.
            // A return value of 0 indicates that the performance counter is not
            // supported.
            if (UnsafeNativeMethods.QueryPerformanceFrequency(out frequency))
            {
                // Frequency is ticks per second; elapsed seconds equal the difference of two Value
                // readings divided by Frequency.
                isPerfCounterSupported = true;
            }
            else
            {
                // Performance counter is not supported, use the older timer
                frequency = 1000;
            }
        }

        public long Frequency
        {
            get
            {
                return frequency;
            }
        }

        /// <summary>
        /// Get the current value of the timer.
        /// </summary>
        public long Value
        {
            get
            {
                // Use the high-resolution counter if supported and use the Ticks
                // property for the older timer.
                if (isPerfCounterSupported)
                {
                    long tmp = 0;

                    UnsafeNativeMethods.QueryPerformanceCounter(out tmp);
                    return tmp;
                }
                else
                {
                    // TickCount counts milliseconds and wraps to negative after about 24.9 days,
                    // which matches the frequency of 1000.
                    return Environment.TickCount;
                }

            }
        }
    }
}
