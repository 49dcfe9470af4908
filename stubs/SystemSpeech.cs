// Stand-in for System.Speech (System.Speech.Synthesis), the Windows speech API: mono lacks it, and
// the System.Speech package's netstandard2.0 DLL throws PlatformNotSupportedException off Windows.
// It declares only the members this project calls, with System.Speech's names, and speaks through
// Debian's espeak-ng command (package espeak-ng), which plays on the default audio device.

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace System.Speech.AudioFormat
{
}

namespace System.Speech.Synthesis
{
    public class VoiceInfo
    {
        public string Name { get; }
        public string Culture { get; }

        internal VoiceInfo(string name, string culture)
        {
            Name = name;
            Culture = culture;
        }
    }

    public class InstalledVoice
    {
        public VoiceInfo VoiceInfo { get; }

        internal InstalledVoice(VoiceInfo voiceInfo)
        {
            VoiceInfo = voiceInfo;
        }
    }

    public class SpeechSynthesizer : IDisposable
    {
        private string voice = "en";

        /// <summary>0 to 100, as in System.Speech; espeak-ng's amplitude runs 0 to 200 with 100 normal.</summary>
        public int Volume { get; set; } = 100;

        public void SetOutputToDefaultAudioDevice()
        {
        }

        /// <summary>The lines of `espeak-ng --voices`: priority, language, age/gender, name, file.</summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            Process espeak = start("--voices");
            string[] lines = espeak.StandardOutput.ReadToEnd().Split('\n');
            espeak.WaitForExit();
            return lines.Skip(1)
                .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length >= 4)
                .Select(fields => new InstalledVoice(new VoiceInfo(fields[3], fields[1])))
                .ToList().AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            InstalledVoice found = GetInstalledVoices().FirstOrDefault(v => v.VoiceInfo.Name == name);
            if (found == null)
            {
                throw new ArgumentException("Voice not found: " + name);
            }
            voice = found.VoiceInfo.Culture;
        }

        public void Speak(string textToSpeak)
        {
            SpeakAsync(textToSpeak).WaitForExit();
        }

        public Process SpeakAsync(string textToSpeak)
        {
            Process espeak = start($"-v {voice} -a {Volume} --stdin");
            espeak.StandardInput.Write(textToSpeak);
            espeak.StandardInput.Close();
            return espeak;
        }

        public void Dispose()
        {
        }

        private static Process start(string arguments)
        {
            return Process.Start(new ProcessStartInfo("espeak-ng", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
        }
    }
}
