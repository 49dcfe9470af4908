using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BrivoZo;
using BrivoZo.Liquid;
using BrivoZo.Sprockets;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The screen editor (EDIT, F5, F6, Esc), the debugger view (DEBUG, Ctrl+F1, Ctrl+D) and LIST's
    /// syntax colours, driven through Exec's key entry points as Program's window events drive
    /// them (Ctrl and Shift are held on the X keyboard, where Input reads them); then the text
    /// rules they rest on, through Code as the editor uses it.
    /// </summary>
    [Collection("Program")]
    public class EditorTests
    {
        private const int Insert = 2, Delete = 3, Home = 4, End = 5, Tab = 9, Enter = 13, Left = 14, Up = 16;
        private const int F1 = 18, F5 = 22, F6 = 23, Esc = 27;

        private readonly ProgramFixture program;

        public EditorTests(ProgramFixture program)
        {
            this.program = program;
        }

        private BasicInterpreter interpreter => program.Interpreter;
        private BasicView view => program.Interpreter.BasicView;

        // A key as the window's KeyDown/KeyUp hand it on (after Input.TranslateKey), handled
        // before this returns.
        private void key(int code)
        {
            program.Run(() =>
            {
                Program.Exec.KeyDown(code);
                Program.Exec.KeyUp(code);
            });
            program.WaitFor(() => interpreter.MessageQueue.Count == 0, "the key to be handled");
        }

        // In the editor every character arrives as its own key code.
        private void keys(string text)
        {
            foreach (char ch in text) key(ch);
        }

        // Keys pressed while a modifier ("ctrl", "shift") is held down on the X keyboard.
        private void with(string modifier, params int[] codes)
        {
            xdotool("keydown " + modifier);
            try
            {
                foreach (int code in codes) key(code);
            }
            finally
            {
                xdotool("keyup " + modifier);
            }
        }

        private static void xdotool(string arguments) => xdotoolOutput(arguments);

        private static string xdotoolOutput(string arguments)
        {
            var start = new System.Diagnostics.ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private string[] editorLines() => program.Run(() => view.CodeEditor.Code.GetLines());

        private string[] programLines() => program.Run(() => interpreter.Code.Values.ToArray());

        private T field<T>(object obj, string name) =>
            (T)obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(obj);

        private void openEditor()
        {
            program.Type("EDIT");
            program.WaitFor(() => view.EditMode && view.CodeEditor.IsVisible && Program.Exec.Home.Focus == view.CodeEditor, "the editor");
        }

        [Fact]
        public void EditorEditsRunsDebugsAndLeavesTheProgram()
        {
            program.TypeLine("NEW");
            openEditor();

            keys("a = 41");
            key(Enter);
            key(Tab);
            keys("print a");
            Assert.Equal(new[] { "a = 41", "    print a" }, editorLines());

            // Delete takes the indent, overwrite mode types over "print", a second Insert types in.
            key(Home);
            key(Delete); key(Delete); key(Delete); key(Delete);
            key(Insert);
            keys("PRINT");
            key(Insert);
            key(End);
            keys(" + 1");
            Assert.Equal("PRINT a + 1", editorLines()[1]);

            with("ctrl", 'z');
            Assert.Equal("PRINT a + ", editorLines()[1]);
            with("ctrl", 'y');
            Assert.Equal("PRINT a + 1", editorLines()[1]);

            // Cut the "1", type "2" and paste it back after: 41 + 21.
            with("shift", Left);
            with("ctrl", 'x');
            keys("2");
            with("ctrl", 'v');
            Assert.Equal(new[] { "a = 41", "PRINT a + 21" }, editorLines());

            // F5 numbers the lines from 1 and runs them; the editor comes back at the end.
            key(F5);
            program.WaitFor(() => !interpreter.IsProgramRunning && view.CodeEditor.IsVisible && Program.Exec.Home.Focus == view.CodeEditor, "the editor again");
            Assert.Equal("62", program.ScreenLines().Last(l => l != "").Trim());
            Assert.Equal(new[] { 1, 2 }, program.Run(() => interpreter.Code.Keys.ToArray()));

            // F6 starts it under the debugger, stopped on its first line.
            key(F6);
            program.WaitFor(() => interpreter.IsProgramRunning && interpreter.IsProgramSingleStepping, "single stepping");
            Assert.True(program.Run(() => view.BasicDebuggerView.IsVisible));
            with("ctrl", 'c');
            program.WaitFor(() => !interpreter.IsProgramRunning && view.CodeEditor.IsVisible, "the break");

            // Esc leaves the editor (the first key after a program stops is taken as the one that
            // stopped it); the program keeps the edit, numbered in tens.
            key(Esc);
            Assert.True(program.Run(() => view.EditMode));
            key(Esc);
            program.WaitFor(() => !view.EditMode, "the editor to close");
            Assert.Equal(new[] { "a = 41", "PRINT a + 21" }, programLines());
            Assert.Equal(new[] { 10, 20 }, program.Run(() => interpreter.Code.Keys.ToArray()));
            with("ctrl", F1);
            Assert.False(program.Run(() => view.BasicDebuggerView.IsVisible));
            program.TypeLine("NEW");
        }

        [Fact]
        public void DebuggerShowsTheLinesTheRunningLineAndTheResources()
        {
            string name = "editor-debug.bas";
            string path = Path.Combine(program.Run(() => interpreter.CurrentDirectory), name);
            File.WriteAllText(path, "BITMAP 3 NEW 32, 32\nn = 0\nWHILE n >= 0\nn = n + 1\nWEND\n");
            try
            {
                program.TypeLine("NEW");
                program.TypeLine($"LOAD \"{name}\"");
            }
            finally
            {
                File.Delete(path);
            }
            BasicDebuggerView debugger = program.Run(() => view.BasicDebuggerView);
            Code code = program.Run(() => field<Code>(debugger, "code"));
            string[] listing = program.Run(() => interpreter.Code.Select(l => $"{l.Key:D5} {l.Value}").ToArray());
            Assert.Equal(listing, program.Run(() => field<Code>(debugger, "code").GetLines()));

            // Ctrl+F1 shows and hides it.
            with("ctrl", F1);
            Assert.True(program.Run(() => debugger.IsVisible));
            with("ctrl", F1);
            Assert.False(program.Run(() => debugger.IsVisible));

            // Ctrl+D stops the running program on a line of the loop, highlighted, and shows the
            // bitmap it made.
            program.Type("RUN");
            program.WaitFor(() => interpreter.IsProgramRunning && interpreter.Variables.Keys.Any(k => k.StartsWith("n")), "the loop");
            with("ctrl", 'd');
            program.WaitFor(() => interpreter.IsProgramSingleStepping && field<Code>(debugger, "code").HighlightLine >= 2, "the running line");
            Assert.True(program.Run(() => debugger.IsVisible));
            int row = program.Run(() => field<Code>(debugger, "code").HighlightLine);
            Assert.InRange(row, 2, 4);

            // The Slow button takes one statement a click, so three clicks go once round the loop.
            string n = program.Run(() => interpreter.Variables.Keys.First(k => k.StartsWith("n")));
            double before = program.Run(() => interpreter.Variables[n].Value.Real);
            clickSlow(debugger);
            clickSlow(debugger);
            clickSlow(debugger);
            Assert.Equal(before + 1, program.Run(() => interpreter.Variables[n].Value.Real));

            BasicResourceTreeView tree = program.Run(() => field<BasicResourceTreeView>(debugger, "resourceTreeView"));
            Assert.Equal("Bitmap 3", program.Run(() => tree.FindUsing(BasicResourceTreeView.ResourceType.Bitmap, 3)?.Caption));

            with("ctrl", 'c');
            program.WaitForLineEditor();
            with("ctrl", F1);
            program.TypeLine("BITMAP 3 FREE");
            Assert.Null(program.Run(() => tree.FindUsing(BasicResourceTreeView.ResourceType.Bitmap, 3)));
            program.TypeLine("NEW");
        }

        // A click on the debugger's Slow button, with the X pointer moved there and back.
        private void clickSlow(BasicDebuggerView debugger)
        {
            clickDebugger(debugger, 1280 - 426 / 2 + 30, 780, -5);
            program.WaitFor(() => interpreter.MessageQueue.Count == 0 && !interpreter.TakeStepInProgram, "the step");
        }

        // A click at (x, y) in the window on the debugger's button of that region.
        private void clickDebugger(BasicDebuggerView debugger, int x, int y, int region)
        {
            var at = program.Run(() => Program.GameWindow.PointToScreen(new System.Drawing.Point(x, y)));
            string[] was = xdotoolOutput("getmouselocation").Split(' ');
            xdotool($"mousemove {at.X} {at.Y}");
            try
            {
                program.WaitFor(() => Program.Exec.Home.MouseHover == debugger.ThisId && Program.Exec.Home.MouseHoverRegion == region, "the debugger's button");
                program.Run(() => Program.Exec.MouseDown(true, 0));
                program.Run(() => Program.Exec.MouseUp(false, 0));
                program.WaitFor(() => interpreter.MessageQueue.Count == 0, "the click");
            }
            finally
            {
                xdotool($"mousemove {was[0].Substring(2)} {was[1].Substring(2)}");
            }
        }

        [Fact]
        public void DebuggerVariablesTabListsAndUpdatesTheVariablesOfARunningProgram()
        {
            BasicDebuggerView debugger = program.Run(() => view.BasicDebuggerView);
            program.RunProgramFile("A = 1\nB$ = \"X\"\nWHILE A > 0\nA = A + 1\nWEND\n", () =>
            {
                program.WaitFor(() => interpreter.Variables.Count >= 2, "the variables");
                with("ctrl", F1);
                // The right arrow of the title bar turns to the Variables tab, drawn every frame.
                clickDebugger(debugger, 1280 - 13, 28, -2);
                int frames = 0;
                program.WaitFor(() => ++frames > 10, "ten frames");
                Assert.True(program.Run(() => interpreter.IsProgramRunning));
                Bitmap bitmap = program.Run(() => field<Bitmap>(debugger, "variablesBitmap"));
                uint[] pixels = program.Run(() => bitmap.Data.ToArray());
                Assert.Contains(0xFF288CDCu, pixels);               // the string's value
                Assert.Contains(0xFF50C88Cu, pixels);               // the number's value
                Assert.Contains(0xFFFFFFFFu, pixels);               // the names

                clickDebugger(debugger, 854 + 13, 28, -1);
                with("ctrl", F1);
                with("ctrl", 'c');
            });
            program.TypeLine("NEW");
        }

        [Fact]
        public void ListPrintsTheProgramInSyntaxColours()
        {
            program.TypeLine("NEW");
            program.TypeLine("10 print \"hi\" + 2 ' note");
            program.TypeLine("LIST");

            var lines = program.ScreenLines();
            int row = lines.LastIndexOf("00010 PRINT \"hi\" + 2 ' note");
            Assert.True(row >= 0, program.ScreenText());
            uint[] inks = program.Run(() => program.Textmap.ColorData.Skip(row * program.Textmap.Columns).Take(26).ToArray());
            Assert.Equal(SyntaxHighlighter.LINE_NUMBER_COLOR, inks[0]);
            Assert.Equal(SyntaxHighlighter.KEYWORD_COLOR, inks[6]);
            Assert.Equal(SyntaxHighlighter.STRING_COLOR, inks[12]);
            Assert.Equal(SyntaxHighlighter.NUMBER_COLOR, inks[19]);
            Assert.Equal(SyntaxHighlighter.COMMENT_COLOR, inks[25]);
            program.TypeLine("NEW");
        }

        [Fact]
        public void CodeMovesSelectsCutsPastesAndUndoes()
        {
            program.Run(() =>
            {
                BasicCode code = Program.Exec.Home.ObjectFactory.NewBasicCode(true, interpreter.ThisId);
                try
                {
                    code.SetLines(new[] { "print 12", "ab" });

                    // Up keeps the column; Shift+End selects to the line's end, Shift+Down runs on.
                    code.MoveCursorToEnd(false);
                    code.MoveCursorUp(false);
                    Assert.Equal(2, code.CursorIndex);
                    code.MoveCursorEnd(true);
                    Assert.Equal((2, 8), (code.SelectionStart, code.SelectionEnd));
                    code.MoveCursorDown(true);
                    Assert.Equal((2, 11), (code.SelectionStart, code.SelectionEnd));
                    code.MoveCursorHome(true);
                    Assert.Equal((2, 9), (code.SelectionStart, code.SelectionEnd));

                    // Cut takes the selection to the clipboard, paste puts it back at the cursor.
                    code.Cut();
                    Assert.Equal(new[] { "prab" }, code.GetLines());
                    Assert.Equal("int 12\n", Input.ClipboardBuffer);
                    code.MoveCursorToEnd(false);
                    code.Paste();
                    Assert.Equal(new[] { "prabint 12", "" }, code.GetLines());

                    // Undo puts back the cut text with its selection; redo cuts again.
                    code.Undo();
                    code.Undo();
                    Assert.Equal(new[] { "print 12", "ab" }, code.GetLines());
                    Assert.Equal((2, 9), (code.SelectionStart, code.SelectionEnd));
                    code.Redo();
                    Assert.Equal(new[] { "prab" }, code.GetLines());

                    // Overwrite mode types over a character but not over a line's end; a Delete
                    // joins lines only when asked to.
                    code.SetLines(new[] { "ab", "cd" });
                    code.ToggleInsertMode();
                    code.MoveCursorTo(1, false);
                    code.Print('X');
                    code.Print('Y');
                    Assert.Equal(new[] { "aXY", "cd" }, code.GetLines());
                    code.DeleteToRight(false);
                    Assert.Equal(2, code.LineCount);
                    code.DeleteToRight(true);
                    Assert.Equal(new[] { "aXYcd" }, code.GetLines());
                    code.ToggleInsertMode();

                    // Tab indents every selected line; Shift+Tab takes it off again.
                    code.SetLines(new[] { "a", "b", "c" });
                    code.Select(0, 3);
                    code.Indent();
                    Assert.Equal(new[] { "    a", "    b", "c" }, code.GetLines());
                    code.Unindent();
                    Assert.Equal(new[] { "a", "b", "c" }, code.GetLines());
                }
                finally
                {
                    Program.Exec.Home.ObjectPool.Free(code);
                }
            });
        }

        [Fact]
        public void HighlighterColoursALineAsTheScannerReadsIt()
        {
            program.Run(() =>
            {
                BasicCode code = Program.Exec.Home.ObjectFactory.NewBasicCode(true, interpreter.ThisId);
                try
                {
                    //           1111111111222222222233333333334
                    // 01234567890123456789012345678901234567890
                    // 10 if x$ = "a'b" then ? $ff + %10 rem it
                    code.SetLines(new[] { "10 if x$ = \"a'b\" then ? $ff + %10 rem it", "print.x 1.5 ' c" });
                    code.SyntaxHighlight();
                    uint[] inks = Enumerable.Range(0, code.CellCount).Select(code.GetCellInk).ToArray();
                    bool[] upper = Enumerable.Range(0, code.CellCount).Select(code.GetCellIsCapitalized).ToArray();

                    Assert.Equal(SyntaxHighlighter.LINE_NUMBER_COLOR, inks[0]);
                    Assert.Equal(SyntaxHighlighter.KEYWORD_COLOR, inks[3]);
                    Assert.True(upper[3] && upper[4]);
                    Assert.Equal(SyntaxHighlighter.TEXT_COLOR, inks[6]);
                    Assert.False(upper[6]);
                    Assert.Equal(SyntaxHighlighter.STRING_COLOR, inks[13]);
                    Assert.Equal(SyntaxHighlighter.STRING_COLOR, inks[15]);
                    Assert.Equal(SyntaxHighlighter.KEYWORD_COLOR, inks[17]);
                    Assert.Equal(SyntaxHighlighter.KEYWORD_COLOR, inks[22]);
                    Assert.Equal(SyntaxHighlighter.NUMBER_COLOR, inks[26]);
                    Assert.Equal(SyntaxHighlighter.NUMBER_COLOR, inks[32]);
                    Assert.Equal(SyntaxHighlighter.COMMENT_COLOR, inks[34]);
                    Assert.True(upper[34]);
                    Assert.Equal(SyntaxHighlighter.COMMENT_COLOR, inks[39]);

                    // On the next line, no line number; "print.x" is a name, not the keyword.
                    int next = code.GetLine(1).StartIndex;
                    Assert.Equal(SyntaxHighlighter.TEXT_COLOR, inks[next]);
                    Assert.False(upper[next]);
                    Assert.Equal(SyntaxHighlighter.NUMBER_COLOR, inks[next + 8]);
                    Assert.Equal(SyntaxHighlighter.NUMBER_COLOR, inks[next + 10]);
                    Assert.Equal(SyntaxHighlighter.COMMENT_COLOR, inks[next + 14]);
                }
                finally
                {
                    Program.Exec.Home.ObjectPool.Free(code);
                }
            });
        }
    }
}
