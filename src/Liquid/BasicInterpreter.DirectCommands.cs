/*
 * Runs the direct-mode editing commands (AUTO, DELETE, RENUMBER, FORMAT, EDIT), the reset and quit
 * commands, and a small monitor for looking inside the compiler. Each blitz method reads its
 * arguments from the shared token stream through currToken, GetNextToken and Match, and requires
 * the line to end at EOL before it acts. Most of them then work on `program`, a SortedList from
 * line number to source text. The monitor commands stage and compile the whole program with
 * directMode briefly set to false. They then read the compiler's shared instructions, breadCrumbs,
 * targets and restorePoints.
 */
using System.Reflection.Metadata.Ecma335;


namespace BrivoZo.Liquid;

public partial class BasicInterpreter : AppletKit
{
    // -----------------------------------------------------------------------------------------------------------------
    // 
    // BEGIN MORE BASIC COMMANDS
    // 
    // -----------------------------------------------------------------------------------------------------------------
    private void blitzAuto()
    {
        // Without an argument the increment falls back to the LINEFEED constant.
        int increment = LINEFEED;

        if (currToken == Token.Value)
        {
            FatToken token = scanner.GetFatToken();
            // A literal such as 10.5 is rejected here, so the cast below only ever sees a whole
            // value.
            if (!token.IsInt)
            {
                throw new BasicException(BasicError.ValidLineIncrementExpected);
            }

            increment = (int)token.Value.Real;
            GetNextToken();
        }
        Match(Token.EOL);

        // The new increment is stored only after Match(EOL) succeeds, so a malformed line leaves
        // the previous setting in place.
        autoIncrement = increment;
    }

    private void blitzDelete()
    {
        int startLine;
        int endLine;

        // When parseLineRange reports failure, nothing is deleted.
        if (!parseLineRange(out startLine, out endLine))
        {
            return;
        }

        if (program.Count == 0)
        {
            return;
        }

        SortedList<int, string> progCopy = new SortedList<int, string>();

        foreach (KeyValuePair<int, string> item in program)
        {
            int lineNumber = item.Key;
            string code = item.Value;

            if (lineNumber >= startLine && lineNumber <= endLine)
            {
                // Skip
            }
            else
            {
                progCopy[lineNumber] = code;
            }
        }

        // The filtered copy replaces the program wholesale; removing entries inside the foreach
        // would modify the collection during enumeration.
        program = progCopy;

        // Listeners are notified even when no line fell inside the range.
        BroadcastEvent("programChanged", "");
    }

    private void blitzRenumber()
    {

        // Both values default to LINEFEED. The start is read only when the first token is a
        // number, and the increment only after a comma, so "RENUMBER ,5" keeps the default start.
        int startLine = LINEFEED;
        int increment = LINEFEED;

        if (currToken == Token.Value)
        {
            if (!parseLineNumber(out startLine))
            {
                return;
            }
        }

        if (currToken == Token.Comma)
        {
            GetNextToken();
            if (!parseLineNumber(out increment))
            {
                return;
            }
        }

        Match(Token.EOL);

        // The only difference between the modes is the third argument passed to renumber: false in
        // modern mode, true in legacy mode.
        if (modernMode)
        {
            renumber(startLine, increment, false);
        }
        else
        {
            renumber(startLine, increment, true);
        }
    }

    private void blitzFormat()
    {
        // When no integer is given, the spares count defaults to 4.
        int spares = 4;

        if (currToken == Token.Value)
        {
            FatToken token = scanner.GetFatToken();
            if (!token.IsInt)
            {
                throw new BasicException(BasicError.SyntaxError);
            }

            spares = (int)token.Value.Real;
            GetNextToken();
        }

        // An optional ", Y" or ", N" follows; the letter is compared upper-cased, so "n" also
        // turns renumbering off, and any other identifier is a syntax error.
        bool renumbering = true;
        if (currToken == Token.Comma)
        {
            GetNextToken();
            Match(Token.Identifier);
            // Match only checks the token here; the letter is read from the scanner, and the
            // GetNextToken below moves past it.
            string ynChar = scanner.Identifier.ToUpper();
            if (ynChar == "N")
            {
                renumbering = false;
            }
            else if (ynChar != "Y")
            {
                throw new BasicException(BasicError.SyntaxError);
            }
            GetNextToken();
        }

        Match(Token.EOL);

        format(spares, renumbering);
    }

