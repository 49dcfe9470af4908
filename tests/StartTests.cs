using BrivoZo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The BASIC screen of the program started in this process: the line editor, the RUN command,
    /// and the mouse reaching objects through the pick value read back under the mouse.
    /// </summary>
    [Collection("Program")]
    public class StartTests
    {
        private readonly ProgramFixture program;

        public StartTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void TypedLineIsShownAndRun()
        {
            program.TypeLine("PRINT 6*7");

            var lines = program.ScreenLines();
            int typed = lines.LastIndexOf("PRINT 6*7");
            Assert.True(typed >= 0, program.ScreenText());
            Assert.Equal("42", lines[typed + 1].Trim());
        }

        [Fact]
        public void RunCommandRunsAProgramFile()
        {
            program.RunProgramFile("FOR I = 1 TO 3\nPRINT \"LINE\" + STR$(I)\nNEXT I\n");

            var lines = program.ScreenLines();
            int first = lines.LastIndexOf("LINE1");
            Assert.True(first >= 0, program.ScreenText());
            Assert.Equal(new[] { "LINE2", "LINE3" }, lines.GetRange(first + 1, 2));
        }

        [Fact]
        public void MouseReachesTheTextScreenThroughThePick()
        {
            // The text screen's sprite fills the BASIC screen; each frame ReadPixel reads its link
            // back under the mouse and hands it to SetMouseHover.
            int sprite = program.Run(() => program.Interpreter.BasicView.TextmapSprite.ThisId);
            program.Run(() => Program.Exec.MouseMove(640, 400));
            program.WaitFor(() => Program.Exec.Home.MouseHover == sprite, "the text screen under the mouse");

            // A press goes to the hovered object...
            program.Run(() => Program.Exec.MouseDown(true, 0));
            Assert.Equal(sprite, program.Run(() => Program.Exec.Home.MouseClicked));
            program.Run(() => Program.Exec.MouseUp(false, 0));

            // ...and so does the wheel, which a running program reads as MOUSE.WHEEL.
            program.RunProgramFile("W = 0\nWHILE W = 0\nW = mouse.wheel\nWEND\nPRINT \"WHEEL\" + STR$(W)\n",
                () => program.Run(() => Program.Exec.MouseWheel(-1)));
            Assert.Contains("WHEEL-1", program.ScreenLines());
        }
    }
}
