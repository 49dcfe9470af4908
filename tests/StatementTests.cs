using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivoZo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The interpreter's statement groups run from program files and typed lines: console input
    /// and output, ARRAY and MAT, timers, files, the monitor and the debugging statements; then
    /// the rules they rest on (INPUT's fields and redo, print zones, array and matrix shapes,
    /// timer order and limits, file modes, end of file and missing files).
    /// </summary>
    [Collection("Program")]
    public class StatementTests
    {
        private readonly ProgramFixture program;

        public StatementTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>Runs a program file on a cleared screen; returns the non-blank rows after the RUN line, trimmed.</summary>
        private List<string> run(string code, Action whileRunning = null)
        {
            program.TypeLine("CLS");
            try
            {
                program.RunProgramFile(code, whileRunning);
            }
            catch
            {
                // A program left waiting would hold up the tests after this one.
                program.Run(() => program.Interpreter.StopProgram());
                throw;
            }
            var lines = output().Skip(1).ToList();
            // NEW drops the program and goes back to legacy mode, as at start.
            program.TypeLine("NEW");
            return lines;
        }

        /// <summary>Types each line on a cleared screen; returns the row printed after each one (or "").</summary>
        private List<string> replies(params string[] lines) => lines.Select(line =>
        {
            program.TypeLine("CLS");
            program.TypeLine(line);
            return output().Skip(1).FirstOrDefault() ?? "";
        }).ToList();

        private List<string> output() => program.ScreenLines().Select(l => l.Trim()).Where(l => l != "").ToList();

        private string folder => program.Run(() => program.Interpreter.CurrentDirectory);

        /// <summary>Waits until the screen shows the text (rows end without blanks), then two frames more so the statement after it has started.</summary>
        private void waitForText(string text)
        {
            DateTime end = DateTime.Now + ProgramFixture.Timeout;
            while (!program.ScreenText().Contains(text))
            {
                if (DateTime.Now > end) throw new TimeoutException($"Timed out waiting for {text}:\n{program.ScreenText()}");
            }
            program.Run(() => { });
            program.Run(() => { });
        }

        private void keys(string text) => program.Run(() => { foreach (char ch in text) Program.Exec.KeyPress(ch); });

        /// <summary>Ctrl+C as the keyboard gives it: Control held (read from the X server) while C goes down.</summary>
        private void ctrlC()
        {
            xdotool("keydown ctrl");
            try
            {
                // The keys reach the interpreter as messages; Control must still be down when they are handled.
                program.Run(() => { Program.Exec.KeyDown('C'); Program.Exec.KeyUp('C'); });
                program.WaitFor(() => program.Interpreter.MessageQueue.Count == 0, "the key to be handled");
            }
            finally
            {
                xdotool("keyup ctrl");
            }
        }

        private static void xdotool(string arguments)
        {
            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        // ------------------------------------------------------------------------------------------
        // The statement groups
        // ------------------------------------------------------------------------------------------

        [Fact]
        public void ConsoleOutputStatementsPlaceTextAndSetColours()
        {
            var textmap = program.Textmap;
            var view = program.Interpreter.BasicView;
            uint ink = program.Run(() => textmap.Ink);
            uint background = program.Run(() => view.GetAttribute("background-color").CastToColor());
            uint border = program.Run(() => view.GetAttribute("border-color").CastToColor());
            try
            {
                run("PRINT \"GONE\"\nCLS\nLOCATE 5,3\nPRINT \"AT\";\nINK 4278190335\nBACKGROUND 4278255360\nBORDER 4294901760\n"
                    + "CURSOR HIDE MOVE 7,9\nPRINT \"X\"\n");

                var lines = program.ScreenLines();
                Assert.DoesNotContain("GONE", lines);
                Assert.Equal("    AT", lines[2]);
                Assert.Equal("       X", lines[9]);
                // The ink is the X's colour; the program's end resets the text ink.
                Assert.Equal(new uint[] { 4278190335, 4278255360, 4294901760, 0 }, program.Run(() => new uint[]
                {
                    textmap.ColorData[9 * textmap.Columns + 7], view.GetAttribute("background-color").CastToColor(), view.GetAttribute("border-color").CastToColor(), (uint)textmap.CursorShow
                }));
            }
            finally
            {
                program.TypeLine($"INK {ink}: BACKGROUND {background}: BORDER {border}: CURSOR SHOW");
            }
        }

        [Fact]
        public void ConsoleInputStatementsReadTypedLinesAndKeys()
        {
            var lines = run("INPUT \"NUM\"; A\nLINE INPUT \"TEXT:\"; L$\nPRINT \"KEYS\"\nGETKEY G$\nK$ = \"\"\nWHILE K$ = \"\": GET K$: WEND\n"
                + "I$ = \"\"\nWHILE I$ = \"\": I$ = INKEY$: WEND\nWHILE KEY.PRESSED(200) = 0: WEND\nPRINT A * 2; \"|\"; L$; \"|\"; G$; K$; I$\n", () =>
            {
                waitForText("NUM?");
                program.Type("21");
                waitForText("TEXT:");
                program.Type("a, \"b\"");
                waitForText("KEYS");
                keys("wer");
                // A key pressed and released before the program looks is still reported once.
                program.Run(() => { Program.Exec.KeyDown(200); Program.Exec.KeyUp(200); });
            });

            Assert.Equal(new[] { "NUM? 21", "TEXT:a, \"b\"", "KEYS", "42|a, \"b\"|wer" }, lines);
        }

        [Fact]
        public void ArrayAndMatStatementsComputeTheirResults()
        {
            string path = Path.Combine(folder, "stmts-arrays.dat");
            var lines = run("DIM A(4), B(4), C(4)\nARRAY A() = [3,1,2]\nARRAY B() = A() * (10)\nARRAY C() = (1) - A()\n"
                + "ARRAY INSERT A(0), 9\nARRAY DELETE A(1)\nARRAY REVERSE A()\nARRAY SORT B()\nARRAY FIND B(), 20 TO F\n"
                + "PRINT A(0);\",\";A(2);\",\";A(4);\"|\";B(4);\",\";C(0);\",\";F\n"
                + "OPEN \"stmts-arrays.dat\" FOR OUTPUT AS #1\nARRAY SAVE #1, A(), C()\nCLOSE #1\nARRAY FILL A(), 0\n"
                + "OPEN \"stmts-arrays.dat\" FOR INPUT AS #1\nARRAY LOAD #1, C(), A()\nCLOSE #1\nFILE DELETE \"stmts-arrays.dat\"\n"
                + "PRINT C(0);\",\";A(0)\n"
                + "DIM M(1,1), N(1,1), P(1,1)\nM(0,0) = 1: M(0,1) = 2: M(1,0) = 3: M(1,1) = 4\nMAT N() = INV(M())\n"
                + "MAT P() = M() * N()\nPRINT P(0,0);\",\";P(1,0);\",\";N(1,0)\nMAT P() = TRN(M())\nMAT N() = IDN\n"
                + "MAT P() = P() + N()\nMAT N() = (2) * P()\nMAT PRINT N()\n");

            // A = 3,1,2,0,0 -> insert 9 at 0 -> 9,3,1,2,0 -> delete at 1 -> 9,1,2,0,0 -> reversed 0,0,2,1,9.
            Assert.Equal("0,2,9|30,-2,3", lines[0]);
            // The arrays come back from the file in the order they were saved.
            Assert.Equal("0,-2", lines[1]);
            Assert.Equal("1,0,1.5", lines[2]);
            Assert.Equal(new[] { "4", "6", "4", "10" }, lines.Skip(3).SelectMany(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
            Assert.False(File.Exists(path));

            // ARRAY COPY from a later start copies the rest of the source; a matrix may be both
            // operand and result, as in MAT M() = TRN(M()) and MAT M() = M() * N().
            lines = run("DIM A(4), B(3), M(1,1), N(1,1)\nARRAY A() = [1,2,3,4]\nARRAY COPY A(2) TO B(0)\n"
                + "M(0,0) = 1: M(0,1) = 2: M(1,0) = 3: M(1,1) = 4\nMAT M() = TRN(M())\nPRINT B(0);\",\";B(1);\",\";B(2);\"|\";M(0,1);\",\";M(1,0)\n"
                + "MAT N() = CON\nMAT M() = M() * N()\nMAT PRINT M()\n");
            Assert.Equal("3,4,0|3,2", lines[0]);
            Assert.Equal(new[] { "4", "4", "6", "6" }, lines.Skip(1).SelectMany(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
        }

        [Fact]
        public void TimersCallTheirHandlerAtTheirPeriod()
        {
            var lines = run("DIM T(3)\nN = 0\nWHEN TIMER 1\nT(N) = TIME\nN = N + 1\nEND WHEN\nT0 = TIME\nTIMER 1 ON EVERY 100 FOR 3\n"
                + "WHILE N < 3: WEND\nPAUSE 250\nPRINT N; \"|\"; T(0) - T0; \"|\"; T(2) - T0\n");

            // FOR 3 stops it after three calls; the calls come a period apart from TIMER ON.

            string[] fields = lines.Single().Split('|');
            Assert.Equal("3", fields[0]);
            Assert.InRange(int.Parse(fields[1]), 100, 400);
            Assert.InRange(int.Parse(fields[2]), 300, 900);
        }

        [Fact]
        public void FileStatementsWorkOnRealFiles()
        {
            string dir = folder;
            var lines = run("OPEN \"stmts-a.txt\" FOR OUTPUT AS #1\nPRINT #1, \"HELLO, WORLD\"\nPRINT #1, STR$(42)\nCLOSE #1\n"
                + "OPEN \"stmts-a.txt\" FOR INPUT AS #1\nLINE INPUT #1, A$\nINPUT #1, B\nCLOSE #1\n"
                + "OPEN \"stmts-b.bin\" FOR STREAM AS #2\nPUT #2, 65, 66, 67\nSEEK #2, 1, -1\nGET #2, X\nSEEK #2, -1, 1\nGET #2, Y\n"
                + "WRITE #2, 1.5, \"HI\"\nSEEK #2, -14\nREAD #2, R, S$\nCLOSE 2\n"
                + "MKDIR \"stmts-d\"\nFILE RENAME \"stmts-a.txt\", \"stmts-c.txt\"\nFILE COPY \"stmts-c.txt\", \"stmts-e.txt\"\n"
                + "FILE MOVE \"stmts-c.txt\", \"stmts-d/\"\nCHDIR \"stmts-d\"\nOPEN \"stmts-c.txt\" FOR INPUT AS #3\nLINE INPUT #3, C$\nCLOSE #3\n"
                + "FILE DELETE \"stmts-c.txt\"\nCHDIR \"..\"\nRMDIR \"stmts-d\"\nFILE DELETE \"stmts-b.bin\"\n"
                + "PRINT A$; \"|\"; B; \"|\"; X; Y; \"|\"; R; S$; \"|\"; C$\n");

            Assert.Equal(new[] { "HELLO, WORLD|42|6667|1.5HI|HELLO, WORLD" }, lines);
            Assert.Equal(dir.TrimEnd('/'), folder.TrimEnd('/'));
            Assert.Equal("HELLO, WORLD\r42\r", File.ReadAllText(Path.Combine(dir, "stmts-e.txt")));
            File.Delete(Path.Combine(dir, "stmts-e.txt"));

            // Lines written elsewhere may end in a lone line feed.
            File.WriteAllText(Path.Combine(dir, "stmts-lf.txt"), "ONE\n2\n");
            Assert.Equal(new[] { "ONE|2" }, run("OPEN \"stmts-lf.txt\" FOR INPUT AS #1\nLINE INPUT #1, A$\nINPUT #1, B\nCLOSE #1\n"
                + "FILE DELETE \"stmts-lf.txt\"\nPRINT A$; \"|\"; B\n"));
            Assert.Empty(Directory.GetFileSystemEntries(dir, "stmts-*"));
        }

        [Fact]
        public void MonitorListsScansDisassemblesEvaluatesAndRunsTheProgram()
        {
            program.TypeLine("NEW");
            try
            {
                foreach (string line in new[] { "10 N = 0", "20 WHILE N < 2", "30 N = N + 1", "40 WEND", "50 PRINT \"MON\"", "CLS", "MONITOR" })
                {
                    program.TypeLine(line);
                }
                var found = new List<string>();
                foreach (var (command, expect) in new[] { ("?", " X     Execute the program"), ("! 6*7", "42"), ("L", "00040 WEND"),
                    ("S 40-40", "@   1: Wend"), ("D 40-40", "Jump "), ("J", "@while0:continue"), ("X", "MON"), ("Q", "Ready.") })
                {
                    // In the monitor CLS is no command, so the rows after the typed one are read.
                    program.TypeLine(command);
                    var lines = output();
                    found.Add(lines.Skip(lines.LastIndexOf(command) + 1).FirstOrDefault(l => l.Contains(expect.Trim())) ?? string.Join("\n", lines));
                }

                Assert.Equal(new[] { "X     Execute the program", "42", "00040 WEND", "00001 -- 00040 @   1: Wend",
                    "00022 [                         ] Jump                 6 [@while0:continue]", "00006 : @while0:continue", "MON", "Ready." }, found);
                Assert.Equal(new[] { "1" }, replies("PRINT 1"));
            }
            finally
            {
                program.TypeLine("NEW");
            }
        }

        [Fact]
        public void DebuggingStatementsReportOrStop()
        {
            // TRACE shows each line number as it runs; a failed ASSERT stops the program.
            Assert.Equal(new[] { "[20][30]T", "Assertion Failed error in line 60", "00060 ASSERT 1 = 2" },
                run("TRACE ON\nA = 1\nTRACE OFF\nPRINT \"T\"\nASSERT A = 1\nASSERT 1 = 2\nPRINT \"NOT\"\n"));

            // Ctrl+C stops a running program with BREAK ON, the default, and is ignored after BREAK OFF.
            Assert.Equal(new[] { "Break in line 20" }, run("PRINT \"\";\nWHILE 1: WEND\n", () => ctrlC()));
            Assert.Equal(new[] { "OFF", "x" }, run("BREAK OFF\nPRINT \"OFF\"\nK$ = \"\"\nWHILE K$ = \"\": K$ = INKEY$: WEND\nBREAK ON\nPRINT K$\n", () =>
            {
                waitForText("OFF");
                ctrlC();
                program.Run(() => { });
                keys("x");
            }));
        }

        // ------------------------------------------------------------------------------------------
        // The rules the groups rest on
        // ------------------------------------------------------------------------------------------

        [Fact]
        public void InputSplitsFieldsAsksForMissingOnesAndRedoesABadNumber()
        {
            var lines = run("INPUT \"V\"; A, B, C$, D$\nINPUT \"W\", E, F\nPRINT A; \"|\"; B; \"|\"; C$; \"|\"; D$; \"|\"; E; \"|\"; F\n", () =>
            {
                waitForText("V?");
                program.Type("1.5,,\"q, r\"");
                waitForText("??");
                program.Type("\" x \"");
                waitForText("W");
                program.Type("7, z");
                waitForText("Redo From Start");
                program.Type("8, 9");
            });

            Assert.Equal(new[] { "V? 1.5,,\"q, r\"", "?? \" x \"", "W7, z", "Redo From Start warning", "?? 8, 9", "Extra Ignored warning",
                "1.5|0|q, r| x |7|8" }, lines);
        }

        [Fact]
        public void PrintSeparatorsZonesTabsAndNumberFormats()
        {
            var lines = run("PRINT \"A\",\"B\"\nZONE 5\nPRINT \"A\",\"BCDEFG\",\"C\"\nPRINT \"X\",\nPRINT \"Y\";\nPRINT \"Z\" | \"P\"\n"
                + "PRINT SPC(2); \"S\"; TAB(6); \"T\"; TAB(1); \"U\"\nPRINT 1; -1; 0.5\n");
            Assert.Equal(new[] { "A               B", "A    BCDEFG    C", "X    YZ", "P", "S   TU", "1-10.5" }, lines);

            // Numbered programs run in legacy mode: numbers get a sign space and a trailing space, zones are 15 wide.
            Assert.Equal(new[] { "12 -3  .5 -.25", "A              B" }, run("10 PRINT 12; -3; 0.5; -0.25\n20 PRINT \"A\",\"B\"\n"));

            Assert.Equal(new[] { "Illegal Quantity error", "Illegal Quantity error", "Illegal Quantity error", "Illegal Quantity error",
                "Valid Modifier Expected error", "Illegal Direct error" },
                replies("ZONE 0", "ZONE 101", "PRINT SPC(-1)", "LOCATE 0, 1", "CURSOR", "INPUT A"));
        }

        [Fact]
        public void ArrayAndMatrixShapesAreChecked()
        {
            program.TypeLine("DIM SA(3), SB$(3), SM(1,1), SN(1,2), SP(2,1)");
            Assert.Equal(new[] { "Bad Subscript error", "Type Mismatch error", "Array Not Square Matrix error", "Array Not Matrix error",
                "Bad Subscript error", "Bad Subscript error", "Unable To Complete error", "Array Not Square Matrix error", "Array Not Vector error", "-1" },
                replies("ARRAY SA() = [1,2,3,4]", "ARRAY SB$() = [1]", "MAT SN() = IDN", "MAT SA() = CON",
                    "MAT SM() = SM() + SN()", "MAT SM() = SM() * SN()", "MAT SM() = ZER: MAT SM() = INV(SM())", "MAT SP() = TRN(SN())",
                    "ARRAY FIND SM(), 1 TO I", "ARRAY FIND SA(), 9 TO I: PRINT I"));
        }

        [Fact]
        public void TimersFireInDueOrderStopWhenOffAndCheckTheirSettings()
        {
            var lines = run("O$ = \"\"\nWHEN TIMER 1\nO$ = O$ + \"A\"\nEND WHEN\nWHEN TIMER 2\nO$ = O$ + \"B\"\nEND WHEN\n"
                + "TIMER 1 ON EVERY 300 FOR 2\nTIMER 2 ON EVERY 450 FOR 1\nWHILE LEN(O$) < 3: WEND\nPRINT O$\n"
                + "TIMER 1 ON EVERY 100\nWHILE LEN(O$) < 4: WEND\nTIMER 1 OFF\nPAUSE 300\nPRINT O$\n");
            // A is due at 300 and 600, B at 450; TIMER ON restarts A's count and TIMER OFF stops it.
            Assert.Equal(new[] { "ABA", "ABAA" }, lines);
            // A period of over 2,147,483 ms is still far off.
            Assert.Equal(new[] { "[]" }, run("O$ = \"\"\nWHEN TIMER 1\nO$ = \"A\"\nEND WHEN\nTIMER 1 ON EVERY 3000000\nPAUSE 200\nTIMER 1 OFF\nPRINT \"[\" + O$ + \"]\"\n"));

            Assert.Equal(new[] { "No Timer error in line 10", "Illegal Quantity error in line 30", "Illegal Quantity error" },
                new[] { run("TIMER 3 ON\n")[0], run("WHEN TIMER 1\nEND WHEN\nTIMER 1 ON EVERY 10\n")[0], replies("TIMER 0 OFF")[0] });
        }

        [Fact]
        public void FileModesEndOfFileAndMissingFiles()
        {
            string path = Path.Combine(folder, "stmts-modes.txt");
            try
            {
                var lines = run("OPEN \"stmts-modes.txt\" FOR OUTPUT AS #1\nPRINT #1, \"ONE\"\nCLOSE #1\n"
                    + "OPEN \"stmts-modes.txt\" FOR APPEND AS #1\nPRINT #1, \"TWO\";\nPRINT #1, \"2\", \"3\"\nCLOSE #1\n"
                    + "OPEN \"stmts-modes.txt\" FOR INPUT AS #1\nINPUT #1, A$, B$\nPRINT A$; \"|\"; B$; \"|\"; EOF(1)\n"
                    + "INPUT #1, C\nINPUT #1, D$\nGET #1, E\nPRINT C; \"|\"; D$; \"|\"; E; \"|\"; EOF(1); \"|\"; LOC(1); LOF(1)\nCLOSE #1\n");
                Assert.Equal(new[] { "ONE|TWO2|0", "3||-1|-1|1111" }, lines);

                Assert.Equal(new[] { "Access Denied error", "Access Denied error", "File Open error", "File Not Open error", "Illegal Quantity error",
                    "Type Mismatch error", "File \"stmts-none\" Not Found error", "File \"stmts-none\" Not Found error",
                    "File \"stmts-none\" Not Found error", "Directory Already Exists error" },
                    replies("OPEN \"stmts-modes.txt\" FOR OUTPUT AS #1: GET #1, X", "CLOSE ALL: OPEN \"stmts-modes.txt\" FOR INPUT AS #2: PRINT #2, \"X\"",
                        "OPEN \"stmts-modes.txt\" FOR INPUT AS #2", "CLOSE ALL: CLOSE #1", "OPEN \"stmts-modes.txt\" FOR INPUT AS #81",
                        "OPEN \"stmts-modes.txt\" FOR INPUT AS #1: INPUT #1, X", "OPEN \"stmts-none\" FOR INPUT AS #2",
                        "FILE DELETE \"stmts-none\"", "FILE COPY \"stmts-none\", \"stmts-x\"", "MKDIR \"..\""));
                Assert.Equal(new[] { "Directory \"" + Path.Combine(folder, "stmts-none") + "\" Not Found error" }, replies("RMDIR \"stmts-none\""));
                Assert.Equal(0, new FileInfo(path).Length);
            }
            finally
            {
                program.TypeLine("CLOSE ALL");
                File.Delete(path);
            }
        }
    }
}