    private void blitzEdit()
    {
        // With a string argument, the file is resolved with a default ".bas" extension. A missing
        // file is created empty and the in-memory program is cleared; an existing file is loaded.
        if (currToken == Token.Value)
        {
            Value value = scanner.Value;
            if (value.Type != ValueType.String)
            {
                throw new BasicException(BasicError.ValidFilenameExpected);
            }
            string filespec = value.String;
            string path;

            if (!parseFileSpec(filespec, out path, ".bas"))
            {
                return;
            }

            GetNextToken();
            Match(Token.EOL);

            if (!File.Exists(path))
            {
                File.Create(path).Close();
                program.Clear();
            }
            else
            {
                loadProgram(path, true, true);
            }

            editorProgramPath = path;
        }
        else
        {
            Match(Token.EOL);
            // With no argument, the editor opens on the program already in memory and no file path
            // is recorded.
            editorProgramPath = "";
        }

        // This check runs after any load above. In legacy mode, any non-empty program at this
        // point, including one just loaded, makes EDIT fail. Otherwise the interpreter switches to
        // modern mode first.
        if (!modernMode && program.Count != 0)
        {
            throw new BasicException(BasicError.CannotEdit);
        }

        switchToModern();

        // The editor receives only the source text of each line, in ascending line-number order;
        // the line numbers themselves are dropped.
        BasicCode editor = sandbox.ObjectFactory.NewBasicCode(true, thisId);

        List<string> lines = new List<string>();

        foreach (KeyValuePair<int, string> item in program)
        {
            string code = item.Value;
            lines.Add(code);
        }

        editor.SetLines(lines.ToArray());

        basicView.RunEditor(editor);
        // After RunEditor returns, the editor object goes back to the sandbox pool it came from.
        sandbox.ObjectPool.Free(editor);
        editor = null; // hint to GC

        // Advances past the EOL already matched on both branches above.
        GetNextToken();
    }
    // -----------------------------------------------------------------------------------------------------------------
    // 
    // END DIRECT MODE COMMANDS
    // 
    // BEGIN MONITOR
    // 
    // -----------------------------------------------------------------------------------------------------------------
    private void blitzReset()
    {
        Match(Token.EOL);
        softReset();
    }

    private void blitzHard()
    {
        // The Reset token must follow HARD; a bare HARD is an error.
        Match(Token.Reset);
        GetNextToken();
        Match(Token.EOL);
        hardReset();
    }

    private void blitzQuit()
    {
        Match(Token.EOL);
        // The process state is set to Running before the applet is closed.
        process.PCB.State = ProcessState.Running;
        Close();
    }

    private void blitzMonitor()
    {
        Match(Token.EOL);
        // Sets monitorMode and prints the banner. Later input lines are expected to be routed to
        // monitor() while the flag is set; Q clears it.
        monitorMode = true;

        basicView.TextInk(TEXT_COLOR);
        basicView.TextPrintCenter("MONITOR", 0xFF0000FF);
        basicView.TextPrintLine();

        basicView.TextPrint("Enter ", false);
        basicView.TextInk(0xFF00FFFF);
        basicView.TextPrint("?", false);
        basicView.TextInk(TEXT_COLOR);
        basicView.TextPrint(" for help or ", false);
        basicView.TextInk(0xFF00FFFF);
        basicView.TextPrint("Q", false);
        basicView.TextInk(TEXT_COLOR);
        basicView.TextPrintLine(" to quit", false);
    }

    /// <summary>
    /// Parses and runs one monitor input line. The first token picks the command, and the rest of
    /// the line is left in the token stream for that command to parse.
    /// </summary>
    private void monitor(string commands)
    {
        resetColors();

        directMode = true; // Don't reset vm

        // stage and scan the command
        commands += "\n";
        // The appended newline gives the scanner an EOL, which every command's Match(Token.EOL)
        // depends on.
        stageCode(commands);
        GetNextToken();

        string command = "";

        // "?" scans as the Print token, so the lexeme is checked to tell "?" apart from the
        // spelled-out PRINT keyword. Identifiers are upper-cased, so "l" and "L" are the same
        // command.
        if (currToken == Token.Print && scanner.GetFatToken().Lexeme == "?") command = "?";
        else if (currToken == Token.Bang) command = "!";
        else if (currToken == Token.Identifier) command = scanner.Identifier.ToUpper();
        else
        {
            // A line starting with anything other than "?", "!" or an identifier reports "?" and
            // runs nothing.
            basicView.TextPrintError("?");
            return;
        }

        GetNextToken();

        // evaluate
        switch (command)
        {
            case "?": monitorHelp(); break;
            case "!": monitorBang(); break;
            case "L": monitorList(); break;
            case "S": monitorScan(); break;
            case "D": monitorDisassemble(); break;
            case "J": monitorJumpTable(); break;
            case "X": blitzRun(); break;
            case "Q":
                monitorMode = false;
                basicView.TextPrintLine("Ready.", false);
                break;
            default: basicView.TextPrintError($"?"); break;
        }
    }

