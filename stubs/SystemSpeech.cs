// Stand-in for Microsoft's System.Speech (SAPI text to speech), which mono lacks: it replaces the
// System.Speech package DLL. It holds only what the project calls (LiquidSound.cs's Voice):
// SpeechSynthesizer.GetInstalledVoices/SelectVoice/Speak/SpeakAsync/Volume/
// SetOutputToDefaultAudioDevice, InstalledVoice.VoiceInfo and VoiceInfo.Name.
// The text is spoken by Debian's espeak-ng (run as a process) into a temporary WAV file, which is
// played on the default audio device through NAudio's WaveOutEvent, that is stubs/winmm's
// libwinmm.so: it appends the speech to the WAV file named by the environment variable
// BRIVOZO_AUDIO_OUT, or plays it to nothing when that is not set. Voice names are espeak-ng's
// language names ("en-us", "de", "fr", ...).

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

// Imported by BasicInterpreter.Compiler.cs; nothing in it is used.
namespace System.Speech.AudioFormat { }

namespace System.Speech.Synthesis
{
    public sealed class VoiceInfo
    {
        internal VoiceInfo(string name) { Name = name; }

        public string Name { get; }
    }

    public sealed class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo voiceInfo) { VoiceInfo = voiceInfo; }

        public VoiceInfo VoiceInfo { get; }
    }

    public sealed class SpeechSynthesizer
    {
        private readonly object queueLock = new object();
        // Texts are spoken one after another, in the order Speak and SpeakAsync were called.
        private Task queue = Task.FromResult(0);
        private string voice;

        /// <summary>
        /// 0 to 100, passed to espeak-ng as its amplitude (100 is espeak-ng's normal level).
        /// </summary>
        public int Volume { get; set; } = 100;

        /// <summary>
        /// The default audio device is the only output there is: nothing to switch.
        /// </summary>
        public void SetOutputToDefaultAudioDevice() { }

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            // After a heading line, each line reads "Pty Language Age/Gender VoiceName File ...".
            List<InstalledVoice> voices = [];
            foreach (string line in espeak("--voices", null).Split('\n').Skip(1))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 1)
                {
                    voices.Add(new InstalledVoice(new VoiceInfo(fields[1])));
                }
            }
            return voices.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            if (!GetInstalledVoices().Any(installed => installed.VoiceInfo.Name == name))
            {
                throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
            }
            voice = name;
        }

        /// <summary>
        /// Returns when the text has been spoken, after any texts queued before it.
        /// </summary>
        public void Speak(string textToSpeak)
        {
            enqueue(textToSpeak).GetAwaiter().GetResult();
        }

        public void SpeakAsync(string textToSpeak)
        {
            enqueue(textToSpeak);
        }

        private Task enqueue(string text)
        {
            string selected = voice;
            int volume = Volume;
            lock (queueLock)
            {
                queue = queue.ContinueWith(_ => say(text, selected, volume), TaskScheduler.Default);
                return queue;
            }
        }

        private static void say(string text, string voice, int volume)
        {
            string file = Path.GetTempFileName();
            try
            {
                espeak((voice == null ? "" : "-v " + voice + " ") + "-a " + volume + " -w \"" + file + "\" --stdin", text);
                using (WaveFileReader reader = new WaveFileReader(file))
                using (WaveOutEvent device = new WaveOutEvent())
                {
                    device.Init(reader);
                    device.Play();
                    // Polled: WaveOutEvent's PlaybackStopped may be posted to the caller's UI thread.
                    while (device.PlaybackState == PlaybackState.Playing)
                    {
                        Thread.Sleep(10);
                    }
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static string espeak(string arguments, string input)
        {
            ProcessStartInfo info = new ProcessStartInfo("espeak-ng", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = input != null,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(info))
            {
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    process.StandardInput.Close();
                }
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
