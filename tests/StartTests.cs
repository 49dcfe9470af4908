using BrivoZo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The BASIC screen of the program started in this process: the line editor, the RUN command,
    /// and the mouse reaching what is seen under it through the pick value read back there.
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
        public void MouseReachesWhatIsSeenThroughThePick()
        {
            // The text screen's sprite is transparent where its cells are blank, so the pick that
            // ReadPixel reads back under the mouse each frame is the BASIC view seen through it.
            int basicView = program.Run(() => program.Interpreter.BasicView.ThisId);
            program.Run(() => Program.Exec.MouseMove(640, 400));
            program.WaitFor(() => Program.Exec.Home.MouseHover == basicView, "the BASIC view under the mouse");

            // A press goes to the hovered object...
            program.Run(() => Program.Exec.MouseDown(true, 0));
            Assert.Equal(basicView, program.Run(() => Program.Exec.Home.MouseClicked));
            program.Run(() => Program.Exec.MouseUp(false, 0));

            // ...and so does the wheel, which a running program reads as MOUSE.WHEEL.
            program.RunProgramFile("W = 0\nWHILE W = 0\nW = mouse.wheel\nWEND\nPRINT \"WHEEL\" + STR$(W)\n",
                () => program.Run(() => Program.Exec.MouseWheel(-1)));
            Assert.Contains("WHEEL-1", program.ScreenLines());
        }

        [Fact]
        public void MouseReachesASpriteUnderTheTextScreen()
        {
            // Sprite 1 at its default priority is drawn below the text screen and shows through
            // it; the pointer is moved onto it and clicked while the program waits for both.
            program.RunProgramFile(string.Join("\n",
                "BITMAP 1 NEW 32, 32: TARGET BITMAP 1: FILL $FF0000FF",
                "SPRITE 1 BIND BITMAP 1: SPRITE 1 MOVE 400, 300: SPRITE 1 SHOW",
                "WHILE SPRITE.MOUSEOVER(1) = 0: WEND: PRINT \"OVER\"",
                "WHILE SPRITE.CLICKED(1) = 0: WEND: PRINT \"CLICKED\"", ""), () =>
            {
                movePointer(400, 300);
                try
                {
                    program.WaitFor(() => program.Interpreter.BasicView.Sprites[1].Sprite?.IsHover == true, "the sprite under the mouse");
                    program.Run(() => Program.Exec.MouseDown(true, 0));
                    program.Run(() => Program.Exec.MouseUp(false, 0));
                }
                finally
                {
                    movePointer(640, 400);
                }
            });
            var lines = program.ScreenLines();
            program.TypeLine("CLEAR ALL");
            Assert.Equal("CLICKED", lines[lines.LastIndexOf("OVER") + 1]);
        }

        // The program reads the mouse from the X pointer; (x, y) are window pixels.
        private void movePointer(int x, int y)
        {
            var at = program.Run(() => Program.GameWindow.PointToScreen(new System.Drawing.Point(x, y)));
            System.Diagnostics.Process.Start("xdotool", $"mousemove {at.X} {at.Y}").WaitForExit();
        }
    }
}