    private void monitorHelp()
    {
        // Any text after "?" makes Match fail, so the help is printed only for a bare "?".
        Match(Token.EOL);

        basicView.TextInk(0xFF00FF00);
        basicView.TextPrintLine("HELP", false);

        basicView.TextInk(TEXT_COLOR);
        basicView.TextPrintLine(" ?     You're looking at it", false);
        basicView.TextPrintLine(" !     Evaluate an expression", false);
        basicView.TextPrintLine(" L     List a program", false);
        basicView.TextPrintLine(" S     List a program's tokens", false);
        basicView.TextPrintLine(" D     Compile and disassemble a program", false);
        basicView.TextPrintLine(" J     List a program's jump table", false);
        basicView.TextPrintLine(" X     Execute the program", false);
        basicView.TextPrintLine(" Q     Quit the Monitor", false);
    }

    // -----------------------------------------------------------------------------------------------------------------
    // 
    // MONITOR COMMANDS
    // 
    // -----------------------------------------------------------------------------------------------------------------
    private void monitorList()
    {
        blitzList();
    }

    /// <summary>
    /// Prints the scanner's token output for the program lines inside the requested range.
    /// </summary>
    private void monitorScan()
    {
        int startLine;
        int endLine;

        if (!parseLineRange(out startLine, out endLine))
        {
            return;
        }

        if (program.Count == 0)
        {
            return;
        }

        string commands = "";

        foreach (KeyValuePair<int, string> item in program)
        {
            int lineNumber = item.Key;
            string code = item.Value;

            if (lineNumber >= startLine && lineNumber <= endLine)
            {
                // Each line is rebuilt as "number code", for example "10 PRINT X". The program is
                // kept sorted, so the loop can stop at the first line past the range.
                commands += lineNumber.ToString() + " " + code + "\n";
            }
            else if (lineNumber > endLine)
            {
                break;
            }
        }

        // Staging the collected text lets GetScannerResults report the tokens for exactly those
        // lines, one result string per output line.
        stageCode(commands);

        List<string> results = scanner.GetScannerResults();
        foreach (var line in results)
        {
            addOutputText(line);
        }

        lineCount = 0;
    }

