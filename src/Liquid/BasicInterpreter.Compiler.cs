/*
 * Handles keyboard, mouse-wheel and double-click events for the interpreter's view, and turns
 * BASIC source into a flat instruction list. A keystroke either triggers an editor, debugger or
 * reset action or is queued in keyboardBuffer for the running program. To compile, stageProgram
 * joins the stored lines into one text and stageCode builds a scanner over it. compileStage then
 * resets state with initBlitz, and resolveTypes and resolveFunctions register constants, types and
 * signatures; passOne emits code, passTwo patches label names into instruction indexes, and a Halt
 * is appended. Emitted instructions and breadCrumbs grow together, so errors found during linking
 * can still be reported at a source position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using OpenAI_API;
using BrivoZo.Sprockets;
using WinFormsKeys = System.Windows.Forms.Keys;

namespace BrivoZo.Liquid
{
  public partial class BasicInterpreter : AppletKit
  {
    /// <summary>
    /// Routes a key-down event. Alt stops all handling, and Shift with key 4 at the idle prompt
    /// moves the text cursor home. Control combinations are handled by the first switch, and keys
    /// 22, 23, 25 and Escape act on the editor. A control code from 1 to 31 that gets through all
    /// of these is queued for the program before the base handler runs.
    /// </summary>
    public override void onKeyDown(Object from, Object to, Int32 key)
    {
      // They key codes from keyboards and combined AltKey codes are different,
      // if AltKey is down then we stop processing keydown messages.

      if (Input.AltKey)
      {
        return;
      }

      // Shift without Control plus key code 4 acts only at the idle direct prompt: not editing,
      // not running and not in monitor mode. The key is swallowed after the cursor moves.
      if (
        Input.ShiftKey
        && !Input.ControlKey
        && key == 4
        && !basicView.EditMode
        && !isRunning
        && !monitorMode
       )
      {
        basicView.TextHome();
        return;
      }

      // Every Control-without-Shift key ends at the return after the switch, so none of them
      // reaches the keyboard buffer or the base handler, even when no case acts.
      if (!Input.ShiftKey && Input.ControlKey)
      {
        switch (key)
        {
          case (Int32)WinFormsKeys.C:
          // Both the Keys.C value and 99 are matched, so either code delivered for this key can
          // raise the break request.
          case 99:
            {
              // Precedence makes this (isRunning && breakOn) || moreText || nestWaitKey. A break
              // is flagged while a program runs with breaks enabled, or during paged output or a
              // nested key wait even when breakOn is off.
              if (isRunning && breakOn || moreText || nestWaitKey)
              {
                ctrlC = true;
                return;
              }
              break;
            }

          case (Int32)WinFormsKeys.D:
          case 100:
            {
              // Starts single-step debugging only if it is not already active; otherwise the key
              // falls to the return after the switch and is ignored.
              if (!isSingleStepping)
              {
                basicView.SingleStepDebugging();
                return;
              }
              break;
            }

          case 4:
            {
              // Resets the interpreter with softReset whenever the view is not in edit mode.
              if (!basicView.EditMode)
              {
                softReset();
                return;
              }
              break;
            }

          case 18:
            {
              // Toggles the debugger unless the view is in edit mode with the code editor visible.
              if (!basicView.EditMode || !basicView.CodeEditor.IsVisible)
              {
                basicView.ToggleDebugger();
                return;
              }
              break;
            }

          case 30:
            {
              // Loads Menu.bas from the Liquid BASIC folder only when idle and the program store
              // is empty. A program already in memory is reported as an error rather than
              // replaced.
              if (!this.isRunning && !basicView.EditMode)
              {
                if (File.Exists(Program.LiquidBasicPath + "Menu.bas"))
                {
                  if (this.program.Count > 0)
                  {
                    basicView.TextPrintError("Program Already In Memory error");
                    return;
                  }
                  else
                  {
                    this.loadProgram(Program.LiquidBasicPath + "Menu.bas", true, false);
                    // Marks the loaded menu to be run; startVM clears runFlag again when execution
                    // begins.
                    this.runFlag = true;
                  }
                }
                else
                {
                  basicView.TextPrintError("File \"Menu.bas\" Not Found error");
                }
                break;
              }
              break;
            }
        }
        return;
      }

      switch (key)
      {
        case 22:
          {
            // With the editor visible, syncEditor runs before the editor is hidden. Focus then
            // moves to the text map and runFlag is set, so key 22 starts a normal run with the
            // debugger hidden.
            if (basicView.EditMode && basicView.CodeEditor.IsVisible)
            {
              syncEditor(1, 1);

              basicView.HideEditor();
              this.sandbox.Focus = basicView.Textmap;
              this.runFlag = true;
              basicView.HideDebugger();

              return; // *** CRITICAL *** exit so only this key handled...
            }
            break;
          }

        case 23:
          {
            // Same sequence as key 22, except the debugger is put into single-step mode instead of
            // being hidden.
            if (basicView.EditMode && basicView.CodeEditor.IsVisible)
            {
              syncEditor(1, 1);

              basicView.HideEditor();
              this.sandbox.Focus = basicView.Textmap;
              this.runFlag = true;
              basicView.SingleStepDebugging();

              return; // *** CRITICAL *** exit so only this key handled...
            }
            break;
          }

        case 25:
          {
            // In edit mode key 25 toggles the code editor: it hides it if it is visible, and
            // otherwise shows it only when no program is running. In any other case the key falls
            // through and may be queued.
            if (basicView.EditMode)
            {
              if (basicView.CodeEditor.IsVisible)
              {
                basicView.HideEditor();
                return;
              }
              if (!this.isRunning)
              {
                basicView.ShowEditor();
                return;
              }
            }
            break;
          }

        case (Int32)WinFormsKeys.Escape:
          {
            if (basicView.EditMode && basicView.CodeEditor.IsVisible && !escFlag)
            {
              escFlag = false;
              // Escape in the visible editor syncs with LINEFEED arguments instead of 1. It then
              // stops the editor, forgets the path being edited and resets text input, returning
              // so Escape is not queued.
              syncEditor(LINEFEED, LINEFEED);

              basicView.StopEditor();

              editorProgramPath = "";

              basicView.TextResetInputState();
              this.sandbox.Focus = basicView.Textmap;

              return; // *** CRITICAL *** exit so only this key handled...
            }
            break;
          }
      }

      // Any key that reaches this point clears escFlag, so the flag lasts only until the next
      // key-down that is not consumed above.
      escFlag = false;

      if (!isPaused && !isSingleStepping)
      {
        // Only codes 1 to 31 are queued here, while onKeyPress queues 32 to 255, so the two ranges
        // never overlap. Nothing is queued while paused or single-stepping.
        if (key > 0 && key < 32)
        {
          // kbd keeps only the most recent code, while the queue keeps every code in arrival
          // order.
          kbd = key;
          keyboardBuffer.Enqueue(key);
        }
      }

      base.onKeyDown(from, to, key);
    }

    /// <summary>
    /// Queues printable codes from 32 to 255 under the same pause and single-step rule as
    /// onKeyDown. The event always goes on to the base handler.
    /// </summary>
    public override void onKeyPress(Object from, Object to, Int32 key)
    {
      if (!isPaused && !isSingleStepping)
      {
        if (key >= 32 && key <= 255)
        {
          kbd = key;
          keyboardBuffer.Enqueue(key);
        }
      }

      base.onKeyPress(from, to, key);
    }

    public override void onDoubleClicked(Object from, Object to, Int32 region)
    {
      // Records the double-click against the id of the target object in the sandbox before the
      // base handler runs.
      this.sandbox.SetMouseDoubleClicked(to.ThisId);

      base.onDoubleClicked(from, to, region);
    }

    public override void onMouseWheel(Object from, Object to, Int32 delta)
    {
      // While execution can proceed, wheel deltas are queued and the base handler is skipped. Only
      // when paused or single-stepping does the event reach the base class.
      if (!isPaused && !isSingleStepping)
      {
        mouseWheelBuffer.Enqueue(delta);
        return;
      }

      base.onMouseWheel(from, to, delta);
    }

    /// <summary>
    /// Nothing is released here; the interpreter's cleanup happens in shutdown.
    /// </summary>
    protected override void dispose()
    {
    }

    /// <summary>
    /// Tears down in order. The debugger, variables, files and databases are cleared while
    /// basicView and the other pooled objects still exist. Those objects go back to the sandbox
    /// pool before base.shutdown, and the remaining collections are nulled only after it.
    /// </summary>
    protected override void shutdown()
    {
      // Free the debugger
      basicView.FreeDebugger();

      clearVariables();
      clearFiles();
      clearDatabases();

      this.sandbox.ObjectPool.Free(basicView);
      basicView = null;

      this.sandbox.ObjectPool.Free(syntaxHighlighter);
      syntaxHighlighter = null;

      this.sandbox.ObjectPool.Free(chat);
      chat = null;

      this.sandbox.ObjectPool.Free(chatbot);
      chatbot = null;

      this.sandbox.ObjectPool.Free(code);
      code = null;

      base.shutdown();

      scanner = null;
      blitzFunctions = null;
      precedences = null;
      rng = null;
      textToOutput = null;

      program = null;
      nestedPrograms = null;

      constants = null;

      // Fast Variables
      slots = null;
      variables = null;
      localVariables = null;
      sharedVariables = null;
      globalVariables = null;
      arrays = null;
      localArrays = null;
      sharedArrays = null;
      globalArrays = null;
      stackFrames = null;
      reservedVariables = null;
      standardFunctions = null;

      files = null;
      databases = null;
      keyboardBuffer = null;
      mouseWheelBuffer = null;

      pcStack = null;
      timers = null;
      timerQueue = null;
    }

    /// <summary>
    /// Read-only view of modernMode. The mode selects identifier labels instead of numeric ones in
    /// readLabel and sets declareArrays at every compile and run.
    /// </summary>
    public Boolean ModernMode
    {
      get { return modernMode; }
    }

    private void initBlitz()
    {
      declareAll = false;
      declareArrays = this.modernMode;
      currLineNumber = 000;
      currLinePosition = 000;

      instructions = new List<Instruction>();
      breadCrumbs = new List<Tuple<Int32, Int32>>();
      targets = new Dictionary<String, Int32>();
      restorePoints = new Dictionary<String, Int32>();
      restorePoints.Add("@dataStart", 0);
      vmStack = new Stack<Value>();
      variableStack = new Stack<Variable>();
      arrayStack = new Stack<Array>();
      gosubStack = new Stack<Int32>();
      linkCount = 000;
      blocks = new Stack<Tuple<Block, Int32>>();
      dataBucket = new List<Value>();

      if (types == null)
      {
        types = new Dictionary<String, TypeInfo>();
      }

      functions = new Dictionary<String, FunctionInfo>();
      functionCallStack = new Stack<Int32>();
      inFunction = 0;
      currFunction = "";
      currVariableType = VariableType.None;

      isFiber = false;
      isShareAllowed = false;
      fibers = new Dictionary<String, FiberInfo>();
      fiberStates = new Dictionary<String, FiberState>();

      initKernal();

      // Outside direct mode each compile starts with no variables and no user types. In direct
      // mode they are kept, so an immediate line can use what the program defined.
      if (!directMode)
      {
        clearVariables();
        types.Clear();
      }
    }

    /// <summary>
    /// Builds a new scanner over the whole source text. If the scanner records an error, its worker
    /// line and position become the current position, so the thrown BasicException points at the
    /// failing spot.
    /// </summary>
    private void stageCode(String code)
    {
      this.scanner = new Scanner(this, code);

      BasicError error = scanner.Error;
      if (error != BasicError.None)
      {
        currLineNumber = scanner.WorkerLineNumber;
        currLinePosition = scanner.WorkerLinePosition;
        throw new BasicException(error);
      }
    }

    /// <summary>
    /// Joins the stored program into one text, writing each entry as its number, a space, its
    /// content and a newline. For example, entries 10 "PRINT 1" and 20 "END" become "10 PRINT 1\n20
    /// END\n", in the enumeration order of program.
    /// </summary>
    private void stageProgram()
    {
      String code = "";

      foreach (KeyValuePair<Int32, String> kvp in program)
      {
        Int32 lineNumber = kvp.Key;
        String content = kvp.Value;

        code += $"{lineNumber} {content}\n";
      }

      stageCode(code);
    }

    /// <summary>
    /// Runs the stages in a fixed order. initBlitz resets state, then resolveTypes and
    /// resolveFunctions register constants, types and signatures before passOne emits code. passTwo
    /// then replaces label names with instruction indexes; with linker false, jump instructions
    /// keep their names. Halt is appended in both cases.
    /// </summary>
    private void compileStage(Boolean linker = true)
    {
      isCompiling = true;

      initBlitz();

      resolveTypes();
      resolveFunctions();
      passOne();
      if (linker)
      {
        passTwo();
      }

      addInstruction(pCode.Halt);

      isCompiling = false;
    }

    /// <summary>
    /// First scan over the whole source. It tracks block depth so that CONST, DATA, TYPE, DEF,
    /// FUNCTION and FIBER are accepted only at depth zero, parses CONST and TYPE statements, and
    /// skips the rest of every other line. Depth is used only for this placement check; nothing
    /// here tests that it ends at zero.
    /// </summary>
    private void resolveTypes()
    {
      scanner.Goto(0);

      Int32 blocks = 0;
      Boolean inWhen = false;

      while (true)
      {
        GetNextToken();

        // NOTE: This is a bit of a patch to allow the classic style of Liquid Basic labels.
        if (!this.modernMode && currToken == Token.Value)
        {
          // In classic mode the leading number is the line label, so it is skipped and the
          // statement keyword becomes the current token.
          GetNextToken();
        }

        // Position is refreshed for each statement so that any BasicException thrown below reports
        // this line.
        currLineNumber = scanner.GetLineNumber(scanner.TokenMarker);
        currLinePosition = scanner.GetLinePosition(scanner.TokenMarker);

        if (currToken == Token.EOP)
        {
          break;
        }
        else if (currToken == Token.If)
        {
          // IF opens a block only when THEN ends the line, as in a multi-line IF. "IF X THEN
          // PRINT" or "IF X GOTO" stays single-line and leaves depth unchanged.
          while (true)
          {
            GetNextToken();
            if (currToken == Token.Goto || IsEOL() || currToken == Token.EOP)
            {
              break;
            }
            if (currToken == Token.Then)
            {
              GetNextToken();
              if (IsEOL())
              {
                blocks++;
              }
              break;
            }
          }
        }
        else if (currToken == Token.Select)
        {
          blocks++;
        }
        else if (currToken == Token.While)
        {
          blocks++;
        }
        else if (currToken == Token.Do)
        {
          blocks++;
        }
        else if (currToken == Token.For)
        {
          blocks++;
        }
        else if (currToken == Token.When)
        {
          // WHEN blocks may not nest; inWhen is cleared again by END WHEN.
          if (inWhen)
          {
            throw new BasicException(BasicError.CannotNestWhens);
          }
          blocks++;
          inWhen = true;
        }
        else if (currToken == Token.End)
        {
          // END is followed by the kind of block it closes. A bare END, or END with any other
          // word, leaves depth unchanged.
          GetNextToken();
          if (currToken == Token.If)
          {
            blocks--;
          }
          else if (currToken == Token.Select)
          {
            blocks--;
          }
          else if (currToken == Token.When)
          {
            blocks--;
            inWhen = false;
          }
          else if (currToken == Token.Function)
          {
            blocks--;
          }
          else if (currToken == Token.Fiber)
          {
            blocks--;
          }
        }
        else if (currToken == Token.Wend)
        {
          blocks--;
        }
        else if (currToken == Token.Loop)
        {
          blocks--;
        }
        else if (currToken == Token.Next)
        {
          // NEXT alone closes one FOR. NEXT with names closes one block per name, so "NEXT J, I"
          // lowers depth by two.
          GetNextToken();
          if (IsEOL())
          {
            blocks--;
          }
          else
          {
            while (true)
            {
              Match(Token.Identifier);
              blocks--;
              GetNextToken();
              if (currToken != Token.Comma)
              {
                break;
              }
              GetNextToken();
            }
          }
        }
        else if (currToken == Token.Const)
        {
          // Definitions inside any open block are a syntax error. FUNCTION and FIBER then open a
          // block of their own, so definitions inside their bodies are rejected too.
          if (blocks != 0)
          {
            throw new BasicException(BasicError.SyntaxError);
          }
        }
        else if (currToken == Token.Data)
        {
          if (blocks != 0)
          {
            throw new BasicException(BasicError.SyntaxError);
          }
        }
        else if (currToken == Token.Type)
        {
          if (blocks != 0)
          {
            throw new BasicException(BasicError.SyntaxError);
          }
        }
        else if (currToken == Token.Def)
        {
          if (blocks != 0)
          {
            throw new BasicException(BasicError.SyntaxError);
          }
        }
        else if (currToken == Token.Function)
        {
          if (blocks != 0)
          {
            throw new BasicException(BasicError.SyntaxError);
          }
          blocks++;
        }
        else if (currToken == Token.Fiber)
        {
          if (blocks != 0)
          {
            throw new BasicException(BasicError.SyntaxError);
          }
          blocks++;
        }

        // CONST and TYPE are parsed fully in this pass so their names exist before functions and
        // code are compiled. Any other statement is skipped to the end of its line.
        if (currToken == Token.Const)
        {
          parseConst();
        }
        else if (currToken == Token.Type)
        {
          parseType();
        }
        else
        {
          ReadUntilEOL();
        }
      }
    }

    /// <summary>
    /// Parses one or more comma-separated NAME = literal pairs. The literal's type must equal the
    /// type getValueType gives for the name, and the name must not already be in use. The value is
    /// stored after castValue to the variable type for that name, and the statement must end at end
    /// of line or end of program.
    /// </summary>
    private void parseConst()
    {
      do
      {
        GetNextToken();

        Match(Token.Identifier);

        String identifier = scanner.Identifier.ToLower();

        GetNextToken();

        Match(Token.Equal);

        GetNextToken();

        Value value = gLiteral();

        if (getValueType(identifier) != value.Type)
        {
          throw new BasicException(BasicError.TypeMismatch);
        }

        if (isIdentifierInUse(identifier))
        {
          throw new BasicException(BasicError.DuplicateIdentifier);
        }

        VariableType constType = getVariableType(identifier);

        // Constants are keyed by lowercase name, so names that differ only in case collide.
        constants[identifier] = castValue(constType, value);

        GetNextToken();

      } while (currToken == Token.Comma);

      if (!IsEOL() && currToken != Token.EOP)
      {
        throw new BasicException(BasicError.EndOfLineExpected);
      }
    }

    /// <summary>
    /// Parses TYPE name, then FIELD lines up to END TYPE, laying fields out one after another.
    /// Offset starts at 0; each scalar field takes one slot, and a field of a user type takes that
    /// type's Size. For example, FIELD A, B AS P where P has Size 3 gives A offset 0, B offset 1
    /// with length 3, and a type Size of 4.
    /// </summary>
    private void parseType()
    {
      GetNextToken();

      Match(Token.Identifier);

      String identifier = scanner.Identifier.ToLower();
      // The type name may not carry a type suffix and must not already be in use.
      if (hasSuffix(identifier))
      {
        throw new BasicException(BasicError.SyntaxError);
      }

      if (isIdentifierInUse(identifier))
      {
        throw new BasicException(BasicError.DuplicateIdentifier);
      }

      GetNextToken();
      // The header line may end with a colon or with end of line.
      if (currToken != Token.Colon)
      {
        Match(Token.EOL);
      }

      Int32 offset = 0;
      TypeInfo typeInfo = default(TypeInfo);
      List<FieldInfo> fieldInfos = new List<FieldInfo>();

      while (true)
      {
        GetNextToken();

        // Reaching end of program before END TYPE is an error.
        if (currToken == Token.EOP)
        {
          throw new BasicException(BasicError.TypeWithoutEndType);
        }

        // NOTE: This is a bit of a patch to allow the classic style of Liquid Basic labels.
        if (!this.modernMode && currToken == Token.Value)
        {
          GetNextToken();
        }

        currLineNumber = scanner.GetLineNumber(scanner.TokenMarker);
        currLinePosition = scanner.GetLinePosition(scanner.TokenMarker);

        // Only FIELD lines and END TYPE are allowed inside a type. A nested TYPE or any other
        // statement is rejected.
        if (currToken == Token.Type)
        {
          throw new BasicException(BasicError.CannotNestTypes);
        }
        else if (currToken == Token.End)
        {
          GetNextToken();
          if (currToken == Token.Type)
          {
            break;
          }
          else
          {
            throw new BasicException(BasicError.SyntaxError);
          }
        }
        else if (currToken == Token.Field)
        {
          GetNextToken();
          while (true)
          {
            FieldInfo fieldInfo = default(FieldInfo);

            Match(Token.Identifier);

            String name = scanner.Identifier.ToLower();

            GetNextToken();

            // With AS the field name may not carry a suffix. A keyword after AS gives a scalar
            // type, while an identifier must name a type already in types.
            if (currToken == Token.As)
            {
              if (hasSuffix(name))
              {
                throw new BasicException(BasicError.SyntaxError);
              }

              GetNextToken();

              if (currToken != Token.Identifier)
              {
                VariableType varType = getVariableType(currToken);
                fieldInfo = new FieldInfo
                {
                  VariableType = varType,
                  UserDefinedType = "",
                  Name = name,
                  Offset = offset,
                  Length = 1
                };
                offset += 1;
              }
              else
              {
                String identity = scanner.Identifier.ToLower();
                if (!types.TryGetValue(identity, out typeInfo))
                {
                  throw new BasicException(BasicError.BadType);
                }
                fieldInfo = new FieldInfo
                {
                  VariableType = VariableType.UserDefined,
                  UserDefinedType = identity,
                  Name = name,
                  Offset = offset,
                  Length = typeInfo.Size
                };
                offset += typeInfo.Size;
              }

              GetNextToken();
            }
            else
            {
              // Without AS the scalar type comes from the field name itself.
              VariableType varType = getVariableType(name);
              fieldInfo = new FieldInfo
              {
                VariableType = varType,
                UserDefinedType = "",
                Name = name,
                Offset = offset,
                Length = 1
              };
              offset += 1;
            }

            fieldInfos.Add(fieldInfo);

            if (currToken != Token.Comma)
            {
              break;
            }

            GetNextToken();
          }

          if (currToken != Token.Colon)
          {
            Match(Token.EOL);
          }
        }
        else
        {
          throw new BasicException(BasicError.SyntaxError);
        }

        ReadUntilEOL();
      }

      // Checks that nothing follows END TYPE on its line.
      GetNextToken();

      if (!IsEOL() && currToken != Token.EOP)
      {
        throw new BasicException(BasicError.EndOfLineExpected);
      }

      typeInfo = new TypeInfo
      {
        Size = offset,
        FieldInfos = fieldInfos
      };

      // The type is registered only after END TYPE, so a field cannot refer to the type being
      // defined: that lookup fails with BadType.
      types.Add(identifier, typeInfo);
    }

    /// <summary>
    /// Second scan over the whole source. It registers DEF, FUNCTION and FIBER signatures and skips
    /// every other line, so all signatures exist before passOne emits any code.
    /// </summary>
    private void resolveFunctions()
    {
      scanner.Goto(0);

      while (true)
      {
        GetNextToken();

        // NOTE: This is a bit of a patch to allow the classic style of Liquid Basic labels.
        if (!this.modernMode && currToken == Token.Value)
        {
          GetNextToken();
        }

        currLineNumber = scanner.GetLineNumber(scanner.TokenMarker);
        currLinePosition = scanner.GetLinePosition(scanner.TokenMarker);

        if (currToken == Token.EOP)
        {
          break;
        }
        else if (currToken == Token.Def)
        {
          parseDef();
        }
        else if (currToken == Token.Function)
        {
          parseFunction();
        }
        else if (currToken == Token.Fiber)
        {
          parseFiber();
        }
        else
        {
          ReadUntilEOL();
        }
      }
    }

    /// <summary>
    /// Handles a one-line DEF FN. The name must start with "fn" and be at most three characters,
    /// such as "fna". It registers a function of arity one returning Double, then skips the body
    /// expression, because this pass records only the signature.
    /// </summary>
    private void parseDef()
    {
      GetNextToken();

      Match(Token.Identifier);

      String identifier = scanner.Identifier.ToLower();

      // A length over three rejects names such as "fnab"; "fn" on its own passes this check.
      if (!identifier.StartsWith("fn") || identifier.Length > 3)
      {
        throw new BasicException(BasicError.SyntaxError);
      }

      if (isIdentifierInUse(identifier))
      {
        throw new BasicException(BasicError.DuplicateIdentifier);
      }

      GetNextToken();

      Match(Token.OpenParen);

      Int32 count = 0;
      List<Parameter> parameters = new List<Parameter>();

      GetNextToken();

      Match(Token.Identifier);

      count++;

      Parameter parameter = new Parameter
      {
        IsRef = false,
        IsArray = false,
        VariableType = VariableType.Double,
        UserDefinedType = "",
        Name = identifier
      };

      parameters.Add(parameter);

      GetNextToken();

      Match(Token.CloseParen);

      GetNextToken();

      Match(Token.Equal);

      GetNextToken();

      FunctionInfo functionInfo = new FunctionInfo
      {
        Arity = count,
        Parameters = parameters,
        ReturnVariableType = VariableType.Double
      };

      // Functions are keyed by lowercase name, and Dictionary.Add throws if the key is already
      // present.
      functions.Add(identifier, functionInfo);

      ReadUntilEOL();

      if (!IsEOL() && currToken != Token.EOP)
      {
        throw new BasicException(BasicError.EndOfLineExpected);
      }
    }

    /// <summary>
    /// Registers a FUNCTION signature: parameters from parseParameters, and a return type from AS
    /// or from the name. It then skips lines until END FUNCTION. StartPC is left at 0 because the
    /// body is not compiled in this pass.
    /// </summary>
    private void parseFunction()
    {
      GetNextToken();

      Match(Token.Identifier);

      String identifier = scanner.Identifier.ToLower();

      if (isIdentifierInUse(identifier))
      {
        throw new BasicException(BasicError.DuplicateIdentifier);
      }

      GetNextToken();

      Match(Token.OpenParen);

      parseParameters(out Int32 count, out List<Parameter> parameters, out Stack<Instruction> references);

      Match(Token.CloseParen);

      GetNextToken();

      VariableType returnVarType = VariableType.None;
      // With AS the function name may not also carry a suffix. Without AS, getVariableType derives
      // the return type from the name.
      if (currToken == Token.As)
      {
        if (hasSuffix(identifier))
        {
          throw new BasicException(BasicError.SyntaxError);
        }

        GetNextToken();

        returnVarType = getVariableType(currToken);

        GetNextToken();
      }
      else
      {
        returnVarType = getVariableType(identifier);
      }

      if (currToken != Token.Colon)
      {
        Match(Token.EOL);
      }

      while (true)
      {
        GetNextToken();

        if (currToken == Token.EOP)
        {
          throw new BasicException(BasicError.FunctionWithoutEndFunction);
        }

        // NOTE: This is a bit of a patch to allow the classic style of Liquid Basic labels.
        if (!this.modernMode && currToken == Token.Value)
        {
          GetNextToken();
        }

        currLineNumber = scanner.GetLineNumber(scanner.TokenMarker);
        currLinePosition = scanner.GetLinePosition(scanner.TokenMarker);

        // Only END followed by FUNCTION ends the skip; every other line, including other END
        // forms, is passed over.
        if (currToken == Token.End)
        {
          GetNextToken();
          if (currToken == Token.Function)
          {
            break;
          }
        }
        ReadUntilEOL();
      }

      GetNextToken();

      // Nothing may follow END FUNCTION on its line.
      if (!IsEOL() && currToken != Token.EOP)
      {
        throw new BasicException(BasicError.EndOfLineExpected);
      }

      FunctionInfo functionInfo = new FunctionInfo
      {
        Arity = count,
        Parameters = parameters,
        References = references,
        ReturnVariableType = returnVarType,
        StartPC = 0
      };

      functions.Add(identifier, functionInfo);
    }

    /// <summary>
    /// Follows the same steps as parseFunction for FIBER ... END FIBER. It stores a FiberInfo in
    /// fibers with both StartPC and YieldPC at 0.
    /// </summary>
    private void parseFiber()
    {
      GetNextToken();

      Match(Token.Identifier);

      String identifier = scanner.Identifier.ToLower();

      if (isIdentifierInUse(identifier))
      {
        throw new BasicException(BasicError.DuplicateIdentifier);
      }

      GetNextToken();

      Match(Token.OpenParen);

      parseParameters(out Int32 count, out List<Parameter> parameters, out Stack<Instruction> references);

      Match(Token.CloseParen);

      GetNextToken();

      VariableType returnVarType = VariableType.None;
      if (currToken == Token.As)
      {
        if (hasSuffix(identifier))
        {
          throw new BasicException(BasicError.SyntaxError);
        }

        GetNextToken();

        returnVarType = getVariableType(currToken);

        GetNextToken();
      }
      else
      {
        returnVarType = getVariableType(identifier);
      }

      if (currToken != Token.Colon)
      {
        Match(Token.EOL);
      }

      while (true)
      {
        GetNextToken();

        if (currToken == Token.EOP)
        {
          throw new BasicException(BasicError.FunctionWithoutEndFunction);
        }

        // NOTE: This is a bit of a patch to allow the classic style of Liquid Basic labels.
        if (!this.modernMode && currToken == Token.Value)
        {
          GetNextToken();
        }

        currLineNumber = scanner.GetLineNumber(scanner.TokenMarker);
        currLinePosition = scanner.GetLinePosition(scanner.TokenMarker);

        // Only END followed by FIBER ends the skip over the fiber body.
        if (currToken == Token.End)
        {
          GetNextToken();
          if (currToken == Token.Fiber)
          {
            break;
          }
        }
        ReadUntilEOL();
      }

      GetNextToken();

      if (!IsEOL() && currToken != Token.EOP)
      {
        throw new BasicException(BasicError.EndOfLineExpected);
      }

      FiberInfo fiberInfo = new FiberInfo
      {
        Arity = count,
        Parameters = parameters,
        References = references,
        ReturnVariableType = returnVarType,
        StartPC = 0,
        YieldPC = 0
      };

      fibers.Add(identifier, fiberInfo);
    }

    /// <summary>
    /// Reads a comma-separated parameter list. It is entered with the opening paren current and
    /// returns with the token after the last parameter current. A parameter is an optional REF, a
    /// name, an optional () marking an array, and an optional AS type. count is the number read.
    /// </summary>
    private void parseParameters(out Int32 count, out List<Parameter> parameters, out Stack<Instruction> references)
    {
      count = 0;
      parameters = new List<Parameter>();
      references = new Stack<Instruction>();

      do
      {
        GetNextToken();

        Boolean isRef = false;
        Boolean isArray = false;
        VariableType varType = VariableType.None;
        String userDefinedType = "";
        String name = "";

        // REF must be followed by a name. Without REF, a token that is not a name ends the list,
        // which is how "()" yields zero parameters.
        if (currToken == Token.Ref)
        {
          isRef = true;

          GetNextToken();

          Match(Token.Identifier);
        }
        else if (currToken != Token.Identifier)
        {
          break;
        }

        name = scanner.Identifier.ToLower();

        GetNextToken();

        // Arrays can only be passed by reference, so "A()" without REF throws MustPassRef.
        if (currToken == Token.OpenParen)
        {
          if (!isRef)
          {
            throw new BasicException(BasicError.MustPassRef);
          }

          GetNextToken();

          Match(Token.CloseParen);

          isArray = true;

          GetNextToken();

          // Each reference parameter pushes a PopArrayRef or PopVarRef named after it, so the
          // stack ends with the last reference parameter on top.
          references.Push(new Instruction(pCode.PopArrayRef, name));
        }
        else
        {
          if (isRef)
          {
            references.Push(new Instruction(pCode.PopVarRef, name));
          }
        }

        if (currToken == Token.As)
        {
          if (hasSuffix(name))
          {
            throw new BasicException(BasicError.SyntaxError);
          }

          GetNextToken();

          // A keyword after AS gives a scalar type. A type name is allowed only for REF parameters
          // and must already be registered.
          if (currToken != Token.Identifier)
          {
            varType = getVariableType(currToken);
          }
          else
          {
            if (!isRef)
            {
              throw new BasicException(BasicError.MustPassRef);
            }

            varType = VariableType.UserDefined;
            userDefinedType = scanner.Identifier.ToLower();
            if (!types.ContainsKey(userDefinedType))
            {
              throw new BasicException(BasicError.BadType);
            }
          }

          GetNextToken();
        }
        else
        {
          // Without AS the parameter's type comes from its name.
          varType = getVariableType(name);
        }

        count++;

        Parameter parameter = new Parameter
        {
          IsRef = isRef,
          IsArray = isArray,
          VariableType = varType,
          UserDefinedType = userDefinedType,
          Name = name
        };

        parameters.Add(parameter);

      } while (currToken == Token.Comma);
    }

    /// <summary>
    /// Emits code for the whole program from the first token. When parseBlock returns, the current
    /// token must be end of program; anything else it stopped on is reported as an error.
    /// </summary>
    private void passOne()
    {
      scanner.Goto(0);

      parseBlock();

      Match(Token.EOP);
    }

    /// <summary>
    /// Links the instruction list. Each Resolve, jump, Gosub, FnCall, Trap and Resume instruction
    /// carries a label name, which is replaced by the index stored in targets. Restore names are
    /// replaced by the data index in restorePoints. For example, a Jump to ":10" whose target was
    /// added when 42 instructions existed becomes Jump 42.
    /// </summary>
    private void passTwo()
    {
      for (Int32 i = 0; i < instructions.Count; i++)
      {
        Instruction instruction = instructions[i];

        pCode op = instruction.pCode;
        String identifier = instruction.Value.String;

        // breadCrumbs has one entry per instruction, so the position is set to where this
        // instruction was emitted and a missing label is reported there.
        Tuple<Int32, Int32> breadCrumb = breadCrumbs[i];
        currLineNumber = breadCrumb.Item1;
        currLinePosition = breadCrumb.Item2;

        if (op == pCode.Resolve
        || op == pCode.Jump
        || op == pCode.JumpTrue
        || op == pCode.JumpFalse
        || op == pCode.JumpFor
        || op == pCode.Gosub
        || op == pCode.FnCall
        || op == pCode.Trap
        || op == pCode.Resume
        )
        {
          if (!targets.ContainsKey(identifier))
          {
            throw new BasicException(BasicError.LabelNotFound, identifier);
          }

          instruction.Value = new Value((Double)targets[identifier]);
          // The updated instruction is written back into the list at the same index.
          instructions[i] = instruction;
        }
        else if (op == pCode.Restore)
        {
          if (!restorePoints.ContainsKey(identifier))
          {
            throw new BasicException(BasicError.LabelNotFound, identifier);
          }

          instruction.Value = new Value((Double)restorePoints[identifier]);
          instructions[i] = instruction;
        }
      }
    }

    /// <summary>
    /// Clears variables, open files and databases; the compiled instructions are left in place.
    /// </summary>
    private void resetVM()
    {
      clearVariables();
      clearFiles();
      clearDatabases();
    }

    /// <summary>
    /// Returns the run state to a fresh start before execution. Break checks are enabled, input and
    /// timer queues emptied, error trapping switched off, flags cleared, the program counter and
    /// DATA pointer set to zero, and declareArrays set again from modernMode.
    /// </summary>
    private void startVM()
    {
      ctrlC = false;
      breakOn = true;
      stackFrames.Clear();
      ClearKeyboardBuffer();
      ClearMouseWheelBuffer();
      ClearTimers();

      basicView.TextResetInputState();
      basicView.ResetSpriteClicked();
      this.sandbox.Focus = basicView.Textmap;

      error = BasicError.None;
      errorLineNumber = -1;
      resumeLast = 0;
      resumeNext = 0;
      // TRAP_OFF means no error trap is active until the program sets one.
      errorHandler = TRAP_OFF;
      inErrorHandler = false;

      done = false;
      isRunning = true;
      isTracing = false;
      runFlag = false;
      endFlag = false;
      escFlag = false;
      isSleeping = false;
      alarm = 0L;

      isInputWaiting = false;
      waitKey = false;
      nestWaitKey = false;
      nestClearKeyboardBuffer = false;

      // Elapsed time is measured from the system clock reading at start.
      elapsedTime = Program.SystemClock;
      quantumStart = 0L;
      quantumEnd = 0L;

      inFunction = 0;
      pc = 0;
      dataIndex = 0;
      tron = false;
      declareAll = false;
      declareArrays = this.modernMode;
    }

    /// <summary>
    /// Reads the current token as a label: a whole number in classic mode, a lowercase identifier
    /// in modern mode, and otherwise a syntax error. The label is prefixed with the current
    /// function name and a colon. So "10" becomes ":10" at top level and "f:10" inside function f,
    /// letting each function reuse label names.
    /// </summary>
    private String readLabel()
    {
      String label = "";
      if (!this.modernMode && currToken == Token.Value)
      {
        FatToken token = scanner.GetFatToken();
        if (!token.IsInt)
        {
          throw new BasicException(BasicError.SyntaxError);
        }
        label = token.Lexeme;
      }
      else if (this.modernMode && currToken == Token.Identifier)
      {
        label = scanner.Identifier.ToLower();
      }
      else
      {
        throw new BasicException(BasicError.SyntaxError);
      }
      return currFunction + ":" + label;
    }

    /// <summary>
    /// Advances to the variable and lets gSaveVar emit code for it and return its type. A
    /// user-defined type target is rejected.
    /// </summary>
    private VariableType readVariable(String name)
    {
      GetNextToken();
      VariableType varType = gSaveVar(name);
      if (gIsUserDefinedType)
      {
        throw new BasicException(BasicError.SyntaxError);
      }

      return varType;
    }

    /// <summary>
    /// Accepts only real variable types. When the variable is not Double, a Cast carrying its type
    /// is emitted before Save.
    /// </summary>
    private VariableType readRealVariable(String name)
    {
      VariableType varType = readVariable(name);
      if (!isReal(varType))
      {
        throw new BasicException(BasicError.TypeMismatch);
      }
      if (varType != VariableType.Double)
      {
        addInstruction(pCode.Cast, (Double)varType);
      }
      addInstruction(pCode.Save);

      return varType;
    }

    /// <summary>
    /// String counterpart of readRealVariable: it checks for a string type and emits Save with no
    /// cast.
    /// </summary>
    private VariableType readStringVariable(String name)
    {
      VariableType varType = readVariable(name);
      if (!isString(varType))
      {
        throw new BasicException(BasicError.TypeMismatch);
      }
      addInstruction(pCode.Save);

      return varType;
    }

    /// <summary>
    /// Emits a Meta instruction holding "line @ position" for the current token, such as "120 @ 5".
    /// If the last instruction is already a Meta whose text starts with the current line number,
    /// that Meta is overwritten instead. This keeps one marker when nothing was emitted in between.
    /// </summary>
    private void updateMeta()
    {
      currLineNumber = scanner.GetLineNumber(scanner.TokenMarker);
      currLinePosition = scanner.GetLinePosition(scanner.TokenMarker);

      String metaValue = $"{currLineNumber} @ {currLinePosition}";

      Int32 instructionsCount = instructions.Count;

      if (instructionsCount > 0)
      {
        Instruction lastInstruction = instructions[instructionsCount - 1];

        if (lastInstruction.pCode == pCode.Meta
        && lastInstruction.Value.String.StartsWith($"{currLineNumber}"))
        {
          lastInstruction.Value = new Value(metaValue);
          instructions[instructionsCount - 1] = lastInstruction;
          return;
        }
      }

      addInstruction(pCode.Meta, metaValue);
    }

    /// <summary>
    /// Every emitted instruction gets a matching breadCrumb with the scanner's current line and
    /// position. This keeps breadCrumbs and instructions the same length, which passTwo relies on.
    /// </summary>
    private void addInstruction(Instruction instruction)
    {
      instructions.Add(instruction);
      currLineNumber = scanner.GetLineNumber(scanner.TokenMarker);
      currLinePosition = scanner.GetLinePosition(scanner.TokenMarker);
      breadCrumbs.Add(Tuple.Create(currLineNumber, currLinePosition));
    }

    /// <summary>
    /// These overloads only wrap their argument in a new Instruction and pass it to the main
    /// overload.
    /// </summary>
    private void addInstruction(pCode pCode)
    {
      addInstruction(new Instruction(pCode));
    }

    private void addInstruction(pCode pCode, Double value)
    {
      addInstruction(new Instruction(pCode, value));
    }

    private void addInstruction(pCode pCode, String value)
    {
      addInstruction(new Instruction(pCode, value));
    }

    private void addInstruction(pCode pCode, Value value)
    {
      addInstruction(new Instruction(pCode, value));
    }

    private void addInstruction(pCode pCode, Command command)
    {
      addInstruction(new Instruction(pCode, command));
    }

    /// <summary>
    /// Records a label at the index of the next instruction to be emitted, plus offset; defining a
    /// label twice throws DuplicateLabel. For example, with 10 instructions already emitted and
    /// offset 2, the label points at 12.
    /// </summary>
    private void addTarget(String identifier, Int32 offset = 0)
    {
      if (targets.ContainsKey(identifier))
      {
        throw new BasicException(BasicError.DuplicateLabel, identifier);
      }
      targets.Add(identifier, instructions.Count + offset);
    }

    /// <summary>
    /// Records a restore point as the index the next DATA value will take in dataBucket; passTwo
    /// substitutes that index into Restore.
    /// </summary>
    private void addRestorePoint(String identifier)
    {
      if (restorePoints.ContainsKey(identifier))
      {
        throw new BasicException(BasicError.DuplicateLabel, identifier);
      }
      restorePoints.Add(identifier, dataBucket.Count);
    }

    /// <summary>
    /// Compiles a standard-library call, entered with the opening paren current. Each argument is
    /// pushed and counted. One to three arguments emit STL1, STL2 or STL3 named after the function;
    /// any other count, including zero for "()", pushes the count and emits STLn. The final step
    /// moves past the closing paren.
    /// </summary>
    private void invokeStandardLibrary(String name)
    {
      Match(Token.OpenParen);
      Int32 count = 0;
      do
      {
        if (GetNextToken() == Token.CloseParen)
        {
          break;
        }

        // REF arguments push the name prefixed with "*". A trailing () is accepted and dropped, so
        // REF A and REF A() push the same value.
        if (currToken == Token.Ref)
        {
          GetNextToken();
          Match(Token.Identifier);
          String identifier = scanner.Identifier.ToLower();

          GetNextToken();
          if (currToken == Token.OpenParen)
          {
            GetNextToken();
            Match(Token.CloseParen);
            GetNextToken();
          }

          addInstruction(pCode.Push, $"*{identifier}");
        }
        else if (currToken == Token.Identifier)
        {
          String identifier = scanner.Identifier.ToLower();
          // A fiber name followed by () is passed as its name prefixed with "!" rather than being
          // called. Any other identifier starts an ordinary expression.
          if (fibers.ContainsKey(identifier))
          {
            GetNextToken();

            Match(Token.OpenParen);

            GetNextToken();

            Match(Token.CloseParen);

            GetNextToken();

            addInstruction(pCode.Push, $"!{identifier}");
          }
          else
          {
            gExprValue();
          }
        }
        else
        {
          gExprValue();
        }

        count++;

      } while (currToken == Token.Comma);

      switch (count)
      {
        case 1:
          addInstruction(pCode.STL1, name);
          break;
        case 2:
          addInstruction(pCode.STL2, name);
          break;
        case 3:
          addInstruction(pCode.STL3, name);
          break;
        default:
          addInstruction(pCode.Push, (Double)count);
          addInstruction(pCode.STLn, name);
          break;
      }

      GetNextToken();
    }
  }
}
