using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BrivoZo;
using BrivoZo.Liquid;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CHAT, CHATBOT, CODE and DRAW through the OpenAI client, pointed by OPENAI_API_URL_FORMAT at
    /// the stand-in server stubs/openai_server.py, which each test starts on a free loopback port.
    /// The key file beside the exe holds a dummy "sk-" key, which is all the program checks.
    /// </summary>
    [Collection("Program")]
    public class ChatTests : IDisposable
    {
        private static readonly string keyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Program.OPENAI_API_KEY_FILENAME);

        private readonly ProgramFixture program;
        private readonly System.Diagnostics.Process server;

        public ChatTests(ProgramFixture program)
        {
            this.program = program;
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released so the Python server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The script path is resolved upward from the test output directory to the
            // repository's stubs folder.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/openai_server.py"));
            server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", $"\"{script}\" {port}") { UseShellExecute = false });
            Environment.SetEnvironmentVariable("OPENAI_API_URL_FORMAT", $"http://127.0.0.1:{port}/{{0}}/{{1}}");
            // The server must be listening before any test sends a request, because python3 starts
            // asynchronously.
            waitForServer(port);
            enable();
        }

        public void Dispose()
        {
            disable();
            program.TypeLine("NEW");
            program.TypeLine("CLEAR ALL");
            Environment.SetEnvironmentVariable("OPENAI_API_URL_FORMAT", null);
            server.Kill();
            server.WaitForExit();
        }

        private BasicView view => program.Interpreter.BasicView;

        private static void waitForServer(int port)
        {
            // A connection is tried every 50 ms until ProgramFixture.Timeout has passed; after
            // that the last SocketException is rethrown.
            for (DateTime end = DateTime.Now + ProgramFixture.Timeout; ; System.Threading.Thread.Sleep(50))
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { if (DateTime.Now > end) throw; }
            }
        }

        /// <summary>
        /// A Type target sets a static field with a null instance; any other target sets an
        /// instance field on its runtime type. Only non-public fields are found, and a wrong name
        /// makes GetField return null, so SetValue throws NullReferenceException.
        /// </summary>
        private static void set(object target, string field, object value) =>
            (target as Type ?? target.GetType()).GetField(field, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).SetValue(target is Type ? null : target, value);

        /// <summary>
        /// Program.Main reads the key file once, at start, and the interpreter and its view make
        /// their chat objects and image generator as they are built. The shared program started
        /// without the file, so this writes it and takes those same steps now (once for the
        /// objects, which stay).
        /// </summary>
        private void enable()
        {
            File.WriteAllText(keyFile, "sk-test");
            string key = File.ReadAllText(keyFile);
            Assert.StartsWith("sk-", key);
            set(typeof(Program), "openAiApiKey", key);
            set(typeof(Program), "hasOpenAi", true);
            // The interpreter and view fields are replaced inside program.Run, with objects owned
            // by the interpreter's and the view's ids.
            program.Run(() =>
            {
                BasicInterpreter interpreter = program.Interpreter;
                interpreter.HasOpenAI = Program.HasOpenAI;
                var factory = Program.Exec.Home.ObjectFactory;
                // One chat object is made for each statement family, so CHAT, CHATBOT and CODE
                // keep separate message histories.
                foreach (string name in new[] { "chat", "chatbot", "code" })
                {
                    set(interpreter, name, factory.NewChat(interpreter.ThisId));
                }
                set(interpreter, "codeGenerationRules", File.ReadAllLines(Program.AssetsPath + "CodeGenerationRules.txt"));
                set(interpreter.BasicView, "imageGenerator", factory.NewImageGenerator(interpreter.BasicView.ThisId));
            });
        }

        /// <summary>The program as it is without the key file.</summary>
        private void disable()
        {
            File.Delete(keyFile);
            set(typeof(Program), "hasOpenAi", false);
            set(typeof(Program), "openAiApiKey", "");
            // HasOpenAI is copied again so the interpreter sees the key as gone.
            program.Run(() => program.Interpreter.HasOpenAI = Program.HasOpenAI);
        }

        /// <summary>The stand-in's colour for a prompt, as 0xAABBGGRR.</summary>
        private static uint colour(string prompt)
        {
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(prompt));
            // The first three hash bytes become red, green and blue, with alpha forced to FF;
            // bytes 0x12, 0x34, 0x56 give 0xFF563412.
            return 0xFF000000u | (uint)hash[2] << 16 | (uint)hash[1] << 8 | hash[0];
        }

        /// <summary>
        /// Pixels are stored row by row, so (10, 20) in a 1024-wide bitmap is index 20 * 1024 + 10
        /// = 20490.
        /// </summary>
        private static uint at(Image image, int x, int y) => image.Data[y * image.Width + x];

        [Fact]
        public void ChatPrintsTheReply()
        {
            program.TypeLine("CHAT \"hello there\"");

            Assert.Contains("1 messages; you said: hello there", program.ScreenLines());
        }

        [Fact]
        public void ChatbotConversationKeepsItsMessages()
        {
            program.RunProgramFile(string.Join("\n",
                "CHATBOT NEW",
                "CHATBOT INSTRUCT \"Answer briefly\"",
                "CHATBOT EXAMPLE OUTPUT \"OK\"",
                "CHATBOT INPUT \"first\"",
                "CHATBOT RESPONSE TO A$",
                "CHATBOT INPUT \"second\"",
                "CHATBOT RESPONSE TO B$",
                "PRINT A$: PRINT B$", ""));

            // The second request carries the instruction, the example, both inputs and the first reply.
            var lines = program.ScreenLines();
            // The first request holds the instruction, the example and "first" (3 messages); the
            // second adds the first reply and "second" (5).
            int first = lines.LastIndexOf("3 messages; you said: first");
            Assert.True(first >= 0, program.ScreenText());
            Assert.Equal("5 messages; you said: second", lines[first + 1]);
        }

        [Fact]
        public void CodePutsTheReturnedProgramInTheInterpreter()
        {
            program.TypeLine("NEW");
            program.TypeLine("CODE \"hello big world\"");
            program.TypeLine("RUN");

            var lines = program.ScreenLines();
            int hello = lines.LastIndexOf("hello");
            Assert.True(hello >= 0, program.ScreenText());
            // The returned program prints each word of the prompt on its own line.
            Assert.Equal(new[] { "big", "world" }, lines.GetRange(hello + 1, 2));

            // A program in memory is never overwritten.
            program.TypeLine("CODE \"other words\"");
            // After RUN the generated program is still in memory, so a second CODE is refused.
            Assert.Contains("Program Already In Memory error", program.ScreenLines());
        }

        [Fact]
        public void DrawFillsTheScreenAndDrawBitmapFillsABitmap()
        {
            program.RunProgramFile("DRAW \"a red square\"\nDRAW BITMAP 1, \"a blue circle\", 1, \"standard\"\n");
            // Any error would leave the bitmaps unchanged, so errors are ruled out before the
            // pixels are checked.
            Assert.DoesNotContain(program.ScreenLines(), l => l.Contains(" error"));

            Bitmap screen = program.Run(() => view.Screen.FatBitmap.Bitmap);
            Assert.NotNull(screen);
            Assert.Equal(colour("a red square"), at(screen, screen.Width / 2, screen.Height / 2));

            Bitmap bitmap = program.Run(() => view.Bitmaps[1].Bitmap);
            // The "standard" size gives a 1024 by 1024 bitmap.
            Assert.Equal(1024, bitmap.Width);
            Assert.Equal(1024, bitmap.Height);
            Assert.Equal(colour("a blue circle"), at(bitmap, 10, 20));
            // The generated image must not be left behind as a file in the interpreter's current
            // directory.
            Assert.False(File.Exists(Path.Combine(program.Run(() => program.Interpreter.CurrentDirectory), BasicInterpreter.IMAGE_GENERATOR_FILENAME)));
        }

        [Fact]
        public void WithoutTheKeyFileTheStatementsGiveNoCopilot()
        {
            // Dispose calls disable again; File.Delete does not throw when the file is already
            // gone.
            disable();
            foreach (string statement in new[] { "CHAT \"hi\"", "CHATBOT NEW", "CODE \"hi\"", "DRAW \"hi\"", "DRAW BITMAP 1, \"hi\", 1, \"hd\"" })
            {
                // The screen is cleared first so a found error belongs to this statement alone.
                program.TypeLine("CLS");
                program.TypeLine(statement);
                Assert.True(program.ScreenLines().Any(l => l.StartsWith("No Copilot error")), statement + " gave:\n" + program.ScreenText());
            }
            program.TypeLine("PRINT COPILOT");
            var lines = program.ScreenLines();
            // The line after the echoed command is its printed value, 0 when no key is loaded.
            Assert.Equal("0", lines[lines.LastIndexOf("PRINT COPILOT") + 1].Trim());
        }
    }
}