    /// <summary>
    /// Compiles the rest of the monitor line as one expression, adds Halt, prints the numbered
    /// instruction listing, and runs the VM in debug mode.
    /// </summary>
    private void monitorBang()
    {
        initBlitz();

        done = false;

        gExprValue();

        Match(Token.EOL);

        addInstruction(pCode.Halt);

        int count = 0;
        foreach (Instruction instruction in instructions)
        {
            basicView.TextPrintLine($"{count:D5} {instruction}", false);
            count++;
        }
        pc = 0;
        dataIndex = 0;

        vm(true); // debug mode

        // The expression is treated as evaluated only when exactly one value is left on the VM
        // stack; any other stack depth reports an error.
        if (vmStack.Count == 1)
        {
            Value value = vmStack.Pop();

            basicView.TextInk(0xFF00FF00);
            basicView.TextPrintLine(value.ToString(), false);
            basicView.TextInk(TEXT_COLOR);
        }
        else
        {
            printError("Unable to evaluate expression");
        }
    }
    /// <summary>
    /// Prints a disassembly of the compiled program for a line range, with each instruction
    /// prefixed by its index and by the labels that point at it.
    /// </summary>
    private void monitorDisassemble()
    {
        int startLine;
        int endLine;

        if (!parseLineRange(out startLine, out endLine))
        {
            return;
        }

        if (program.Count == 0)
        {
            return;
        }

        // directMode is false only while the whole program is staged and compiled, then restored
        // to true, as in monitorJumpTable.
        directMode = false;
        stageProgram();
        compileStage(false);
        directMode = true;

        int lastLine = -1;

        int count = instructions.Count;
        for (int i = 0; i < count; i++)
        {
            Instruction inst = instructions[i];
            pCode opCode = inst.pCode;
            Value value = inst.Value;

            // breadCrumbs is indexed in step with instructions; Item1 is the source line number
            // that produced the instruction.
            Tuple<int, int> context = breadCrumbs[i];
            int lineNumber = context.Item1;
            int position = context.Item2;

            if (lineNumber >= startLine && lineNumber <= endLine)
            {
                string target = "";
                List<string> targetStrings = new List<string>();
                // targets maps label names to instruction indices, so finding every label for
                // index i means scanning all entries. Several labels can point at the same
                // instruction.
                if (targets.ContainsValue(i))
                {
                    foreach (var item in targets)
                    {
                        if (item.Value == i)
                        {
                            targetStrings.Add(item.Key);
                        }
                    }
                }
                int targetCount = targetStrings.Count;

                // A Meta instruction marks source text. The first one seen for each new line
                // prints that line between two separator rules, and each label on it gets its own
                // 25-character bracketed row.
                if (opCode == pCode.Meta)
                {
                    if (lineNumber != lastLine)
                    {
                        addOutputText($"{i:D5} " + "\x80" + "808080" + new string('\x8D', 120));
                        addOutputText($"{i:D5} " + "\x84" + $"{lineNumber:D5} {program[lineNumber]}");
                        addOutputText($"{i:D5} " + "\x80" + "808080" + new string('\x8D', 120));
                        lastLine = lineNumber;
                    }

                    if (targetCount > 0)
                    {
                        for (int j = 0; j < targetCount; j++)
                        {
                            target = targetStrings[j].PadRight(25).Substring(0, 25);
                            addOutputText($"{i:D5} " + "\x80" + "808080" + "[" + target + "]");
                        }
                    }
                }
                else
                {
                    // For an ordinary instruction, all labels but the last get rows of their own,
                    // and the last one fills the bracket column in front of the instruction.
                    if (targetCount == 1)
                    {
                        target = targetStrings[0];
                    }
                    else if (targetCount > 0)
                    {
                        for (int j = 0; j < targetCount - 1; j++)
                        {
                            target = targetStrings[j].PadRight(25).Substring(0, 25);
                            addOutputText($"{i:D5} " + "\x80" + "808080" + "[" + target + "]");
                        }
                        target = targetStrings[targetCount - 1];
                    }

                    target = target.PadRight(25).Substring(0, 25);

                    if (opCode == pCode.Halt)
                    {
                        addOutputText($"{i:D5} " + "\x80" + "808080" + "[" + target + "] " + "\x80" + "DC5050" + $"{inst}");
                    }
                    else if (opCode == pCode.Resolve || opCode == pCode.Jump || opCode == pCode.JumpTrue || opCode == pCode.JumpFalse || opCode == pCode.JumpFor ||
                        opCode == pCode.Gosub || opCode == pCode.FnCall || opCode == pCode.Trap || opCode == pCode.Resume)
                    {
                        // For jump-like opcodes, the label operand is replaced in the compiled
                        // instruction by its target index before printing, and the label name is
                        // shown after it. A label missing from targets throws LabelNotFound.
                        string label = value.String;
                        if (!targets.ContainsKey(label))
                        {
                            throw new BasicException(BasicError.LabelNotFound, label);
                        }
                        inst.Value = new Value(targets[label]);
                        addOutputText($"{i:D5} " + "\x80" + "808080" + "[" + target + "] " + "\x81" + $"{inst} " + "\x80" + "808080" + "[" + label + "]");
                    }
                    else if (opCode == pCode.Restore)
                    {
                        // RESTORE operands resolve through restorePoints rather than targets, with
                        // the same LabelNotFound rule.
                        string label = value.String;
                        if (!restorePoints.ContainsKey(label))
                        {
                            throw new BasicException(BasicError.LabelNotFound, label);
                        }
                        inst.Value = new Value(restorePoints[label]);
                        addOutputText($"{i:D5} " + "\x80" + "808080" + "[" + target + "] " + "\x81" + $"{inst} " + "\x80" + "808080" + "[" + label + "]");
                    }
                    else
                    {
                        addOutputText($"{i:D5} " + "\x80" + "808080" + "[" + target + "] " + "\x81" + $"{inst}");
                    }
                }
            }
        }
        pc = 0;
        addOutputText($"{pc:D5} " + "\x80" + "808080" + new string('\x8D', 120));

        lineCount = 0;
    }

    private void monitorJumpTable()
    {
        Match(Token.EOL);

        if (program.Count == 0)
        {
            return;
        }

        // This is the same compile sequence as disassembly, except that compileStage is called
        // with true. Each entry is then printed as "index : label".
        directMode = false;
        stageProgram();
        compileStage(true);
        directMode = true;

        foreach (var item in targets)
        {
            addOutputText($"{item.Value:D5} : {item.Key}");
        }

        lineCount = 0;
    }
}
