/*
 * Manages the stored BASIC program and its run cycle: renumbering lines and the line-number
 * targets of jump statements, reformatting source with block indentation, rebuilding the program
 * from the editor, clearing interpreter state, and starting, chaining, nesting and stopping
 * programs. Renumbering and formatting both stage and compile the whole program first. They then
 * walk the scanner's tokens from position 0 with GetNextToken, which keeps currToken and prevToken
 * up to date. mainLoop is the per-call driver: it drains paged text output, waits for a key
 * between nested programs, starts a requested run, and then either runs the VM for one time slice
 * or reads a direct-mode line. It also turns BASIC errors into messages or error-handler jumps.
 * renumber, format and syncEditor each replace the program and then broadcast programChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
  public partial class BasicInterpreter : AppletKit
  {
    private void renumber(int startLine, int increment, bool renumberGoto = false)
    {
      // Works on a copy, so the old numbers stay available as keys while the new list is built.
      SortedList<int, string> originalProgram = new SortedList<int, string>(program);
      // Maps each old line number to its new one. It is built in the sorted order of the old
      // numbers, so relative line order is kept.
      Dictionary<int, int> lineNumberMap = new Dictionary<int, int>();

      int newLineNumber = startLine;

      foreach (KeyValuePair<int, string> programLine in originalProgram)
      {
        int originalLineNumber = programLine.Key;
        lineNumberMap[originalLineNumber] = newLineNumber;
        newLineNumber += increment;

        // The check runs on the number after the one just assigned. With start 65530 and increment
        // 10, even a single line throws, because the next number would be 65540.
        if (newLineNumber > 65535)
        {
          throw new BasicException(BasicError.ValidLineNumberExpected);
        }
      }

      SortedList<int, string> newProgram = new SortedList<int, string>();

      foreach (KeyValuePair<int, string> programLine in originalProgram)
      {
        int originalLineNumber = programLine.Key;
        int renumberedLineNumber = lineNumberMap[originalLineNumber];
        string text = programLine.Value;
        newProgram[renumberedLineNumber] = text;
      }

      // Without target rewriting, only the keys change and the line texts are moved unchanged.
      if (!renumberGoto)
      {
        // Update program
        program = newProgram;
        BroadcastEvent("programChanged", "");
        return;
      }

      // Update GOTO, GOSUB, etc. destinations
      Stack<Tuple<int, int, int, int>> renumberIndices = new Stack<Tuple<int, int, int, int>>();

      // The whole program is staged and compiled with directMode off, so the scanner holds the
      // program's tokens for the walk below. directMode is turned back on afterwards.
      directMode = false;
      stageProgram();
      compileStage(true);
      directMode = true;

      scanner.Goto(0);

      while (true)
      {
        GetNextToken();

        // In classic mode each line begins with its line-number value token, which is skipped so
        // currToken is the first statement keyword.
        if (!modernMode && currToken == Token.Value)
        {
          GetNextToken();
        }

        currLineNumber = scanner.GetLineNumber(scanner.TokenMarker);
        currLinePosition = scanner.GetLinePosition(scanner.TokenMarker);

        if (currToken == Token.EOP)
        {
          break;
        }

        // A plain jump keyword followed by a value must be an integer line number. Any other
        // value, such as a string, raises LabelNotFound with that text.
        if (currToken == Token.Goto || currToken == Token.Gosub || currToken == Token.Restore ||
            currToken == Token.Trap || currToken == Token.Resume)
        {
          GetNextToken();

          if (currToken == Token.Value)
          {
            string lexeme = scanner.GetFatToken().Lexeme;

            if (!scanner.GetFatToken().IsInt)
            {
              throw new BasicException(BasicError.LabelNotFound, lexeme);
            }

            renumberIndices.Push(renumberOperation(lexeme, lineNumberMap, originalProgram));
          }
        }
        else if (currToken == Token.If)
        {
          // Skips the condition up to THEN. If the line has no THEN, GetNextToken throws once it
          // reads end-of-program twice, so this loop cannot spin forever.
          while (currToken != Token.Then)
          {
            GetNextToken();
          }

          GetNextToken();

          // The keyword after THEN is optional, so both "THEN GOTO 100" and "THEN 100" reach the
          // value check below.
          if (currToken == Token.Goto || currToken == Token.Gosub || currToken == Token.Restore ||
              currToken == Token.Trap || currToken == Token.Resume)
          {
            GetNextToken();
          }

          if (currToken == Token.Value)
          {
            string lexeme = scanner.GetFatToken().Lexeme;

            if (!scanner.GetFatToken().IsInt)
            {
              throw new BasicException(BasicError.LabelNotFound, lexeme);
            }

            renumberIndices.Push(renumberOperation(lexeme, lineNumberMap, originalProgram));
          }

          // Scans the rest of the IF statement for ELSE, whose target takes the same
          // optional-keyword form as THEN.
          while (!IsEOL())
          {
            GetNextToken();

            if (currToken == Token.Else)
            {
              GetNextToken();

              if (currToken == Token.Goto || currToken == Token.Gosub || currToken == Token.Restore ||
                  currToken == Token.Trap || currToken == Token.Resume)
              {
                GetNextToken();
              }

              if (currToken == Token.Value)
              {
                string lexeme = scanner.GetFatToken().Lexeme;

                if (!scanner.GetFatToken().IsInt)
                {
                  throw new BasicException(BasicError.LabelNotFound, lexeme);
                }

                renumberIndices.Push(renumberOperation(lexeme, lineNumberMap, originalProgram));
              }
            }
          }
        }
        else if (currToken == Token.On)
        {
          // Skips the selector expression. An ON without GOTO or GOSUB stops at the end of its
          // statement, so the targets of later lines are still renumbered.
          while (true)
          {
            // Stops at GOTO or GOSUB, or at the end of the statement when neither appears.
            if (currToken == Token.Goto || currToken == Token.Gosub || IsEOL())
            {
              break;
            }

            GetNextToken();
          }

          while (!IsEOL())
          {
            GetNextToken();

            // Each pass reads one list entry and then expects a comma. Any other token ends the
            // list, so "ON X GOTO 10, 20, 30" queues three targets.
            if (currToken == Token.Value)
            {
              string lexeme = scanner.GetFatToken().Lexeme;

              if (!scanner.GetFatToken().IsInt)
              {
                throw new BasicException(BasicError.LabelNotFound, lexeme);
              }

              renumberIndices.Push(renumberOperation(lexeme, lineNumberMap, originalProgram));
            }

            GetNextToken();

            if (currToken != Token.Comma)
            {
              break;
            }

            if (IsEOL())
            {
              break;
            }
          }
        }

        // Moves past whatever is left of the statement. A following colon-separated statement on
        // the same line is then handled by the next pass of the outer loop.
        ReadUntilEOL();
      }

      // Targets are applied in reverse of the order they were found. Within a line, later offsets
      // are replaced first, so a change in length never shifts the offsets of earlier targets that
      // are still waiting.
      while (renumberIndices.Count > 0)
      {
        Tuple<int, int, int, int> renumberIndex = renumberIndices.Pop();
        int originalLineNumber = renumberIndex.Item1;
        int startIndex = renumberIndex.Item2;
        int endIndex = renumberIndex.Item3;
        int newLabel = renumberIndex.Item4;

        // Replacements are made on the old-numbered text and written back to originalProgram. A
        // second target on the same line is then applied to the already updated text.
        string originalLineText = originalProgram[originalLineNumber];
        string newLineText = originalLineText.Substring(0, startIndex) + newLabel.ToString() + originalLineText.Substring(endIndex);

        int targetLineNumber = lineNumberMap[originalLineNumber];
        newProgram[targetLineNumber] = newLineText;
        originalProgram[originalLineNumber] = newLineText;
      }

      // Update program
      program = newProgram;
      BroadcastEvent("programChanged", "");
    }

    /// <summary>
    /// Returns the canonical text for one token. Known constants, reserved variables and standard
    /// functions are upper-cased; other identifiers keep their source text. Operators and keywords
    /// map to fixed symbols or upper-case words, and the line and program ends yield an empty
    /// string.
    /// </summary>
    private string format(FatToken fatToken)
    {
      Token token = fatToken.Token;

      switch (token)
      {
        case Token.EOL:
          return "";
        case Token.Identifier:
          string lexeme = fatToken.Lexeme;

          // The lookup uses the lexeme as stored, so only a lexeme that matches a dictionary key
          // exactly is upper-cased.
          if (constants.ContainsKey(lexeme) || reservedVariables.ContainsKey(lexeme) || standardFunctions.ContainsKey(lexeme))
          {
            return lexeme.ToUpper();
          }

          return fatToken.Text;
        case Token.Value:
          if (fatToken.Value.Type == ValueType.String)
          {
            return fatToken.Text ?? "";
          }

          return fatToken.Text ?? "";
        case Token.Print:
          // The "?" shorthand for PRINT is kept as written rather than expanded to PRINT.
          if (fatToken.Lexeme == "?")
          {
            return "?";
          }

          return token.ToString().ToUpper();
        case Token.Comment:
          return "'";
        case Token.Period:
          return ".";
        case Token.Comma:
          return ",";
        case Token.Bang:
          return "!";
        case Token.Hash:
          return "#";
        case Token.Colon:
          return ":";
        case Token.Semicolon:
          return ";";
        case Token.OpenParen:
          return "(";
        case Token.CloseParen:
          return ")";
        case Token.OpenBrace:
          return "[";
        case Token.CloseBrace:
          return "]";
        case Token.OpenCurlyBrace:
          return "{";
        case Token.CloseCurlyBrace:
          return "}";
        case Token.Not:
          return "NOT";
        case Token.And:
          return "AND";
        case Token.Or:
          return "OR";
        case Token.Xor:
          return "XOR";
        case Token.Equal:
          return "=";
        case Token.NotEqual:
          return "<>";
        case Token.Less:
          return "<";
        case Token.Greater:
          return ">";
        case Token.LessEqual:
          return "<=";
        case Token.GreaterEqual:
          return ">=";
        case Token.ShiftLeft:
          return "SHL";
        case Token.ShiftRight:
          return "SHR";
        case Token.Add:
          return "+";
        case Token.Subtract:
          return "-";
        case Token.Multiply:
          return "*";
        case Token.Divide:
          return "/";
        case Token.IntegerDivide:
          return "DIV";
        case Token.Modulus:
          return "MOD";
        case Token.Power:
          return "^";
        case Token.EOP:
          return "";
        default:
          // Any keyword not listed above is written as its Token enum name in upper case.
          return token.ToString().ToUpper();
      }
    }

    /// <summary>
    /// Formats the scanner's current token without advancing.
    /// </summary>
    private string formatToken()
    {
      FatToken fatToken = scanner.GetFatToken();
      return format(fatToken);
    }

    /// <summary>
    /// Formats the rest of the current statement, up to but not including its end. The original
    /// spacing is kept by measuring the gap between each token and the next. For example, a token
    /// at position 0 formatted as "PRINT" (5 characters), followed by a token at position 7, gives
    /// 7 - (0 + 5) = 2 spaces.
    /// </summary>
    private string formatUntilEOL()
    {
      string s = "";

      do
      {
        int m = scanner.GetLinePosition(scanner.TokenMarker);
        FatToken fatToken = scanner.GetFatToken();
        int l = format(fatToken).Length;
        GetNextToken();
        // The gap is measured from the formatted length, not the source length. Where the two
        // differ, the output spacing shifts by that difference.
        int r = scanner.GetLinePosition(scanner.TokenMarker) - (m + l);

        if (r > 0)
        {
          s += new string(' ', r);
        }

        // Stops before formatting end-of-program, so the result never includes its text.
        if (currToken == Token.EOP)
        {
          break;
        }

        s += formatToken();
      } while ((currToken != Token.EOL) && (currToken != Token.Colon));

      return s;
    }

    /// <summary>
    /// Works like formatUntilEOL, but also counts the given token as it passes. The count starts at
    /// 1, so "NEXT I, J" with a comma token gives 2, one for each loop being closed.
    /// </summary>
    private string formatCountUntilEOL(Token token, ref int count)
    {
      count = 1;
      string s = "";

      do
      {
        int m = scanner.GetLinePosition(scanner.TokenMarker);
        FatToken fatToken = scanner.GetFatToken();
        int l = format(fatToken).Length;
        GetNextToken();
        int r = scanner.GetLinePosition(scanner.TokenMarker) - (m + l);

        if (r > 0)
        {
          s += new string(' ', r);
        }

        if (currToken == token)
        {
          count++;
        }

        if (currToken == Token.EOP)
        {
          break;
        }

        s += formatToken();
      } while ((currToken != Token.EOL) && (currToken != Token.Colon));

      return s;
    }

    /// <summary>
    /// Collects every .bas file under rootPath, depth first. Any path containing "\_Hold" or
    /// "\BasicComputerGames" is skipped along with its subfolders.
    /// </summary>
    private List<string> getAllFilesRecursive(string rootPath)
    {
      List<string> allFiles = new List<string>();

      if (rootPath.IndexOf(@"\_Hold") != -1)
      {
        return allFiles;
      }

      if (rootPath.IndexOf(@"\BasicComputerGames") != -1)
      {
        return allFiles;
      }

      try
      {
        allFiles.AddRange(Directory.GetFiles(rootPath, "*.bas"));

        foreach (var directory in Directory.GetDirectories(rootPath))
        {
          allFiles.AddRange(getAllFilesRecursive(directory));
        }
      }
      catch (UnauthorizedAccessException ex)
      {
        // A folder that cannot be read is reported and skipped. Files already found in it and in
        // earlier folders are still returned.
        Console.WriteLine($"Access denied to {rootPath}: {ex.Message}");
      }

      return allFiles;
    }

    /// <summary>
    /// Reformats every .bas file under the configured root folder in place. In classic mode it also
    /// renumbers each file, with its jump targets, using LINEFEED as both the start and the step,
    /// before saving.
    /// </summary>
    private void formatAll(int spaces = 4, bool keepComments = true)
    {
      string root = Program.LiquidBasicPath;
      List<string> paths = getAllFilesRecursive(root);

      foreach (string path in paths)
      {
        basicView.TextPrintLine(path, false);

        loadProgram(path, false, false);
        format(spaces, keepComments);

        if (!modernMode)
        {
          renumber(LINEFEED, LINEFEED, true);
        }

        saveProgram(path, false);
      }
    }

    /// <summary>
    /// Re-indents the whole program by block structure and writes it back line by line. indent is
    /// the level of the line being built, and nextIndent is the level the following line will start
    /// at. Openers such as FOR, WHILE, DO, TYPE, FUNCTION, FIBER, WHEN and a block IF raise
    /// nextIndent. Closers lower both values, and never below zero.
    /// </summary>
    private void format(int spaces = 4, bool keepComments = true)
    {
      SortedList<int, string> formattedProgram = new SortedList<int, string>(program);
      List<string> formattedTextProgram = new List<string>();
      
      directMode = false;
      stageProgram();
      compileStage(true);
      directMode = true;

      scanner.Goto(0);
      // Resets currToken so the first GetNextToken leaves prevToken as None rather than a leftover
      // token.
      currToken = Token.None;
      bool first = true;
      int indent = 0;
      string line = "";
      int nextIndent = indent;
      // Comments are taken from the scanner before the walk and added back at the end, because
      // formatting rebuilds lines from tokens.
      var comments = scanner.Comments;

      while (true)
      {
        GetNextToken();

        if (currToken == Token.EOP)
        {
          break;
        }

        int k = 0;
        string t = "";

        if (!modernMode && currToken == Token.Value)
        {
          k = (int)scanner.GetFatToken().Value.Real;
          t = string.Format("{0:D5}", k);
          GetNextToken();
        }
        else
        {
          // In modern mode the key comes from the scanner's own line tracking instead of a numeric
          // prefix.
          k = scanner.GetLineNumber(scanner.TokenMarker);
        }

        currLineNumber = k;
        currLinePosition = scanner.GetLinePosition(scanner.TokenMarker);

        bool test = false;

        // Each pass handles one colon-separated statement. first is true at the start of every
        // statement so its leading keyword can adjust the indentation.
        while ((currToken != Token.EOL))
        {
          line += formatToken();

          if (first)
          {
            first = false;
            line = line.TrimStart();

            // An identifier followed directly by a colon is moved out one level. The colon is
            // formatted here, so the statement loop sees the next token.
            if (currToken == Token.Identifier)
            {
              int m = scanner.GetLinePosition(scanner.TokenMarker);
              int l = formatToken().Length;
              GetNextToken();
              int r = scanner.GetLinePosition(scanner.TokenMarker) - (m + l);

              if (r > 0)
              {
                line += new string(' ', r);
              }

              // Lowers only the current line's level. nextIndent is unchanged, so the following
              // line returns to the enclosing level.
              if ((currToken == Token.Colon) && (indent > 0))
              {
                indent--;
              }

              line += formatToken();
            }
            else if (currToken == Token.If)
            {
              // Marks the statement as an IF. Whether it opens a block is known only once the
              // statement's last token is seen.
              test = true;
            }
            else if (currToken == Token.Else)
            {
              // The indent >= nextIndent test lets only a line that has not already been outdented
              // step back one level. ELSE and CASE then sit one level left of their bodies.
              if ((indent > 0) && (indent >= nextIndent))
              {
                indent--;
              }
            }
            else if (currToken == Token.Select)
            {
              // SELECT raises by two, because each CASE line steps back one level while the
              // statements under it stay one level deeper than the CASE.
              nextIndent += 2;
            }
            else if (currToken == Token.Case)
            {
              if ((indent > 0) && (indent >= nextIndent))
              {
                indent--;
              }
            }
            else if (currToken == Token.While)
            {
              nextIndent++;
            }
            else if (currToken == Token.Wend)
            {
              if ((indent > 0) && (indent >= nextIndent))
              {
                indent--;
              }

              if (nextIndent > 0)
              {
                nextIndent--;
              }
            }
            else if (currToken == Token.Do)
            {
              nextIndent++;
            }
            else if (currToken == Token.Loop)
            {
              if ((indent > 0) && (indent >= nextIndent))
              {
                indent--;
              }

              if (nextIndent > 0)
              {
                nextIndent--;
              }
            }
            else if (currToken == Token.For)
            {
              nextIndent++;
            }
            else if (currToken == Token.Next)
            {
              int count = 0;
              // NEXT is formatted to its end here so its commas can be counted. Each counted
              // variable closes one level, so "NEXT J, I" after two nested FORs drops two levels.
              line += formatCountUntilEOL(Token.Comma, ref count);

              for (; count > 0; count--)
              {
                if ((indent > 0) && (indent >= nextIndent))
                {
                  indent--;
                }

                if (nextIndent > 0)
                {
                  nextIndent--;
                }
              }

              if (currToken == Token.Colon)
              {
                GetNextToken();
                first = true;
              }

              // Skips the shared formatting below, because the NEXT statement has already been
              // consumed.
              continue;
            }
            else if (currToken == Token.Type)
            {
              nextIndent++;
            }
            else if (currToken == Token.Function)
            {
              nextIndent++;
            }
            else if (currToken == Token.Fiber)
            {
              nextIndent++;
            }
            else if (currToken == Token.When)
            {
              nextIndent++;
            }
            else if (currToken == Token.End)
            {
              GetNextToken();

              // A bare END only moves on; it changes no indentation.
              if (IsEOL())
              {
                continue;
              }
              else if (currToken == Token.If || currToken == Token.Type || currToken == Token.Function ||
                       currToken == Token.Fiber || currToken == Token.When)
              {
                if ((indent > 0) && (indent >= nextIndent))
                {
                  indent--;
                }

                if (nextIndent > 0)
                {
                  nextIndent--;
                }
              }
              else if (currToken == Token.Select)
              {
                if ((indent > 0) && (indent >= nextIndent))
                {
                  indent--;
                }

                if (nextIndent > 0)
                {
                  nextIndent--;
                }

                // END SELECT undoes both levels added by SELECT, so each step is applied twice.
                if ((indent > 0) && (indent >= nextIndent))
                {
                  indent--;
                }

                if (nextIndent > 0)
                {
                  nextIndent--;
                }
              }

              line += " ";
              line += formatToken();
            }
          }

          line += formatUntilEOL();

          // prevToken is the last token before the statement's end, so this holds only when THEN
          // ends the statement. For example, "IF X THEN" opens a block, while "IF X THEN PRINT 1"
          // does not.
          if (test && (prevToken == Token.Then))
          {
            nextIndent++;
            test = false;
          }

          // A colon ends one statement but not the line. The next statement is appended to the
          // same output line and treated as a fresh start.
          if (currToken == Token.Colon)
          {
            GetNextToken();
            first = true;
          }
        }

        // For example, a line at level 2 with 4 spaces per level is prefixed with 8 spaces.
        string formattedLine = new string(' ', indent * spaces) + line;
        formattedProgram[k] = formattedLine;
        formattedTextProgram.Add(t + " " + formattedLine);
        first = true;
        line = "";
        // The level computed while reading this line becomes the starting level of the next one.
        indent = nextIndent;
      }

      // Restore comments
      if (keepComments)
      {
        // Each comment's text is appended to the end of the formatted line with its line number.
        // If no such line exists, a line holding only the comment is created.
        for (int i = 0; i < comments.Count; i++)
        {
          var comment = comments[i];
          int lineNumber = comment.Item1;
          int position = comment.Item2;
          string text = comment.Item3;
          line = formattedProgram.ContainsKey(lineNumber) ? formattedProgram[lineNumber] : "";
          line += text;
          formattedProgram[lineNumber] = line;
        }
      }

      // Remove trailing whitespace
      program = formattedProgram;
      // Rebuilds the list with each line trimmed at the end, which removes padding left where
      // trailing tokens format to empty text.
      formattedProgram = new SortedList<int, string>();

      foreach (var plStringPair in program)
      {
        int i = plStringPair.Key;
        string ln = plStringPair.Value;
        formattedProgram[i] = ln.TrimEnd();
      }

      // Update program
      program = formattedProgram;
      BroadcastEvent("programChanged", "");
    }

    /// <summary>
    /// Rebuilds the program from the editor text, numbering every editor line from startLine by
    /// increment. Empty lines are kept as entries. The result is saved back to the editor's file
    /// when one is set.
    /// </summary>
    private void syncEditor(int startLine, int increment)
    {
      string[] lines = basicView.CodeEditor.Code.GetLines();
      SortedList<int, string> newProgram = new SortedList<int, string>();

      foreach (string line in lines)
      {
        newProgram[startLine] = line;
        startLine += increment;

        // As in renumber, the check is on the next number to be given out, so the limit applies
        // one step early.
        if (startLine > 65535)
        {
          throw new BasicException(BasicError.ValidLineNumberExpected);
        }
      }

      program = newProgram;
      BroadcastEvent("programChanged", "");

      if (editorProgramPath != "")
      {
        saveProgram(editorProgramPath, true);
      }
    }

    /// <summary>
    /// Rebuilds the built-in constant table on each call, which also drops any entries added since
    /// the last rebuild. Keys are lower case, matching the lower-casing done in AddReservedVariable
    /// and AddFunction.
    /// </summary>
    private void initConstants()
    {
      constants = new Dictionary<string, Value>
      {
        { "version$", new Value($"{3.14.ToString("0.00")}")},
        { "true", Value.True },
        { "false", Value.False },
        { "empty$", Value.Empty },
        { "pi", new Value(Math.PI) },
        { "flick", new Value(1.417233560090703e-09)},
        { "vk_insert",          new Value(2.0)},
        { "vk_delete",          new Value(3.0)},
        { "vk_home",            new Value(4.0)},
        { "vk_end",             new Value(5.0)},
        { "vk_pageup",          new Value(6.0)},
        { "vk_pagedown",        new Value(7.0)},
        { "vk_backspace",       new Value(8.0)},
        { "vk_tab",             new Value(9.0)},
        { "vk_linefeed",        new Value(10.0)},
        { "vk_shifttab",        new Value(11.0)},
        { "vk_enter",           new Value(13.0)},
        { "vk_left",            new Value(14.0)},
        { "vk_right",           new Value(15.0)},
        { "vk_up",              new Value(16.0)},
        { "vk_down",            new Value(17.0)},
        { "vk_f1",              new Value(18.0)},
        { "vk_f2",              new Value(19.0)},
        { "vk_f3",              new Value(20.0)},
        { "vk_f4",              new Value(21.0)},
        { "vk_f5",              new Value(22.0)},
        { "vk_f6",              new Value(23.0)},
        { "vk_f7",              new Value(24.0)},
        { "vk_f8",              new Value(25.0)},
        { "vk_f9",              new Value(26.0)},
        { "vk_esc",             new Value(27.0)},
        { "vk_f10",             new Value(28.0)},
        { "vk_f11",             new Value(29.0)},
        { "vk_f12",             new Value(30.0)},
        { "vk_space",           new Value(32.0)},
        { "pxo_write",          new Value(1.0)},
        { "pxo_blend",          new Value(2.0)},
        { "pxo_min",            new Value(3.0)},
        { "pxo_max",            new Value(4.0)},
        { "pxo_and",            new Value(5.0)},
        { "pxo_or",             new Value(6.0)},
        { "pxo_xor",            new Value(7.0)},
        { "pxo_add",            new Value(8.0)},
        { "pxo_sub",            new Value(9.0)},
        { "pxo_avg",            new Value(10.0)},
        { "pxo_mult",           new Value(11.0)},
        { "pxo_zero",           new Value(12.0)},
        { "pxo_replace",        new Value(13.0)},
        { "pxo_alphatest",      new Value(14.0)},
        { "pxo_mask",           new Value(15.0)},
        { "pxo_collision",      new Value(16.0)},
        { "ig3_square",         new Value(1.0) },
        { "ig3_wide",           new Value(2.0) },
        { "ig3_tall",           new Value(3.0) },
      };
    }

    /// <summary>
    /// Full reset of program data: constants are rebuilt, and every variable and array store is
    /// emptied, including globals. Listeners are told through the clearVariables event.
    /// </summary>
    private void clearVariables()
    {
      initConstants();

      slots.Clear();
      variables.Clear();
      localVariables.Clear();
      sharedVariables.Clear();
      globalVariables.Clear();

      arrays.Clear();
      localArrays.Clear();
      sharedArrays.Clear();
      globalArrays.Clear();

      BroadcastEvent("clearVariables", "");
    }

    /// <summary>
    /// Drops locals only. The shared lists are reset to copies of the global name lists, so later
    /// changes to the shared lists leave the globals untouched.
    /// </summary>
    private void clearLocalVariables()
    {
      slots.Clear();
      localVariables.Clear();
      sharedVariables = new List<string>(globalVariables);

      localArrays.Clear();
      sharedArrays = new List<string>(globalArrays);
    }

    private void clearFiles()
    {
      // Starts at index 1, so slot 0 is never closed. Only slots with an open stream are closed
      // and replaced with a fresh FileInfo.
      for (int i = 1; i < files.Length; i++)
      {
        BasicInterpreter.FileInfo fileInfo = files[i];
        FileStream fileStream = fileInfo.FileStream;

        if (fileStream != null)
        {
          fileStream.Close();
          files[i] = new BasicInterpreter.FileInfo();
        }
      }
    }

    private void clearDatabases()
    {
      for (int i = 0; i < databases.Length; i++)
      {
        Database database = databases[i];

        if (database != null)
        {
          // Each open database is handed back to the sandbox's object pool and its slot cleared,
          // so a later program sees every slot as free.
          sandbox.ObjectPool.Free(database);
          database = null;
          databases[i] = null;
        }
      }
    }

    /// <summary>
    /// True when the name is already taken by a constant, reserved variable, standard function,
    /// type, function or fiber.
    /// </summary>
    private bool isIdentifierInUse(string name)
    {
      return constants.ContainsKey(name) || reservedVariables.ContainsKey(name) || standardFunctions.ContainsKey(name) ||
             types.ContainsKey(name) || functions.ContainsKey(name) || fibers.ContainsKey(name);
    }

    /// <summary>
    /// An empty program is ignored. Otherwise it is staged and compiled with directMode off, and
    /// the VM is reset before it starts.
    /// </summary>
    private void runProgram()
    {
      if (program.Count == 0)
      {
        return;
      }

      directMode = false;
      stageProgram();
      compileStage(true);
      resetVM();
      startVM();
    }

    /// <summary>
    /// Loads and starts another program in place of the current one. With preserve set, resetVM is
    /// skipped, so VM state from the previous program is kept.
    /// </summary>
    private void chainProgram(string path, bool chdir, bool preserve)
    {
      loadProgram(path, chdir, false);

      if (program.Count == 0)
      {
        return;
      }

      directMode = false;
      stageProgram();
      compileStage(true);

      if (!preserve)
      {
        resetVM();
      }

      startVM();
    }

    /// <summary>
    /// Remembers the current program's path before loading the new one. nestRestore can then chain
    /// back to it when the nested program ends.
    /// </summary>
    private void nestProgram(string path, bool chdir)
    {
      nestedPrograms.Push(programPath);

      loadProgram(path, chdir, false);

      if (program.Count == 0)
      {
        return;
      }

      directMode = false;
      stageProgram();
      compileStage(true);
      resetVM();
      startVM();
    }

    /// <summary>
    /// With nothing to return to, it only restores the display in edit mode. Otherwise it pops the
    /// most recent caller and chains back to it with a full VM reset.
    /// </summary>
    private void nestRestore()
    {
      if (nestedPrograms.Count == 0)
      {
        if (basicView.EditMode)
        {
          fadeIn();
        }

        return;
      }

      string path = nestedPrograms.Pop();
      chainProgram(path, false, false);
    }

    /// <summary>
    /// Halts execution and resets input, timers and run flags. clearStack also empties the VM,
    /// variable and array stacks. Setting escFlag and clearing runFlag keeps a pending run request
    /// from starting.
    /// </summary>
    private void stopProgram(bool clearStack = false)
    {
      if (clearStack)
      {
        vmStack.Clear();
        variableStack.Clear();
        arrayStack.Clear();
      }

      basicView.TextResetInputState();

      ClearKeyboardBuffer();
      ClearMouseWheelBuffer();

      ClearTimers();

      fadeIn();
      done = true;
      isRunning = false;
      isPaused = false;
      isSingleStepping = false;
      takeStep = false;

      runFlag = false;
      escFlag = true;
    }

    /// <summary>
    /// Only requests a run; mainLoop starts it on its next call.
    /// </summary>
    public void RunProgram()
    {
      runFlag = true;
    }

    public void DebugProgram()
    {
      runFlag = true;
      basicView.SingleStepDebugging();
    }

    /// <summary>
    /// Public stop: it also forgets any nested caller programs, so nothing is resumed afterwards.
    /// </summary>
    public void StopProgram()
    {
      stopProgram(true);
      nestedPrograms.Clear();
    }

    private void addOutputText(string text)
    {
      textToOutput.Add(text);
    }

    /// <summary>
    /// Prints queued text one entry at a time and pauses with a "Press any key" prompt when the
    /// screen fills. It returns true while output is still pending or waiting, which makes mainLoop
    /// end that call early. moreText marks the waiting state between calls.
    /// </summary>
    private bool outputText()
    {
      while ((textToOutput.Count > 0) || moreText)
      {
        int columns = (int)(basicView.Columns - 1);
        int rows = (int)(basicView.Rows - 1);

        resetColors();

        // Ctrl-C drops all pending output, clears the prompt and reports Break.
        if (ctrlC)
        {
          ctrlC = false;
          basicView.TextCursor(0, rows);
          basicView.TextPrint("                 ", false);
          basicView.TextCursor(0, rows);
          restoreColors();
          printError("Break");
          moreText = false;
          textToOutput.Clear();
          lineCount = 0;

          return true;
        }

        if (!moreText)
        {
          string text = textToOutput[0];
          textToOutput.RemoveAt(0);
          int n = 0;
          bool test = false;

          for (int i = 0; i < text.Length; i++)
          {
            char c = text[i];

            switch (c)
            {
              // Marker characters carry formatting: \x80 and \x82 are each followed by six hex
              // digits that set the ink or highlight colour, \x81 restores the default ink, and
              // \x83 clears the highlight.
              case '\x80':
                {
                  uint color = Color.Cast("#" + text.Substring(i + 1, 6));
                  basicView.TextInk(color);
                }

                i += 6;

                break;
              case '\x81':
                basicView.TextInk(TEXT_COLOR);
                break;
              case '\x82':
                {
                  uint color = Color.Cast("#" + text.Substring(i + 1, 6));
                  basicView.TextHighlight(color);
                }

                i += 6;

                break;
              case '\x83':
                basicView.TextHighlight(0u);
                break;
              // \x84 hands the rest of the entry, written as a line number, a space and the line
              // text, to the syntax highlighter instead of printing it character by character.
              case '\x84':
                text = text.Substring(i + 1);
                test = true;
                break;
              default:
                basicView.TextPrint(c);
                n++;
                break;
            }

            if (test)
            {
              break;
            }
          }

          if (test)
          {
            int index = text.IndexOf(' ');
            int lnum = Util.Int(text.Substring(0, index));
            string s = text.Substring(index + 1);
            printSyntaxHighlightLine(syntaxHighlighter, lnum, s);
            basicView.TextPrintLine();
            n += text.Length;
          }

          basicView.TextNewLine();
          // Counts wrapped screen rows. With columns set to 79 (an 80-column view), a
          // 100-character entry adds 100 / 80 + 1 = 2 rows.
          lineCount += ((n / (columns + 1)) + 1);

          if (lineCount >= rows)
          {
            basicView.TextInk(0xFF000000u);
            basicView.TextHighlight(0xFF00FFFFu);
            basicView.TextPrint("  Press any key  ", false);
            moreText = true;
            ClearKeyboardBuffer();

            return true;
          }
        }
        else
        {
          // While waiting, a call with no key pressed returns at once. The keypress itself clears
          // the prompt and resets the row count.
          if (GetKey() == 0)
          {
            return true;
          }

          basicView.TextCursor(0, rows);
          basicView.TextPrint("                 ", false);
          basicView.TextCursor(0, rows);
          moreText = false;
          lineCount = 0;
        }
      }

      return false;
    }

    /// <summary>
    /// After a program ends, shows a key prompt and sets nestWaitKey when there is a caller to
    /// return to, or when in edit mode and the program is not done.
    /// </summary>
    private void nest()
    {
      if ((nestedPrograms.Count > 0) || (basicView.EditMode && !done))
      {
        int rows = (int)(basicView.Rows - 1);

        resetColors();
        basicView.TextCursor(0, rows);
        basicView.TextInk(0xFF000000u);
        basicView.TextHighlight(0xFF00FFFFu);
        basicView.TextPrint("  Press any key  ", false);
        nestWaitKey = true;
        // The keyboard buffer is cleared on the first unnest call, so keys typed during the
        // program do not dismiss the prompt.
        nestClearKeyboardBuffer = true;
      }
    }

    /// <summary>
    /// Waits for the post-program keypress and then returns to the caller program. It returns true
    /// while still waiting, or after Ctrl-C aborts the whole nesting chain.
    /// </summary>
    private bool unnest()
    {
      int rows = (int)(basicView.Rows - 1);

      resetColors();

      if (ctrlC)
      {
        ctrlC = false;
        stopProgram(true);
        nestedPrograms.Clear();
        basicView.TextCursor(0, rows);
        basicView.TextPrint("                 ", false);
        basicView.TextCursor(0, rows);
        restoreColors();
        nestWaitKey = false;
        nestClearKeyboardBuffer = false;

        return true;
      }

      if (nestClearKeyboardBuffer)
      {
        ClearKeyboardBuffer();
        nestClearKeyboardBuffer = false;
      }

      if (GetKey() == 0)
      {
        return true;
      }

      basicView.TextCursor(0, rows);
      basicView.TextPrint("                 ", false);
      basicView.TextCursor(0, rows);

      nestRestore();
      nestWaitKey = false;
      nestClearKeyboardBuffer = false;

      return false;
    }

    /// <summary>
    /// Does one step of the interpreter per call. Pending output or a nest prompt take priority and
    /// end the call early. A run request starts the program, a running program gets one VM time
    /// slice, and otherwise one direct-mode or monitor line is read and run.
    /// </summary>
    private void mainLoop()
    {
      try
      {
        if (outputText())
        {
          return;
        }

        if (nestWaitKey)
        {
          if (unnest())
          {
            return;
          }
        }

        if (runFlag)
        {
          runFlag = false;
          fadeOut();
          runProgram();
        }

        if (isRunning)
        {
          restoreColors();
          quantumStart = Program.AtomicClock;
          // The VM runs until quantumEnd. Colours are restored before and saved after, so program
          // output colours persist across slices.
          quantumEnd = quantumStart + 2333;
          vm();
          saveColors();

          // When a run finishes outside single-step mode, its stacks are emptied before any nest
          // prompt.
          if (done && !isSingleStepping)
          {
            if (vmStack != null)
            {
              vmStack.Clear();
            }

            if (variableStack != null)
            {
              variableStack.Clear();
            }

            if (arrayStack != null)
            {
              arrayStack.Clear();
            }

            nest();
          }
        }
        else
        {
          basicView.TextInk(0xFF00FFFFu);
          basicView.TextHighlight(0u);
          basicView.TextBlink(false);
          basicView.TextBold(false);
          basicView.TextUnderline(false);

          if (!basicView.EditMode)
          {
            bool test = true;

            if (!monitorMode)
            {
              // Returns false once a full input line is ready. The trimmed line is then run as
              // direct BASIC or as a monitor command.
              test = basicView.TextInputBasicLine();
            }
            else
            {
              test = basicView.TextInputLine();
            }

            if (!test)
            {
              string text = basicView.TextGetInputBuffer().Trim(' ');

              if (text != "")
              {
                if (!monitorMode)
                {
                  blitzDirect(text);
                }
                else
                {
                  monitor(text);
                }
              }
            }
          }
        }
      }
      catch (BasicException bex)
      {
        isCompiling = false;

        // An error in direct mode is printed without a line number and ends any nested chain.
        if (directMode)
        {
          error = bex.BasicError;
          errorLineNumber = 0;
          string s = bex.ToString();
          printError(s);
          done = true;
          isRunning = false;
          nestedPrograms.Clear();
        }
        else
        {
          int marker = scanner.TokenMarker;
          // The exception decides whether the line being run or the previously recorded error line
          // is reported.
          int lineNumber = bex.UpdateLineNumber ? currLineNumber :  errorLineNumber;
          int position = currLinePosition;
          error = bex.BasicError;
          errorLineNumber = lineNumber;

          // With no trap set, or with an error raised inside the handler itself, the error is
          // printed with its line and source text and the program stops.
          if ((errorHandler == TRAP_OFF) || inErrorHandler)
          {
            string s = bex.ToString();
            printError($"{s} in line {lineNumber}");

            if (program.ContainsKey(lineNumber))
            {
              string text = program[lineNumber];
              printError(lineNumber, text, position);
            }

            nest();
            done = true;
            isRunning = false;
          }
          else
          {
            // An error handler of -1 skips to the next statement and carries on. Any other value
            // saves where to resume, jumps pc to the handler, and marks the handler as active so a
            // second error there stops the program.
            if (errorHandler == -1) // On Error Resume Next
            {
              vmCleanStack();
              vmSkipToNextMeta();
            }
            else
            {
              vmCleanStack();
              vmSkipToNextMeta();
              resumeLast = lastPC;
              resumeNext = pc;
              pc = errorHandler;
              inErrorHandler = true;
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Any non-BASIC exception is reported as fatal and stops the program without clearing its
        // stacks.
        fadeIn();
        printFatalError(ex);
        stopProgram(false);
      }
    }

    /// <summary>
    /// Names are stored in lower case, so lookups must use lower-case names. Adding a name again
    /// replaces the earlier delegate.
    /// </summary>
    public void AddReservedVariable(string name, VariableDelegate variable)
    {
      name = name.ToLower();
      reservedVariables[name] = variable;
    }

    public void AddFunction(string name, FunctionDelegate function)
    {
      name = name.ToLower();
      standardFunctions[name] = function;
    }

    /// <summary>
    /// Advances the scanner and keeps the previous token. Reading end-of-program twice in a row
    /// throws, which ends any scan loop that runs past the last line.
    /// </summary>
    public Token GetNextToken()
    {
      prevToken = currToken;
      currToken = scanner.GetToken();

      if ((currToken == Token.EOP) && (prevToken == Token.EOP))
      {
        throw new BasicException(BasicError.UnexpectedEndOfProgram);
      }

      return currToken;
    }

    /// <summary>
    /// Checks the current token without consuming it. An expected end of line gets its own error,
    /// and any other mismatch is a syntax error.
    /// </summary>
    public void Match(Token token)
    {
      if (currToken != token)
      {
        if (token == Token.EOL)
        {
          throw new BasicException(BasicError.EndOfLineExpected);
        }
        else
        {
          throw new BasicException(BasicError.SyntaxError);
        }
      }
    }

    /// <summary>
    /// Requires an empty "()" after the current token and leaves currToken on the token after ")".
    /// </summary>
    public void ConsumeParens()
    {
      GetNextToken();
      Match(Token.OpenParen);
      GetNextToken();
      Match(Token.CloseParen);
      GetNextToken();
    }

    /// <summary>
    /// A statement ends at a line end or a colon. Inside an inline IF, ELSE also ends it.
    /// </summary>
    public bool IsEOL()
    {
      return (currToken == Token.EOL) || (currToken == Token.Colon) || (inlineIf && (currToken == Token.Else));
    }

    public void ReadUntilEOL()
    {
      while (!IsEOL())
      {
        GetNextToken();
      }
    }
  }
}
