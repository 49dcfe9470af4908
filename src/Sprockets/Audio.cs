/*
 * Plays beeps in two ways: the system's stock beep sound, or a tone with a given frequency and
 * duration through a native call.
 */
using NAudio;
using NAudio.Wave;
using NAudio.CoreAudioApi;

using System.Media;

namespace BrivoZo.Sprockets
{
    public static class Audio
    {
        public static void Beep()
        {
            SystemSounds.Beep.Play();
        }

        public static void Beep(int frequency, int duration)
        {
            UnsafeNativeMethods.Beep(frequency, duration);
        }
    }
}
