/*
 * Drives the BASIC interpreter through a shared fixture in two ways: typing lines as direct-mode
 * input and reading the visible screen rows back, or passing a whole program to RunLines and
 * comparing the printed lines it returns. The helpers type, output and after turn the screen into
 * a trimmed list and cut it at the last echo of a command, so each check sees only what that
 * command printed. Some tests also read the interpreter's stored Code lines, its current directory
 * or a private break flag read by reflection. Tests that write files, folders or program lines
 * remove them afterwards in finally blocks or by typing NEW.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The BASIC language as the interpreter compiles and runs it: statements typed in direct
    /// mode, the program commands, the core statements run from program files, the builtin
    /// functions, and the rules they rest on (precedence, loop bounds, nesting, the GOSUB stack,
    /// the DATA pointer, array bounds and error trapping).
    /// </summary>
    [Collection("Program")]
    public class LanguageTests
    {
        /// <summary>
        /// Shared by every test in the "Program" collection, so program lines, variables, mode and
        /// folder carry over from one test to the next unless a test resets them.
        /// </summary>
        private readonly ProgramFixture program;

        /// <summary>
        /// xUnit supplies the collection's one fixture instance, and tests in one collection do not
        /// run in parallel, so two tests never type onto the same screen at once.
        /// </summary>
        public LanguageTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>Clears the screen, types the lines one after another and returns the non-blank rows, trimmed.</summary>
        private List<string> type(params string[] lines)
        {
            // Clearing first means the returned rows start with this call's own echoes, so index
            // checks such as after(...)[0] are not thrown off by earlier output.
            program.TypeLine("CLS");
            // The lines are typed in order, so a later line sees what an earlier one set, as PRINT
            // LANGA * 2 sees LANGA = 7.
            foreach (string line in lines) program.TypeLine(line);
            return output();
        }

        /// <summary>
        /// Rows are trimmed before the blank check, so rows holding only padding drop out along
        /// with empty ones.
        /// </summary>
        private List<string> output() => program.ScreenLines().Select(l => l.Trim()).Where(l => l != "").ToList();

        /// <summary>The rows printed after the last row showing the typed command.</summary>
        private static List<string> after(List<string> lines, string command) => lines.Skip(lines.LastIndexOf(command) + 1).ToList();

        /// <summary>
        /// GetField takes the field name as a string, so if breakOn is renamed it returns null and
        /// GetValue throws at run time instead of failing to compile.
        /// </summary>
        private bool breakOn() => program.Run(() => (bool)typeof(BrivoZo.Liquid.BasicInterpreter)
            .GetField("breakOn", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(program.Interpreter));

        /// <summary>
        /// Relative names in SAVE, MKDIR and DIR resolve against this directory, so paths built
        /// from it let the tests check the disk directly.
        /// </summary>
        private string folder => program.Run(() => program.Interpreter.CurrentDirectory);

        // ------------------------------------------------------------------------------------------
        // Direct mode and the program commands
        // ------------------------------------------------------------------------------------------

        [Fact]
        public void DirectModeRunsTypedStatementsAndStaysReadyAfterASyntaxError()
        {
            // 2+3*4 prints 14, not 20, so multiplication binds first; PRINT 2+ gives Syntax error
            // and the next line still runs, and every typed line is echoed before its output.
            var lines = type("PRINT 2+3*4", "LANGA = 7", "PRINT LANGA * 2", "PRINT 2+", "PRINT \"STILL READY\"");

            Assert.Equal(new[] { "PRINT 2+3*4", "14", "LANGA = 7", "PRINT LANGA * 2", "14",
                "PRINT 2+", "Syntax error", "PRINT \"STILL READY\"", "STILL READY" }, lines);
        }

        [Fact]
        public void NumberedLinesAreListedByRangeRunAndClearedByNew()
        {
            var lines = type("NEW", "LEGACY", "10 PRINT \"ONE\"", "20 PRINT \"TWO\"", "30 PRINT \"THREE\"",
                "LIST 20-30", "LIST -20", "RUN", "NEW", "LIST");

            Assert.Equal(new[] { "LEGACY MODE", "00020 PRINT \"TWO\"", "00030 PRINT \"THREE\"", "LIST -20" },
                after(lines, "LIST 20-30").Take(4));
            Assert.Equal(new[] { "LEGACY MODE", "00010 PRINT \"ONE\"", "00020 PRINT \"TWO\"", "RUN" },
                after(lines, "LIST -20").Take(4));
            // After NEW, LIST prints only its mode header because no program lines remain.
            Assert.Equal(new[] { "ONE", "TWO", "THREE", "NEW", "LIST", "LEGACY MODE" }, after(lines, "RUN"));
        }

        [Fact]
        public void SaveLoadDirDeleteAndRenumberWorkOnTheProgramInMemory()
        {
            // SAVE gets a name without extension; the file checked on disk carries .bas.
            string path = Path.Combine(folder, "lang-prog.bas");
            try
            {
                type("NEW", "10 PRINT \"ALPHA\"", "20 PRINT \"BETA\"", "30 PRINT \"GAMMA\"", "SAVE \"lang-prog\"", "NEW");
                // The saved file holds the number, a space and the statement with no zero padding,
                // and NEW then empties Code, so only LOAD can bring the lines back.
                Assert.Equal(new[] { "10 PRINT \"ALPHA\"", "20 PRINT \"BETA\"", "30 PRINT \"GAMMA\"" }, File.ReadAllLines(path));
                Assert.Equal(0, program.Run(() => program.Interpreter.Code.Count));

                // DELETE 20 removes BETA; RENUMBER 100, 5 gives the two lines left 100 and 105,
                // start then step, in their old order.
                var lines = type("LOAD \"lang-prog\"", "DELETE 20", "RENUMBER 100, 5", "DIR");
                Assert.Contains("Loaded \"lang-prog.bas\"", lines);
                Assert.Contains(after(lines, "DIR"), l => l.Contains("lang-prog.bas"));
                // Code holds pairs of line number and statement text, the text stored without its
                // number.
                var code = program.Run(() => program.Interpreter.Code.ToList());
                Assert.Equal(new[] { 100, 105 }, code.Select(c => c.Key));
                Assert.Equal(new[] { "PRINT \"ALPHA\"", "PRINT \"GAMMA\"" }, code.Select(c => c.Value));
            }
            finally
            {
                // This runs even when an assertion fails, so the file and the program lines do not
                // leak into later tests.
                File.Delete(path);
                program.TypeLine("NEW");
            }
        }

        [Fact]
        public void DirOfASubfolderListsItsFilesAfterAChdir()
        {
            string sub = Path.Combine(folder, "lang-sub");
            try
            {
                type("MKDIR \"lang-sub\"");
                // The file is written through System.IO, so DIR can show it only if MKDIR made the
                // folder inside the interpreter's current directory.
                File.WriteAllText(Path.Combine(sub, "lang-inside.txt"), "");
                // CHDIR in and back out with .. ends in the starting directory, so the relative
                // name in DIR still points at the new folder.
                var lines = type("CHDIR \"lang-sub\"", "CHDIR \"..\"", "DIR \"lang-sub\"");
                Assert.Contains(after(lines, "DIR \"lang-sub\""), l => l.Contains("lang-inside.txt"));
            }
            finally
            {
                // Recursive, because the folder still holds the test file.
                Directory.Delete(sub, true);
            }
        }

        [Fact]
        public void AutoNumbersTypedLinesAndFormatIndentsBlocks()
        {
            // AUTO prompts the next number after each line; an empty numbered line ends it.
            type("NEW", "AUTO 10", "10 FOR I = 1 TO 2", "PRINT I", "A = I", "NEXT", "");
            var code = program.Run(() => program.Interpreter.Code.ToList());
            Assert.Equal(new[] { 10, 20, 30, 40 }, code.Select(c => c.Key));

            // FORMAT rewrites the stored lines: the two inside the FOR gain four spaces, read back
            // from Code rather than the screen.
            type("FORMAT");
            Assert.Equal(new[] { "    PRINT I", "    A = I" }, program.Run(() => new[] { program.Interpreter.Code[20], program.Interpreter.Code[30] }));
            program.TypeLine("NEW");
        }

        [Fact]
        public void ModeLvarHelpAndCreditsCommandsPrintTheirText()
        {
            // Each mode switch prints its mode name, and LIST of the empty program prints only the
            // current mode's header, which gives the seven rows below.
            var lines = type("NEW", "MODERN", "LIST", "LEGACY", "LIST");
            Assert.Equal(new[] { "MODERN MODE", "LIST", "MODERN MODE", "LEGACY", "LEGACY MODE", "LIST", "LEGACY MODE" },
                after(lines, "MODERN"));

            lines = type("LANGW = 5", "LVAR");
            Assert.Equal("VARIABLES", after(lines, "LVAR")[0]);
            // LVAR shows the name in lower case though it was typed LANGW, with the type DOUBLE
            // and the value 5.
            Assert.Matches(@"^DOUBLE\s+langw\s+5$", after(lines, "LVAR")[1]);

            lines = type("HELP", "CREDITS");
            // Only the start of a HELP row is matched, while the CREDITS banner must match a whole
            // row.
            Assert.Contains(lines, l => l.StartsWith("LIST [first][-last]"));
            Assert.Contains("**** Liquid BASIC 2025 ****", after(lines, "CREDITS"));
        }

        [Fact]
        public void ResetKeepsTheProgramAndHardResetClearsProgramAndVariables()
        {
            var lines = type("NEW", "LEGACY", "10 PRINT \"KEEP\"", "LANGV = 5", "RESET", "LIST", "PRINT LANGV");
            Assert.Equal(new[] { "LEGACY MODE", "00010 PRINT \"KEEP\"", "PRINT LANGV", "5" }, after(lines, "LIST"));

            // HARD RESET empties Code and drops LANGV, and an unset numeric variable prints 0.
            program.TypeLine("HARD RESET");
            Assert.Equal(0, program.Run(() => program.Interpreter.Code.Count));
            lines = type("PRINT LANGV");
            Assert.Equal("0", after(lines, "PRINT LANGV")[0]);
        }

        // ------------------------------------------------------------------------------------------
        // The core language
        // ------------------------------------------------------------------------------------------

        [Fact]
        public void LetAndIfInBlockAndOneLineForms()
        {
            // A runs 1, 3, 5: SMALL, then MID and THREE, then BIG, and after NEXT A is 7. With A =
            // 6 false, both PRINT NOT and PRINT BOTH run, so a colon after ELSE keeps the next
            // statement in that branch. IF ... GOTO without THEN skips SKIPPED, and B is 7 * 10 =
            // 70.
            var lines = program.RunLines(
                "FOR A = 1 TO 5 STEP 2\n" +
                "IF A > 4 THEN\nPRINT \"BIG\"\nELSE IF A > 2 THEN\nPRINT \"MID\"\nELSE\nPRINT \"SMALL\"\nEND IF\n" +
                "IF A = 3 THEN\nPRINT \"THREE\"\nEND IF\n" +
                "NEXT\n" +
                "IF A = 7 THEN PRINT \"SEVEN\" ELSE PRINT \"NOT\"\n" +
                "IF A = 6 THEN PRINT \"SIX\" ELSE PRINT \"NOT\": PRINT \"BOTH\"\n" +
                "IF A = 7 GOTO DONE\nPRINT \"SKIPPED\"\nDONE:\n" +
                "LET B = A * 10\nPRINT B\n");

            Assert.Equal(new[] { "SMALL", "MID", "THREE", "BIG", "SEVEN", "NOT", "BOTH", "70" }, lines);
        }

        [Fact]
        public void ForWhileAndDoLoops()
        {
            // STEP 4 gives 1, 5, 9 since 13 passes 10; NEXT B, A closes both loops. N reaches 3 in
            // the WHILE, 0 with LOOP UNTIL, then 3 and 6 under DO WHILE N < 4 tested first, then
            // 7, 8, 9 under LOOP WHILE tested after each pass.
            var lines = program.RunLines(
                "FOR I = 1 TO 10 STEP 4\nPRINT \"F\" + STR$(I)\nNEXT I\n" +
                "FOR A = 1 TO 2: FOR B = 1 TO 2\nPRINT A * 10 + B\nNEXT B, A\n" +
                "N = 0\nWHILE N < 3\nN = N + 1\nWEND\nPRINT \"W\" + STR$(N)\n" +
                "DO\nN = N - 1\nLOOP UNTIL N = 0\nPRINT \"U\" + STR$(N)\n" +
                "DO WHILE N < 4\nN = N + 3\nLOOP\nPRINT \"D\" + STR$(N)\n" +
                "DO\nN = N + 1\nLOOP WHILE N < 9\nPRINT \"L\" + STR$(N)\n");

            Assert.Equal(new[] { "F1", "F5", "F9", "11", "12", "21", "22", "W3", "U0", "D6", "L9" }, lines);
        }

        [Fact]
        public void SelectCaseTakesValuesListsRangesAndElse()
        {
            // CASE 4 TO 5 matches both ends and 6 falls to CASE ELSE; "B" lies within "A" TO "C".
            // The last SELECT has no match and no CASE ELSE, so nothing prints and END follows.
            var lines = program.RunLines(
                "FOR I = 1 TO 6\nSELECT CASE I\nCASE 1\nPRINT \"ONE\"\nCASE 2, 3\nPRINT \"TWO-THREE\"\n" +
                "CASE 4 TO 5\nPRINT \"FOUR-FIVE\"\nCASE ELSE\nPRINT \"OTHER\"\nEND SELECT\nNEXT\n" +
                "S$ = \"B\"\nSELECT S$\nCASE \"X\"\nPRINT \"X\"\nCASE \"A\" TO \"C\"\nPRINT \"A-C\"\nEND SELECT\n" +
                "SELECT S$\nCASE \"Z\"\nPRINT \"Z\"\nEND SELECT\nPRINT \"END\"\n");

            Assert.Equal(new[] { "ONE", "TWO-THREE", "TWO-THREE", "FOUR-FIVE", "FOUR-FIVE", "OTHER", "A-C", "END" }, lines);
        }

        [Fact]
        public void GotoGosubAndOnGotoGosubInNumberedLines()
        {
            // GOSUB 100 prints SUB and returns to 20 for BACK; ON 2 picks the second target 70, so
            // SIXTY and NONE never print; ON 3 with two targets falls through to 80; ON 1 GOSUB
            // prints SUB and returns to 90, which jumps to END.
            var lines = program.RunLines(
                "10 GOSUB 100\n20 PRINT \"BACK\"\n30 N = 2\n40 ON N GOTO 60, 70\n50 PRINT \"NONE\"\n" +
                "60 PRINT \"SIXTY\"\n70 PRINT \"SEVENTY\"\n75 ON 3 GOTO 60, 70\n80 ON 1 GOSUB 100, 200\n90 GOTO 200\n" +
                "100 PRINT \"SUB\"\n110 RETURN\n200 PRINT \"END\"\n");

            Assert.Equal(new[] { "SUB", "BACK", "SEVENTY", "SUB", "END" }, lines);
        }

        [Fact]
        public void DimAndRedimArraysOfUpToEightDimensionsAndTypedVariables()
        {
            // E(0,1,0) and E(0,0,1) must be separate cells for 1 to print. REDIM PRESERVE keeps
            // A(3) = 5 for 5 + 1 = 6, a plain REDIM clears it to 0, and X AS INT stores 3.7 as 3,
            // not 4.
            var lines = program.RunLines(
                "DIM A(10), B$(2, 3)\nA(3) = 5\nB$(1, 2) = \"HI\"\nPRINT A(3)\nPRINT B$(1, 2)\n" +
                "DIM C(1,1,1,1,1,1,1,1)\nC(1,1,1,1,1,1,1,1) = 8\nPRINT C(1,1,1,1,1,1,1,1)\n" +
                "DIM E(1,1,1)\nE(0,1,0) = 1\nE(0,0,1) = 2\nPRINT E(0,1,0)\n" +
                "REDIM PRESERVE A(20)\nA(20) = 1\nPRINT A(3) + A(20)\nREDIM A(5)\nPRINT A(3)\n" +
                "DIM X AS INT, Y AS STRING\nX = 3.7\nY = \"S\"\nPRINT X\nPRINT Y\n");

            Assert.Equal(new[] { "5", "HI", "8", "1", "6", "0", "3", "S" }, lines);
        }

        [Fact]
        public void DataReadAndRestore()
        {
            // READ takes 1, TWO and -3 across both DATA lines; RESTORE rewinds so D is 1, and
            // RESTORE SECOND restarts at that label's DATA, so E(1) reads -3.
            var lines = program.RunLines(
                "DATA 1, \"TWO\"\nSECOND:\nDATA -3, 4\n" +
                "READ A, B$, C\nPRINT A\nPRINT B$\nPRINT C\n" +
                "RESTORE\nREAD D\nPRINT D\nRESTORE SECOND\nDIM E(1)\nREAD E(1)\nPRINT E(1)\n");

            Assert.Equal(new[] { "1", "TWO", "-3", "1", "-3" }, lines);
        }

        [Fact]
        public void ConstAndUserDefinedTypes()
        {
            // S.A.X + S.B.Y + PTS(2).Y = 1 + 2 + 7 = 10, and T = S copies the nested record, so
            // T.B.Y reads 2.
            var lines = program.RunLines(
                "CONST K = 6.5\nTYPE VEC\nFIELD X, Y\nEND TYPE\nTYPE SEG\nFIELD A AS VEC, B AS VEC, NAME$\nEND TYPE\n" +
                "DIM S AS SEG\nS.A.X = 1\nS.B.Y = 2\nS.NAME$ = \"L\"\nDIM PTS(2) AS VEC\nPTS(2).Y = 7\n" +
                "PRINT K\nPRINT S.A.X + S.B.Y + PTS(2).Y\nPRINT S.NAME$\nDIM T AS SEG\nT = S\nPRINT T.B.Y\n");

            Assert.Equal(new[] { "6.5", "10", "L", "2" }, lines);
        }

        [Fact]
        public void ContinueExitAndClr()
        {
            var lines = program.RunLines(
                "FOR I = 1 TO 5\nIF I = 2 THEN CONTINUE\nIF I = 4 THEN EXIT FOR\nPRINT I\nNEXT\nPRINT \"I\" + STR$(I)\n" +
                "DO\nIF I = 9 THEN EXIT DO\nI = I + 1\nLOOP\nPRINT \"I\" + STR$(I)\n" +
                "CLR\nPRINT \"I\" + STR$(I)\n");

            Assert.Equal(new[] { "1", "3", "I4", "I9", "I0" }, lines);
        }

        [Fact]
        public void DefFunctionAndCall()
        {
            // A function of two arguments checks that every argument is read before the call.
            var lines = program.RunLines(
                "DEF FNA(X) = X * 2\nPRINT FNA(4)\n" +
                "FUNCTION SUMUP(A, B)\nRETURN A + B\nEND FUNCTION\nPRINT SUMUP(2, 3)\n" +
                "CALL SUMUP(10, 1) TO R\nPRINT R\n" +
                "FUNCTION FACT(N)\nIF N <= 1 THEN RETURN 1\nRETURN N * FACT(N - 1)\nEND FUNCTION\nPRINT FACT(5)\n" +
                "FUNCTION BUMP(REF V)\nV = V + 1\nEND FUNCTION\nQ = 1\nCALL BUMP(REF Q)\nPRINT Q\n");

            // FNA(4) = 8, SUMUP(2, 3) = 5, CALL ... TO R stores 11, FACT(5) recurses to 120, and
            // REF lets BUMP raise Q from 1 to 2.
            Assert.Equal(new[] { "8", "5", "11", "120", "2" }, lines);

            // A ref argument must be a string where the parameter is one, and a number where it is not.
            Assert.Contains("Bad Type error in line 50", program.RunLines("FUNCTION F(REF V)\nV = V + 1\nEND FUNCTION\nS$ = \"A\"\nCALL F(REF S$)\n"));
            Assert.Contains("Bad Type error in line 50", program.RunLines("FUNCTION F(REF V())\nV(1) = 1\nEND FUNCTION\nDIM S$(3)\nCALL F(REF S$())\n"));
        }

        [Fact]
        public void FibersStartYieldAndResume()
        {
            // START runs COUNTER to its YIELD (F1), MAIN prints, RESUME runs to the next YIELD
            // (F2), and the second RESUME ends it, so ISDONE goes from 0 to -1. START GEN takes
            // the first yielded 10 unprinted; each GEN() call resumes and returns the next, 20
            // then 30. PAIR(3, 4) prints 34.
            var lines = program.RunLines(
                "FIBER COUNTER()\nFOR I = 1 TO 2\nPRINT \"F\" + STR$(I)\nYIELD\nNEXT\nEND FIBER\n" +
                "FIBER GEN()\nFOR K = 1 TO 3\nYIELD RETURN K * 10\nNEXT\nEND FIBER\n" +
                "START COUNTER()\nPRINT \"MAIN\"\nRESUME COUNTER()\nPRINT FIBER.ISDONE(COUNTER())\n" +
                "RESUME COUNTER()\nPRINT FIBER.ISDONE(COUNTER())\n" +
                "START GEN()\nPRINT GEN()\nPRINT GEN()\n" +
                "FIBER PAIR(A, B)\nPRINT A * 10 + B\nEND FIBER\nSTART PAIR(3, 4)\n");

            Assert.Equal(new[] { "F1", "MAIN", "F2", "0", "-1", "20", "30", "34" }, lines);
            Assert.Contains("Bad Type error in line 40", program.RunLines("FIBER F(REF V)\nEND FIBER\nS$ = \"A\"\nSTART F(REF S$)\n"));
        }

        [Fact]
        public void ErrorTrapResumeAndWhenError()
        {
            var lines = program.RunLines(
                "TRAP HANDLER\nERROR 5\nPRINT \"NEXT\"\nTRAP RESUME NEXT\nX = 1 / 0\nPRINT \"ERR\" + STR$(ERR)\nTRAP OFF\n" +
                "WHEN ERROR\nPRINT \"WHEN\" + STR$(ERR)\nEXIT WHEN\nEND WHEN\nERROR 9\nPRINT \"AFTER\"\nEND\n" +
                "HANDLER:\nPRINT \"TRAPPED\" + STR$(ERR) + STR$(ERL)\nRESUME NEXT\n");

            Assert.Equal(new[] { "TRAPPED520", "NEXT", "ERR37", "WHEN9", "AFTER" }, lines);
        }

        [Fact]
        public void EndStopsQuietlyAndStopReportsABreak()
        {
            // END stops with no message; STOP reports Break with its line, 20 here, and neither
            // reaches the last PRINT.
            Assert.Equal(new[] { "BEFORE" }, program.RunLines("PRINT \"BEFORE\"\nEND\nPRINT \"AFTER\"\n"));
            Assert.Equal(new[] { "BEFORE", "Break in line 20" }, program.RunLines("PRINT \"BEFORE\"\nSTOP\nPRINT \"AFTER\"\n"));
        }

        [Fact]
        public void TrackEchoesStoresUntilTrackOffAndBreakSetsTheFlag()
        {
            // While A is tracked the store of 9 echoes as [a=9] in lower case; after TRACK OFF A,
            // storing 10 is not echoed.
            var lines = program.RunLines("BREAK OFF\nTRACK A\nA = 9\nPRINT\nTRACK OFF A\nA = 10\nPRINT A\n");
            Assert.Equal(new[] { "[a=9]", "10" }, lines);
            Assert.False(breakOn());

            // BREAK ON right after BREAK OFF shows the flag changing, not just keeping a default.
            program.RunLines("BREAK OFF\nBREAK ON\n");
            Assert.True(breakOn());
        }

        [Fact]
        public void BreakpointStopsTheProgramInTheDebugger()
        {
            program.TypeLine("CLS");
            // The callback waits until BREAKPOINT has put the interpreter into single stepping,
            // then finds ONE printed and TWO not yet.
            program.RunProgramFile("PRINT \"ONE\"\nBREAKPOINT\nPRINT \"TWO\"\n", () =>
            {
                program.WaitFor(() => program.Interpreter.IsProgramSingleStepping, "the breakpoint");
                var lines = output();
                Assert.Contains("ONE", lines);
                Assert.DoesNotContain("TWO", lines);
                // Stopping the program and hiding the debugger means the next test does not start
                // paused with the debugger open.
                program.Run(() =>
                {
                    program.Interpreter.StopProgram();
                    program.Interpreter.BasicView.HideDebugger();
                });
            });
            program.TypeLine("LEGACY");
        }

        [Fact]
        public void BuiltinFunctionsAndReservedVariables()
        {
            // CINT(3.6) = 4, CLNG(7.2) = 7 and CBYT(300) = 44, the value wrapping past 255, total
            // 55; BIN$(5), OCT$(8) and HEX$(255) join 101, 10 and FF. Next, 3 + 4 + 3 - 1 + 1 + 2
            // + 3 + 2 = 17, CLAMP(5, 0, 3) giving 3; then 9 - 3 + 5 + 5 + 8 = 24, BIT.SET(0, 3)
            // giving 8.
            var lines = program.RunLines(
                "PRINT CINT(3.6) + CLNG(7.2) + CBYT(300)\nPRINT BIN$(5) + OCT$(8) + HEX$(255)\n" +
                "PRINT ABS(-3) + SQR(16) + INT(3.7) + SGN(-4) + FLOOR(1.8) + CEIL(1.2) + CLAMP(5, 0, 3) + ROUND(2.4)\n" +
                "PRINT MAX(3, 9) - MIN(3, 9) + NORM(3, 4) + LERP(0, 10, 0.5) + BIT.SET(0, 3)\n" +
                "PRINT LEFT$(\"HELLO\", 2) + MID$(\"HELLO\", 2, 3) + RIGHT$(\"HELLO\", 1) + CHR$(66) + UCASE$(\"ab\") + LCASE$(\"CD\")\n" +
                "PRINT LEN(\"ABC\") + ASC(\"A\") + VAL(\"12\") + INSTR(\"HELLO\", \"L\")\n" +
                "PRINT TRIM$(\"  X \") + STRREPEAT$(\"AB\", 2) + STRREVERSE$(\"ABC\") + STRREPLACE$(\"AXA\", \"X\", \"Y\") + PARSE$(\"A,B,C\", 2) + PARSE$(\"A,,C\", 3)\n" +
                "PRINT INT.MAX\nPRINT TEXT.COLUMNS\nPRINT LEN(TIME$) + LEN(DATE$)\nPRINT ERR$(34)\n");

            // MID$ and INSTR count from 1: MID$("HELLO", 2, 3) is ELL and INSTR finds L at 3, so 3
            // + 65 + 12 + 3 = 83. PARSE$("A,,C", 3) gives C, so an empty field counts. TIME$ and
            // DATE$ change, so only their total length 18 is checked.
            Assert.Equal(new[] { "55", "10110FF", "17", "24", "HEELLOBABcd", "83", "XABABCBAAYABC",
                "2147483647", "80", "18", "Bad Subscript error" }, lines);
        }

        // ------------------------------------------------------------------------------------------
        // The rules the statements rest on
        // ------------------------------------------------------------------------------------------

        [Fact]
        public void OperatorPrecedenceAndAssociativity()
        {
            // 2 + 12 - 3 = 11; 10 - 4 - 3 groups left to 3; -2 ^ 2 = -4, so ^ binds tighter than
            // unary minus; 7 MOD 3 + 1 = 2. Comparisons give -1 for true, and AND binds before OR:
            // (true AND false) OR true is -1.
            var lines = program.RunLines(
                "PRINT 2 + 3 * 4 - 6 / 2\nPRINT (2 + 3) * 4\nPRINT 10 - 4 - 3\nPRINT 2 ^ 3 * 2\nPRINT -2 ^ 2\n" +
                "PRINT 7 MOD 3 + 1\nPRINT 1 + 2 = 3\nPRINT 1 = 1 AND 2 > 3 OR 1 < 2\nPRINT NOT 0\n");

            Assert.Equal(new[] { "11", "20", "3", "16", "-4", "2", "-1", "-1", "-1" }, lines);
            // MOD by zero raises the same error as division by zero.
            Assert.Contains("Division By Zero error in line 10", program.RunLines("PRINT 7 MOD 0\n"));
        }

        [Fact]
        public void LoopBoundsAndStepSigns()
        {
            // A loop whose start is already past the limit runs no pass and leaves the start value;
            // otherwise the counter ends one step past the limit.
            var lines = program.RunLines(
                "FOR I = 1 TO 2 STEP 0.5\nPRINT I\nNEXT\nPRINT \"A\" + STR$(I)\n" +
                "FOR I = 5 TO 1 STEP -2\nPRINT I\nNEXT\nPRINT \"B\" + STR$(I)\n" +
                "FOR I = 3 TO 1\nPRINT \"NEVER\"\nNEXT\nPRINT \"C\" + STR$(I)\n" +
                "FOR I = 1 TO 3 STEP -1\nPRINT \"NEVER\"\nNEXT\nPRINT \"D\" + STR$(I)\n" +
                "L = 2\nFOR I = 1 TO L\nL = 5\nNEXT\nPRINT \"E\" + STR$(I)\n");

            // STEP 0.5 runs 1, 1.5, 2 and leaves 2.5; STEP -2 runs 5, 3, 1 and leaves -1; 3 TO 1
            // and 1 TO 3 STEP -1 run no pass. The limit is read once: L = 5 inside does not extend
            // the loop, so it ends at 3.
            Assert.Equal(new[] { "1", "1.5", "2", "A2.5", "5", "3", "1", "B-1", "C3", "D1", "E3" }, lines);
        }

        [Fact]
        public void NestedBlocksWithContinueAndExitOfTheirKind()
        {
            // I = 1: J = 1 exits the DO at once, J = 2 hits CONTINUE WHILE, J = 3 prints D13, then
            // END1. I = 2: J = 1 prints S21, J = 3 leaves the WHILE from inside SELECT, and
            // CONTINUE FOR skips END2. I = 3 prints D33 and END3.
            var lines = program.RunLines(
                "FOR I = 1 TO 3\nJ = 0\nWHILE J < 3\nJ = J + 1\nIF J = 2 THEN CONTINUE WHILE\n" +
                "SELECT CASE I\nCASE 2\nIF J = 3 THEN EXIT WHILE\nPRINT \"S\" + STR$(I) + STR$(J)\n" +
                "CASE ELSE\nDO\nIF J = 1 THEN EXIT DO\nPRINT \"D\" + STR$(I) + STR$(J)\nEXIT DO\nLOOP\nEND SELECT\nWEND\n" +
                "IF I = 2 THEN CONTINUE FOR\nPRINT \"END\" + STR$(I)\nNEXT\n");

            Assert.Equal(new[] { "D13", "END1", "S21", "D33", "END3" }, lines);
        }

        [Fact]
        public void BlockMismatchesAreReportedWhenCompiling()
        {
            // Nothing runs: the PRINT before the bad line is compiled but never started.
            Assert.Equal(new[] { "EXIT FOR Without FOR error in line 20", "00020 EXIT FOR" }, program.RunLines("PRINT \"X\"\nEXIT FOR\n"));
            // CONTINUE FOR in a WHILE with no enclosing FOR gets the EXIT FOR message.
            Assert.Contains("EXIT FOR Without FOR error in line 20", program.RunLines("WHILE 1\nCONTINUE FOR\nWEND\n"));
            Assert.Contains("FOR Without NEXT error in line 20", program.RunLines("FOR I = 1 TO 2\nPRINT I\n"));
            Assert.Contains("IF Without END IF error in line 20", program.RunLines("IF 1 THEN\nPRINT 1\n"));
            // Only the first row is checked, without a line number.
            Assert.Contains("FUNCTION Without END FUNCTION error", program.RunLines("FUNCTION F(X)\nRETURN X\n").FirstOrDefault());
            // IF with neither THEN nor GOTO is a syntax error.
            Assert.Contains("Syntax error in line 10", program.RunLines("IF 1 PRINT 1\nPRINT 2\n"));
            // Assigning to a CONST is rejected before anything runs.
            Assert.Contains("Variable Is Constant error in line 20", program.RunLines("CONST K = 1\nK = 2\n"));
        }

        [Fact]
        public void GosubNestsReturnsInOrderAndReportsItsLimits()
        {
            // Each RETURN goes back to the latest GOSUB, so A2 prints after B and MAIN last.
            Assert.Equal(new[] { "A1", "B", "A2", "MAIN" },
                program.RunLines("GOSUB A\nPRINT \"MAIN\"\nEND\nA:\nPRINT \"A1\"\nGOSUB B\nPRINT \"A2\"\nRETURN\nB:\nPRINT \"B\"\nRETURN\n"));
            Assert.Contains("Stack Overflow error in line 60", program.RunLines("N = 0\nGOSUB DEEP\nEND\nDEEP:\nN = N + 1\nGOSUB DEEP\nRETURN\n"));
            Assert.Contains("RETURN Without GOSUB error in line 20", program.RunLines("PRINT 1\nRETURN\n"));
        }

        [Fact]
        public void DataPointerRunsOutAndChecksTypes()
        {
            // A + B prints 3, then READ C finds the data used up, and the error is followed by a
            // listing of the failing line.
            Assert.Equal(new[] { "3", "Out Of Data error in line 40", "00040 READ C" },
                program.RunLines("DATA 1, 2\nREAD A, B\nPRINT A + B\nREAD C\n"));
            // A string read into a numeric variable is a type mismatch.
            Assert.Contains("Type Mismatch error in line 20", program.RunLines("DATA \"S\"\nREAD A\n"));
        }

        [Fact]
        public void ArrayBoundsAndDimensionErrors()
        {
            // DIM A(3) allows index 3, so the bound includes its value and A(4) fails; Take(2)
            // drops the listing after the error.
            Assert.Equal(new[] { "OK", "Bad Subscript error in line 40" }, program.RunLines("DIM A(3)\nA(3) = 1\nPRINT \"OK\"\nA(4) = 1\n").Take(2));
            Assert.Contains("Bad Subscript error in line 20", program.RunLines("DIM A(3)\nPRINT A(-1)\n"));
            Assert.Contains("Illegal Quantity error in line 10", program.RunLines("DIM A(-1)\n"));
            // Nine dimensions, one past the eight used earlier, end in Out Of Memory.
            Assert.Contains("Out Of Memory error in line 10", program.RunLines("DIM D(1,1,1,1,1,1,1,1,1)\n"));
            // An element of a name that was never DIMmed cannot be assigned.
            Assert.Contains("Undeclared Array error in line 10", program.RunLines("Z(2) = 1\n"));
        }

        [Fact]
        public void ErrorTrappingResumesWhereTold()
        {
            // RESUME label continues there; an error with TRAP OFF ends the program.
            Assert.Equal(new[] { "ERR3430", "DONE" },
                program.RunLines("TRAP H\nDIM A(2)\nA(3) = 1\nPRINT \"NEVER\"\nH:\nPRINT \"ERR\" + STR$(ERR) + STR$(ERL)\nRESUME DONE\nDONE:\nPRINT \"DONE\"\n"));
            // The first program prints ERR 34 and ERL 30 together as ERR3430. Here TRAP OFF
            // cancels TRAP H, so the bad subscript ends the run with the message and the line
            // listing.
            Assert.Equal(new[] { "Bad Subscript error in line 40", "00040 A(3) = 1" },
                program.RunLines("TRAP H\nTRAP OFF\nDIM A(2)\nA(3) = 1\nEND\nH:\nPRINT \"NEVER\"\n"));
        }
    }
}
