using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BrivoZo;
using BrivoZo.Liquid;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the program in this process as its entry point does (Program.Main on an STA thread:
    /// the window, Exec, RenderEngine, Admin and the BasicInterpreter), waits for the BASIC screen's
    /// "Ready.", and runs test code on the game thread between frames. One instance serves the
    /// whole test run; the tests that use it run one after another.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        private readonly ConcurrentQueue<Action> actions = new ConcurrentQueue<Action>();
        private readonly Thread thread;
        private Exception crash;

        public ProgramFixture()
        {
            // Program reads its folder as AppDomain.BaseDirectory + "Assets/", which holds when mono
            // starts the exe; xunit's test domain names the same folder without the last slash.
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AppDomain.CurrentDomain);
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Liquid", "BASIC"));
            thread = new Thread(() =>
            {
                // Started as an assembly (not by calling Main) so that it is this domain's entry
                // assembly, which OpenTK names the window class after.
                try { AppDomain.CurrentDomain.ExecuteAssemblyByName(typeof(Program).Assembly.GetName()); }
                catch (Exception e) { crash = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();

            // The window exists before Main loads the engines and runs the frame loop, so the
            // hook is in place for the first frame.
            poll(() => Program.GameWindow != null, "the window");
            Program.GameWindow.UpdateFrame += (sender, e) =>
            {
                while (actions.TryDequeue(out Action action)) action();
            };
            WaitFor(() => Textmap.State == (int)TextState.Input && screenLines().Contains("Ready."), "the BASIC screen's Ready.");
        }

        public BasicInterpreter Interpreter => Program.Exec.BasicInterpreter;
        public Textmap Textmap => Interpreter.BasicView.Textmap;

        /// <summary>Runs f on the game thread at the next frame and returns its result.</summary>
        public T Run<T>(Func<T> f)
        {
            var done = new TaskCompletionSource<T>();
            actions.Enqueue(() =>
            {
                try { done.SetResult(f()); }
                catch (Exception e) { done.SetException(e); }
            });
            poll(() => done.Task.IsCompleted, "the game thread");
            return done.Task.GetAwaiter().GetResult();
        }

        public void Run(Action action) => Run(() => { action(); return true; });

        /// <summary>Checks the condition on the game thread once a frame until it holds.</summary>
        public void WaitFor(Func<bool> condition, string what)
        {
            DateTime end = DateTime.Now + Timeout;
            while (!Run(condition))
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException($"Timed out waiting for {what}. The screen shows:\n{ScreenText()}");
                }
            }
        }

        /// <summary>
        /// Types a line into the interpreter as the keyboard does (Program's key handlers call
        /// these Exec entry points): each character as a key press, then Enter.
        /// </summary>
        public void Type(string line) => Run(() =>
        {
            foreach (char ch in line) Program.Exec.KeyPress(ch);
            Program.Exec.KeyDown(13);
            Program.Exec.KeyUp(13);
        });

        /// <summary>
        /// Waits until the keys typed are handled (they reach the interpreter as messages) and
        /// whatever the line started has ended, so the interpreter is back at its line editor.
        /// </summary>
        public void WaitForLineEditor() => WaitFor(() => Interpreter.MessageQueue.Count == 0
            && Textmap.State == (int)TextState.Input && !Interpreter.IsProgramRunning, "the line editor");

        public void TypeLine(string line)
        {
            Type(line);
            WaitForLineEditor();
        }

        /// <summary>
        /// Saves the code as a program file in the interpreter's current folder and runs it with
        /// RUN "name" (which takes a bare file name). whileRunning, if given, runs once the
        /// program has started; this returns when the program has ended.
        /// </summary>
        public void RunProgramFile(string code, Action whileRunning = null)
        {
            string name = $"test-{Guid.NewGuid():N}.bas";
            string path = Path.Combine(Run(() => Interpreter.CurrentDirectory), name);
            File.WriteAllText(path, code);
            try
            {
                Type($"RUN \"{name}\"");
                if (whileRunning != null)
                {
                    WaitFor(() => Interpreter.IsProgramRunning, "the program to start");
                    whileRunning();
                }
                WaitForLineEditor();
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Runs the code as a program file on a cleared screen and returns the non-blank rows after
        /// the RUN line, trimmed. A program file without line numbers switches to modern mode, so
        /// legacy, the default, is set back afterwards.
        /// </summary>
        public List<string> RunLines(string code)
        {
            TypeLine("CLS");
            try
            {
                RunProgramFile(code);
            }
            catch (TimeoutException)
            {
                // A program that never ends is stopped, so the next test finds the line editor.
                Run(() => Interpreter.StopProgram());
                throw;
            }
            var lines = ScreenLines().Select(l => l.Trim()).Where(l => l != "").Skip(1).ToList();
            TypeLine("LEGACY");
            return lines;
        }

        /// <summary>The BASIC screen's text grid, one string per row, without trailing blanks.</summary>
        public List<string> ScreenLines() => Run(screenLines);

        public string ScreenText() => string.Join("\n", ScreenLines());

        private List<string> screenLines()
        {
            var lines = new List<string>();
            int[] data = Textmap.ScreenData;
            for (int row = 0; row < Textmap.Rows; row++)
            {
                var chars = new char[Textmap.Columns];
                for (int column = 0; column < chars.Length; column++)
                {
                    int ch = data[row * Textmap.Columns + column];
                    chars[column] = ch == 0 ? ' ' : (char)ch;
                }
                lines.Add(new string(chars).TrimEnd());
            }
            return lines;
        }

        private void poll(Func<bool> condition, string what)
        {
            DateTime end = DateTime.Now + Timeout;
            while (!condition())
            {
                if (crash != null) throw new Exception("The program stopped", crash);
                if (!thread.IsAlive) throw new Exception("The program has ended");
                if (DateTime.Now > end) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            if (thread.IsAlive && crash == null)
            {
                actions.Enqueue(Program.Close);
                thread.Join(Timeout);
            }
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
