/*
 * Wraps audio file playback and text-to-speech for sandboxed script objects. Sound finds a media
 * file through the process file manager, reads it with an NAudio AudioFileReader and plays it
 * through a WaveOutEvent. Play, Pause, Resume and Stop change both the device state and the reader
 * position. Voice wraps a SpeechSynthesizer set up in its Constructor method, and bad input is
 * reported through RaiseError instead of exceptions.
 */
using System.IO; 
using System.Collections.Generic;
using System.Speech.Synthesis;
using System.Linq;
using NAudio.Wave;
using BrivoZo.Exec;


namespace BrivoZo.Liquid;


public class Sound : Object
{
    protected string path;
    protected AudioFileReader audioFile;
    protected WaveOutEvent outputDevice;

    public string Path { get { return path; } }
    /// <summary>
    /// These three read outputDevice directly, so a sound must be loaded first; after Constructor
    /// it is null.
    /// </summary>
    public bool IsPlaying { get { return outputDevice.PlaybackState == PlaybackState.Playing; } }
    public bool IsPaused  { get { return outputDevice.PlaybackState == PlaybackState.Paused;  } }
    public bool IsStopped { get { return outputDevice.PlaybackState == PlaybackState.Stopped; } }


    public Sound(Sandbox sandbox, int id) : base(sandbox, id)
    {

    }

    public override string Inspect()
    {
        if (audioFile == null) return "Sound";
        return $"Sound (Length: {audioFile.Length})";
    }

    public override string[] ToStream()
    {
        // A null path becomes an empty string, so the stream always holds exactly one entry.
        return [path ?? ""];
    }

    public void Constructor()
    {
        base.Constructor();
        path = "";
        audioFile = null;
        outputDevice = null;
    }

    public void Constructor(string path)
    {
        Constructor();
        LoadSound(path);
    }    

    public long GetLength()
    {
        if (audioFile == null) return 0;        
        return audioFile.Length;
    }


    /// <summary>
    /// Length and position are byte offsets in the decoded stream; GetCurrentTime and GetTotalTime
    /// give the same points in seconds.
    /// </summary>
    public long GetPosition()
    {
        if (audioFile == null) return 0;        
        return audioFile.Position;
    }

    public double GetCurrentTime()
    {
        if (audioFile == null) return 0;        
        return audioFile.CurrentTime.TotalSeconds;
    }

    public double GetTotalTime()
    {
        if (audioFile == null) return 0;        
        return audioFile.TotalTime.TotalSeconds;
    }


    public void LoadSound(string path)
    {
        string dir = process.FileManager.FindMedia(path);
        // An empty result from FindMedia counts as not found, and the error names only the file
        // part of the path.
        if (dir == "")
        {
            RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
            return;            
        }
        
        try
        {            
            audioFile = new AudioFileReader(dir);
            outputDevice = new WaveOutEvent();
            outputDevice.Init(audioFile);
            audioFile.Volume = 1f;
        }
        catch 
        {
            // Any failure while opening or initialising the file is reported as Denied, with no
            // message.
            RaiseError(ErrorCode.Denied, "");
            return;
        }


        // path is recorded only once the device is ready, so a failed load keeps the earlier
        // value.
        this.path = dir;
    }

    public void Pause()
    {
        if (outputDevice == null) return;        
        outputDevice.Pause();
    }

    public void Play()
    {
        if (outputDevice == null) return;        

        // Play always starts from the beginning, rewinding if the reader has moved; Resume is the
        // call that continues from the current point.
        if (audioFile.Position != 0)
        {
            audioFile.Seek(0, SeekOrigin.Begin);
        }

        outputDevice.Play();
    }

    public void Resume()
    {
        if (outputDevice == null) return;        

        // Only a finished track is rewound: paused at byte 40 of 100 it continues from 40, but at
        // 100 of 100 it restarts from 0.
        if (audioFile.Position == audioFile.Length)
        {
            audioFile.Seek(0, SeekOrigin.Begin);
        }

        outputDevice.Play();
    }

    public void Stop()
    {
        if (outputDevice == null) return;                
        outputDevice.Stop();
        // Rewinding after stopping makes a later Resume start from the beginning.
        audioFile.Seek(0, SeekOrigin.Begin);
    }

    public void Volume(int volume)
    {
        // The range is checked before the load state, so an out-of-range value raises
        // IllegalQuantity even with no sound loaded.
        if (volume < 0 || volume > 100)
        {
            RaiseError(ErrorCode.IllegalQuantity, "");
            return;
        }
        if (outputDevice == null) return;        

        // Maps 0–100 onto the reader's 0.0–1.0 gain; 50 gives 0.5.
        audioFile.Volume = volume / 100.0f;
    }


    protected override void dispose()
    {
        outputDevice?.Stop();

        base.dispose();
    }

    protected override void shutdown()
    {
        base.shutdown();
        // After base shutdown, the output device is disposed before the reader it plays from.
        outputDevice?.Dispose();
        audioFile?.Dispose();
        audioFile = null;
        outputDevice = null;
    }
}


public class Voice : Object
{
    protected SpeechSynthesizer speechSynthesizer;

    public Voice(Sandbox sandbox, int id) : base(sandbox, id)
    {

    }

    public override string Inspect()
    {
        return "Voice";
    }

    public void Constructor()
    {
        base.Constructor();
        
        try
        {
            speechSynthesizer = new SpeechSynthesizer();
            speechSynthesizer.SetOutputToDefaultAudioDevice();
            speechSynthesizer.Volume = 100;
        }
        catch
        {
            // Any failure raises Denied; if creating the synthesizer itself failed, the field
            // stays null and the later methods return without acting.
            RaiseError(ErrorCode.Denied, "");
        }
    }

    public List<string> GetInstalledVoices()
    {
        if (speechSynthesizer == null) return null;        
        List<string> result = [];
        // Collects the names of the installed voices; these are the names SelectVoice takes.
        foreach (InstalledVoice voice in speechSynthesizer.GetInstalledVoices().ToList())
        {
            result.Add(voice.VoiceInfo.Name);
        }   
        return result;
    }

    public void SelectVoice(string name)
    {
        if (speechSynthesizer == null) return;        
        speechSynthesizer.SelectVoice(name);
    }


    public void Speak(string textToSpeak)
    {
        if (speechSynthesizer == null) return;        
        // Blocks until the whole text has been spoken.
        speechSynthesizer.Speak(textToSpeak);
    }

    public void SpeakAsync(string textToSpeak)
    {
        if (speechSynthesizer == null) return;        
        // Queues the text and returns at once, so speech runs alongside the caller.
        speechSynthesizer.SpeakAsync(textToSpeak);
    }

    public void Volume(int volume)
    {
        if (volume < 0 || volume > 100) 
        {
            RaiseError(ErrorCode.IllegalQuantity, "");
            return;
        }
        if (speechSynthesizer == null) return;        
        // Unlike Sound, the value is passed through unscaled, since the synthesizer uses the same
        // 0–100 range.
        speechSynthesizer.Volume = volume;
    }

    protected override void shutdown()
    {
        base.shutdown();
        speechSynthesizer = null;
    }
}
