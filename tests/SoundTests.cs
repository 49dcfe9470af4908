using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SOUND and VOICE through NAudio and the stand-ins: stubs/winmm's libwinmm.so plays the
    /// buffers and records them in the WAV file that BRIVOZO_AUDIO_OUT names, and
    /// stubs/SystemSpeech.cs has espeak-ng speak into it. The recording runs along the clock from
    /// its first sound, so each test reads what was added after its own start.
    /// </summary>
    [Collection("Program")]
    public class SoundTests
    {
        private static readonly string recording = Path.Combine(Path.GetTempPath(), $"brivozo-audio-{Guid.NewGuid():N}.wav");
        // espeak-ng's format (22,050 Hz, mono, 16 bits): the first sound played sets the recording's.
        private const int Rate = 22050;

        private readonly ProgramFixture program;

        static SoundTests()
        {
            Environment.SetEnvironmentVariable("BRIVOZO_AUDIO_OUT", recording);
        }

        public SoundTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>The samples of a 16-bit WAV file's data chunk (the file may be in use).</summary>
        private static short[] samples(string path)
        {
            if (!File.Exists(path)) return new short[0];
            byte[] bytes;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                bytes = memory.ToArray();
            }
            int at = 12;
            while (at + 8 <= bytes.Length && System.Text.Encoding.ASCII.GetString(bytes, at, 4) != "data")
            {
                at += 8 + BitConverter.ToInt32(bytes, at + 4);
            }
            var result = new short[Math.Max(0, bytes.Length - at - 8) / 2];
            Buffer.BlockCopy(bytes, at + 8, result, 0, result.Length * 2);
            return result;
        }

        /// <summary>Writes the samples as a 16-bit mono WAV file, sound-tone.wav, in the interpreter's folder.</summary>
        private string writeWav(short[] data)
        {
            string file = Path.Combine(program.Run(() => program.Interpreter.CurrentDirectory), "sound-tone.wav");
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + data.Length * 2); writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(Rate); writer.Write(Rate * 2);
                writer.Write((short)2); writer.Write((short)16); writer.Write("data".ToCharArray()); writer.Write(data.Length * 2);
                foreach (short sample in data) writer.Write(sample);
            }
            return file;
        }

        /// <summary>The runs of sound in the samples, split where 1,000 or more samples are silent.</summary>
        private static List<short[]> runs(short[] recorded)
        {
            var result = new List<short[]>();
            int start = -1, silent = 0;
            for (int i = 0; i <= recorded.Length; i++)
            {
                if (i < recorded.Length && recorded[i] != 0) { if (start < 0) start = i; silent = 0; continue; }
                if (start >= 0 && (++silent >= 1000 || i == recorded.Length))
                {
                    result.Add(recorded.Skip(start).Take(i - silent + 1 - start).ToArray());
                    start = -1;
                }
            }
            return result;
        }

        /// <summary>Each sample within 2 of the expected one scaled by gain (the float conversions round).</summary>
        private static void assertMatches(short[] expected, double gain, short[] actual)
        {
            Assert.True(actual.Length <= expected.Length, $"{actual.Length} samples played of {expected.Length}");
            for (int i = 0; i < actual.Length; i++)
            {
                Assert.True(Math.Abs(expected[i] * gain - actual[i]) <= 2, $"sample {i}: {actual[i]}, expected {expected[i] * gain}");
            }
        }

        [Fact]
        public void SoundPlaysPausesResumesStopsAndSetsTheVolumeOfAWavFile()
        {
            // 1.05 s of a sawtooth that is never 0: longer than what WaveOutEvent reads ahead
            // (0.3 s), as Resume rewinds a sound whose reader has reached the end; seven of its
            // 150 ms buffers (3,308 samples), so no padding follows the sound's last sample
            short[] tone = Enumerable.Range(0, 7 * 3308).Select(i => (short)(2000 + i * 97 % 16000)).ToArray();
            string file = writeWav(tone);
            int before = samples(recording).Length;
            try
            {
                var lines = program.RunLines(
                    "SOUND 1 LOAD \"sound-tone.wav\"\nPRINT SOUND.EXISTS(1); \" \"; SOUND.LENGTH(1)\n" +
                    "SOUND 1 PLAY\nPAUSE 1300\nPRINT SOUND.ISPLAYING(1)\n" +
                    "SOUND 1 VOLUME 50 PLAY\nPAUSE 150\nSOUND 1 PAUSE\nPAUSE 300\nSOUND 1 RESUME\nPAUSE 1300\n" +
                    "SOUND 1 PLAY\nPAUSE 100\nSOUND 1 STOP\nPRINT SOUND.ISPLAYING(1); \" \"; SOUND.POSITION(1)\n" +
                    "SOUND 1 FREE\nPRINT SOUND.EXISTS(1)\n");

                Assert.Equal(new[] { "-1 1.05", "0", "0 0", "0" }, lines);
                // Played whole, then at half volume with a pause in it, then stopped early.
                var played = runs(samples(recording).Skip(before).ToArray());
                Assert.Equal(4, played.Count);
                assertMatches(tone, 1, played[0]);
                Assert.Equal(tone.Length, played[0].Length);
                assertMatches(tone, 0.5, played[1].Concat(played[2]).ToArray());
                Assert.Equal(tone.Length, played[1].Length + played[2].Length);
                assertMatches(tone, 0.5, played[3]);
                Assert.True(played[3].Length < tone.Length / 2);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void VoiceListsTheVoicesSelectsOneAndSpeaks()
        {
            int before = samples(recording).Length;
            var lines = program.RunLines(
                "V$ = VOICES$\nPRINT INSTR(V$, \",en-us,\") > 0; \" \"; INSTR(V$, \",fr-fr,\") > 0\n" +
                "VOICE SELECT \"en-us\" VOLUME 80 SAY \"Hello from BASIC\"\nPRINT \"SAID\"\n");

            Assert.Equal(new[] { "-1 -1", "SAID" }, lines);
            // What espeak-ng makes of the same text and voice, from its first sound on
            string expectedFile = Path.GetTempFileName();
            Process.Start(new ProcessStartInfo("espeak-ng", $"-v en-us -a 80 -w \"{expectedFile}\" \"Hello from BASIC\"") { UseShellExecute = false }).WaitForExit();
            short[] expected = samples(expectedFile).SkipWhile(s => s == 0).ToArray();
            File.Delete(expectedFile);
            short[] spoken = samples(recording).Skip(before).SkipWhile(s => s == 0).ToArray();
            Assert.True(spoken.Length >= expected.Length - Rate / 10, $"{spoken.Length} samples spoken of {expected.Length}");
            assertMatches(expected, 1, spoken.Take(expected.Length).ToArray());
        }

        [Fact]
        public void StatementsRaiseTheirErrors()
        {
            string file = writeWav(new short[100]);
            var lines = program.RunLines(
                "TRAP RESUME NEXT\n" +
                "SOUND 1 LOAD \"sound-missing.wav\"\nPRINT ERR$(ERR)\n" +
                "SOUND 1 LOAD \"sound-tone.wav\" VOLUME 101\nPRINT ERR$(ERR)\n" +
                "SOUND 2 PLAY\nPRINT ERR$(ERR)\n" +
                "SOUND 0 PLAY\nPRINT ERR$(ERR)\n" +
                "SOUND 2 VOLUME 50\nPRINT ERR$(ERR)\n" +
                "VOICE VOLUME 101\nPRINT ERR$(ERR)\n");

            File.Delete(file);
            Assert.Equal(new[] { "File Not Found error", "Illegal Quantity error", "No Sound error", "Illegal Quantity error", "No Sound error", "Illegal Quantity error" }, lines);
        }
    }
}
