/*
 * Parses BASIC statements for console output and input, program control and whole-array
 * operations, and turns each into p-code through addInstruction instead of running it. Most
 * statements push their operands and then emit a Kernal instruction that carries a Command, so the
 * push order in each method sets the operand layout that command receives. Parsing moves forward
 * through the shared currToken and prevToken state with Match and GetNextToken, and directMode,
 * modernMode, HasInput and HasPrint change what may be emitted. Dispatchers such as blitzPrint,
 * blitzArray and blitzCursor leave a sub-keyword as the current token, so the handler they call
 * must step past it itself. blitzInput emits a placeholder operand and later overwrites it in the
 * instructions list once every target variable has been seen.
 */
using BrivoZo.Liquid;
using System;
using System.Text;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /// <summary>
        /// Handles the buffer, pixel and tile forms of SWAP through their own methods, and
        /// otherwise swaps two variables. For that form, each variable is loaded with gLoadVar and
        /// pushed with sxPush before the comma is checked, and the Swap command is emitted only
        /// after both sides have been read.
        /// </summary>
        private void blitzSwap()
        {
            switch (currToken)
            {
                case Token.Buffers: blitzSwapBuffers(); break;
                case Token.Pixels: blitzSwapPixels(); break;
                case Token.Tiles: blitzSwapTiles(); break;
                default:
                    Match(Token.Identifier);
                    // Identifiers are lower-cased everywhere in this file, so variable names are
                    // case-insensitive.
                    string firstName = scanner.Identifier.ToLower();
                    GetNextToken();
                    VariableType type1 = gLoadVar(firstName);
                    ValueType vType1 = getValueType(type1);
                    addInstruction(pCode.sxPush);
                    Match(Token.Comma);
                    GetNextToken();
                    Match(Token.Identifier);
                    string secondName = scanner.Identifier.ToLower();
                    GetNextToken();
                    VariableType type2 = gLoadVar(secondName);
                    ValueType vType2 = getValueType(type2);
                    addInstruction(pCode.sxPush);
                    // The two value types are compared only after both variables are loaded. SWAP
                    // a, b$ throws TypeMismatch, but two numeric variables of different storage
                    // types pass whenever getValueType maps both to the same value type.
                    if (vType1 != vType2) throw new BasicException(BasicError.TypeMismatch);
                    addInstruction(pCode.Kernal, Command.Swap);
                    return;
            }
        }

        /// <summary>
        /// Sorts a list of variables. An optional leading ucase$ word sets scrub, which is only
        /// legal for string lists. The first variable fixes the value type that every later one
        /// must match. The comma after the first variable is required, so at least two variables
        /// are needed.
        /// </summary>
        private void blitzSort()
        {
            Match(Token.Identifier);
            bool scrub = false;
            // The word ucase$ comes through the scanner as an identifier. When it is present, the
            // real variable name is the next identifier.
            if (scanner.Identifier.ToLower() == "ucase$")
            {
                GetNextToken();
                Match(Token.Identifier);
                scrub = true;
            }
            string var = scanner.Identifier.ToLower();
            GetNextToken();
            VariableType type = gLoadVar(var);
            ValueType vType = getValueType(type);
            // Requesting scrub on a numeric list raises TypeMismatch before anything is pushed for
            // the first variable.
            if (vType!=ValueType.String&&scrub) throw new BasicException(BasicError.TypeMismatch);
            addInstruction(pCode.sxPush);
            Match(Token.Comma);
            GetNextToken();
            // count starts at 1 for the variable already pushed and grows once per extra variable.
            // SORT a, b, c pushes three variables and then the count 3.
            int count = 1;
            while (true)
            {
                Match(Token.Identifier);
                var = scanner.Identifier.ToLower();
                GetNextToken();
                type = gLoadVar(var);
                if (getValueType(type) != vType) throw new BasicException(BasicError.TypeMismatch);
                addInstruction(pCode.sxPush);
                count++;
                if (currToken != Token.Comma) break;
                GetNextToken();
            }
            // The count goes on the stack after all the variables. String sorts also push the
            // scrub flag after the count and use SortString, so the two sort commands take
            // different operand layouts.
            addInstruction(pCode.Push, count);
            if (vType==ValueType.String)
            {
                addInstruction(pCode.Push, scrub ? Value.True : Value.False);
                addInstruction(pCode.Kernal, Command.SortString);
            }
            else
                addInstruction(pCode.Kernal, Command.Sort);
        }

        private void blitzBeep()
        {
            addInstruction(pCode.Kernal, Command.Beep);
        }

        /// <summary>
        /// With no argument, a zero is pushed, so Pause always receives exactly one operand whether
        /// or not the statement gave a duration.
        /// </summary>
        private void blitzPause()
        {
            if (IsEOL())
                addInstruction(pCode.Push, Value.Zero);
            else
                gExprReal();
            addInstruction(pCode.Kernal, Command.Pause);
        }

        /// <summary>
        /// Same default-to-zero rule as blitzPause, so a bare SLEEP still supplies the operand that
        /// the Sleep command takes.
        /// </summary>
        private void blitzSleep()
        {
            if (IsEOL())
                addInstruction(pCode.Push, Value.Zero);
            else
                gExprReal();
            addInstruction(pCode.Kernal, Command.Sleep);
        }

        /// <summary>
        /// Unlike PAUSE and SLEEP there is no default, so an expression is always parsed for the
        /// seed.
        /// </summary>
        private void blitzRandomize()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.Randomize);
        }

        /// <summary>
        /// Rejected in direct mode. An optional PRESERVE keyword becomes a boolean that is pushed
        /// before the file-name expression, so the flag sits beneath the name when pCode.Chain
        /// runs.
        /// </summary>
        private void blitzChain()
        {
            if (directMode)
                throw new BasicException(BasicError.IllegalDirect);
            if (currToken == Token.Preserve)
            {
                addInstruction(pCode.Push, Value.True);
                GetNextToken();
            }
            else
            {
                addInstruction(pCode.Push, Value.False);
            }
            gExprString();
            addInstruction(pCode.Chain);
        }

        /// <summary>
        /// Rejected in direct mode like CHAIN. It takes only a string expression and emits the
        /// dedicated Nest opcode rather than a Kernal command.
        /// </summary>
        private void blitzNest()
        {
            if (directMode)
                throw new BasicException(BasicError.IllegalDirect);
            gExprString();
            addInstruction(pCode.Nest);
        }

        private void blitzStop()
        {
            addInstruction(pCode.Kernal, Command.Stop);
        }

        /// <summary>
        /// The Kernal End command is followed by Halt, so the stop instruction comes after whatever
        /// End does.
        /// </summary>
        private void blitzEnd()
        {
            addInstruction(pCode.Kernal, Command.End);
            addInstruction(pCode.Halt);
        }

        private void blitzCls()
        {
            addInstruction(pCode.Kernal, Command.Cls);
        }

        /// <summary>
        /// The statement keyword must be followed by the Scroll token and then a numeric
        /// expression.
        /// </summary>
        private void blitzAutoScroll()
        {
            Match(Token.Scroll);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.AutoScroll);
        }

        /// <summary>
        /// Accepts LOCATE x, LOCATE x, y and LOCATE , y. Each coordinate gets its own Kernal
        /// command straight after its expression, so either one can be set alone.
        /// </summary>
        private void blitzLocate()
        {
            if (currToken != Token.Comma) 
            {
                gExprReal();
                addInstruction(pCode.Kernal, Command.LocateXLegacy);
                // An X value followed by end of line finishes the statement. Anything else after X
                // must be a comma.
                if (IsEOL())
                    return;
            }
            Match(Token.Comma);
            GetNextToken();
            // A trailing comma with nothing after it, as in LOCATE 5, sets only X.
            if (!IsEOL())
            {
                gExprReal();
                addInstruction(pCode.Kernal, Command.LocateYLegacy);
            }
        }

        /// <summary>
        /// GET # goes to the file version. Otherwise one target variable is read, and its type
        /// picks GetReal or GetString, with any other type raising TypeMismatch.
        /// </summary>
        private void blitzGet()
        {
            if (currToken == Token.Hash)
            {
                blitzGetHash();
                return;
            }

            Match(Token.Identifier);
            string var = scanner.Identifier.ToLower();
            VariableType type = readVariable(var);

            if (isReal(type))
                addInstruction(pCode.Kernal, Command.GetReal);
            else if (isString(type))
                addInstruction(pCode.Kernal, Command.GetString);
            else
                throw new BasicException(BasicError.TypeMismatch);

            // Save follows the Kernal command, the same order INPUT uses for each of its
            // variables.
            addInstruction(pCode.Save);
        }

        /// <summary>
        /// GetKey is emitted before the target identifier is even matched. readStringVariable then
        /// handles the destination, which follows the command in the emitted code.
        /// </summary>
        private void blitzGetKey()
        {
            addInstruction(pCode.Kernal, Command.GetKey);

            Match(Token.Identifier);
            string var = scanner.Identifier.ToLower();

            readStringVariable(var);
        }

        /// <summary>
        /// INPUT # goes to the file version before the HasInput and direct-mode checks, so those
        /// checks apply only to console input. An optional string literal prompt may come before
        /// the variable list.
        /// </summary>
        private void blitzInput()
        {
            if (currToken == Token.Hash)
            {
                blitzInputHash();
                return;
            }

            if (!HasInput)
                throw new BasicException(BasicError.InputStatementNotAllowed);

            if (directMode)
                throw new BasicException(BasicError.IllegalDirect);

            // The "? " suffix is printed by default. It is dropped only when the prompt is
            // followed by a comma, as in INPUT "Age", a. INPUT "Age"; a prints "Age" followed by
            // "? ".
            bool trailQuestion = true;

            if (currToken != Token.Identifier)
            {
                // The prompt must be a literal value token of string type. A numeric literal is
                // rejected with SyntaxError, and a separator other than a comma must be a
                // semicolon.
                Match(Token.Value);
                var prompt = scanner.Value;
                if (prompt.Type != ValueType.String)
                    throw new BasicException(BasicError.SyntaxError);
                addInstruction(pCode.Push, prompt.String);
                addInstruction(pCode.Kernal, Command.Print);
                GetNextToken();
                if (currToken == Token.Comma)
                    trailQuestion = false;
                else
                    Match(Token.Semicolon);
                GetNextToken();
                Match(Token.Identifier);
            }

            if (trailQuestion)
            {
                addInstruction(pCode.Push, "? ");
                addInstruction(pCode.Kernal, Command.Print);
            }

            // defaultIndex remembers where the placeholder Push sits, so the format string can be
            // patched into it after the loop.
            int defaultIndex = instructions.Count;
            // format gains one character per target, "#" for numeric and "$" for string. INPUT a,
            // b$, c therefore produces "#$#".
            string format = "";
            addInstruction(pCode.Push, Value.Empty);
            addInstruction(pCode.Kernal, Command.Input);

            while (true)
            {
                Match(Token.Identifier);
  
                string var = scanner.Identifier.ToLower();
                VariableType type = readVariable(var);
                if (isReal(type))
                {
                    format += "#";
                    // Double targets take the input value as it is. Every other numeric type gets
                    // a Cast whose operand is the VariableType enum value, emitted before Save.
                    if (type != VariableType.Double)
                        addInstruction(pCode.Cast, (double)type); // cast real to destination type
                }
                else if (isString(type))
                    format += "$";
                else
                    throw new BasicException(BasicError.TypeMismatch);

                addInstruction(pCode.Save);

                if (currToken != Token.Comma)
                    break;
                GetNextToken();
            }

            // The placeholder operand is replaced by copying the instruction out of the list,
            // setting its Value and storing it back at the same index.
            Instruction ins = instructions[defaultIndex];
            ins.Value = new Value(format);
            instructions[defaultIndex] = ins;
        }

        /// <summary>
        /// Calls GetNextToken before looking at anything, and only then checks for the file form.
        /// LINE INPUT # shares blitzInputHash with INPUT #.
        /// </summary>
        private void blitzLineInput()
        {
            GetNextToken();
            // LINE INPUT # reads a line from a file as INPUT # does for a string.
            if (currToken == Token.Hash)
            {
                blitzInputHash();
                return;
            }

            if (!HasInput)
                throw new BasicException(BasicError.InputStatementNotAllowed);

            if (directMode)
                throw new BasicException(BasicError.IllegalDirect);

            // An optional string-literal prompt must be followed by a semicolon. Unlike INPUT, no
            // "? " is ever printed here.
            if (currToken==Token.Value)
            {
                var prompt = scanner.Value;
                if (prompt.Type != ValueType.String)
                    throw new BasicException(BasicError.SyntaxError);
                addInstruction(pCode.Push, prompt.String);
                addInstruction(pCode.Kernal, Command.Print);
                GetNextToken();
                Match(Token.Semicolon);
                GetNextToken();
            }

            Match(Token.Identifier);

            string var = scanner.Identifier.ToLower();
            GetNextToken();

            var type = gLoadVar(var);
            // Variables that gLoadVar reports as user-defined are rejected with SyntaxError before
            // the string type check runs.
            if (gIsUserDefinedType)
                throw new BasicException(BasicError.SyntaxError);
            if (type != VariableType.String)
                throw new BasicException(BasicError.TypeMismatch);

            // Without PRESERVE, the value left by gLoadVar is discarded and replaced with an empty
            // string, so LineInput receives an empty starting text. With PRESERVE, the variable's
            // current value is passed on instead.
            if(currToken==Token.Preserve)
            {
                GetNextToken();
            }
            else
            {
                addInstruction(pCode.Discard);
                addInstruction(pCode.Push, Value.Empty);
            }
            // The value is moved with sxPush before LineInput and brought back with dxPop
            // afterwards, and only then is it saved to the variable.
            addInstruction(pCode.sxPush);
            addInstruction(pCode.Kernal, Command.LineInput);
            addInstruction(pCode.dxPop);
            addInstruction(pCode.Save);
        }

        /// <summary>
        /// PRINT # is routed before the HasPrint check, so only console printing depends on
        /// HasPrint. PRINT LINE and PRINT CODE have their own handlers. Otherwise the loop parses
        /// separators, SPC, TAB and expressions until end of line.
        /// </summary>
        private void blitzPrint()
        {
            if (currToken == Token.Hash)
            {
                blitzPrintHash();
                return;
            }

            if (!HasPrint)
                throw new BasicException(BasicError.PrintStatementNotAllowed);

            if (currToken == Token.Line)
            {
                blitzPrintLine();
                return;
            }

            if (currToken == Token.Code)
            {
                blitzPrintCode();
                return;
            }

            while (true)
            {
                if (IsEOL())
                {
                    // A newline is added unless the last token was ;, , or |. PRINT a; stays on
                    // the line, while PRINT a and a bare PRINT end with PrintEnter.
                    if (prevToken != Token.Semicolon && prevToken != Token.Comma && prevToken != Token.Pipe)
                        addInstruction(pCode.Kernal, Command.PrintEnter);
                    break;
                }

                switch (currToken)
                {
                    // A semicolon emits nothing and only joins the items on either side.
                    case Token.Semicolon:
                        GetNextToken();
                        continue;
                    case Token.Comma:
                        addInstruction(pCode.Kernal, Command.PrintComma);
                        GetNextToken();
                        continue;
                    // A pipe forces a line break in the middle of the statement, and as the last
                    // token it also stops the automatic final newline.
                    case Token.Pipe:
                        addInstruction(pCode.Kernal, Command.PrintEnter);
                        GetNextToken();
                        continue;
                    case Token.Spc:
                        {
                            GetNextToken();
                            Match(Token.OpenParen);
                            GetNextToken();
                            gExprReal();
                            Match(Token.CloseParen);
                            addInstruction(pCode.Kernal, Command.PrintSpc);
                            GetNextToken();
                        }
                        continue;
                    // TAB(x) emits PrintTab, and TAB(x, y) emits PrintTabXY after both
                    // expressions, so the command is chosen by the presence of a second argument.
                    case Token.Tab:
                        {
                            GetNextToken();
                            Match(Token.OpenParen);
                            GetNextToken();
                            gExprReal();
                            if (currToken == Token.Comma)
                            {
                                GetNextToken();
                                gExprReal();
                                Match(Token.CloseParen);
                                addInstruction(pCode.Kernal, Command.PrintTabXY);
                            }
                            else
                            {
                                Match(Token.CloseParen);
                                addInstruction(pCode.Kernal, Command.PrintTab);
                            }
                            GetNextToken();
                        }
                        continue;
                }

                // gExprValue reports the type of the expression. Numeric values go through
                // PrintRealLegacy unless modernMode is set, while strings always use Print.
                ValueType type = gExprValue();
                if(!modernMode && type==ValueType.Real)
                    addInstruction(pCode.Kernal, Command.PrintRealLegacy);
                else
                    addInstruction(pCode.Kernal, Command.Print);
            }
        }

        /// <summary>
        /// Builds a bit mask that records which optional operands were pushed: 0x1 for alignment,
        /// 0x2 for an ON expression, 0x4 and 0x8 for the first and second trailing numbers. The
        /// mask is pushed last. For PRINT LINE CENTER "Hi",, 5 the pushes are 0, "Hi", 5 and then
        /// mask 9 (0x1|0x8), followed by PrintEnter.
        /// </summary>
        private void blitzPrintLine()
        {
            GetNextToken();   // skip 'Line'
            uint flags = 0;
            switch(currToken)
            {
                // Alignment is encoded as -1 for LEFT, 0 for CENTER and 1 for RIGHT. With no
                // alignment word, nothing is pushed and bit 0x1 stays clear.
                case Token.Left:
                    {
                        addInstruction(pCode.Push, Value.MinusOne);
                        GetNextToken();
                        flags = flags | 0x1;
                        break;
                    }
                case Token.Center:
                    {
                        addInstruction(pCode.Push, Value.Zero);
                        GetNextToken();
                        flags = flags | 0x1;
                        break;
                    }
                case Token.Right:
                    {
                        addInstruction(pCode.Push, Value.One);
                        GetNextToken();
                        flags = flags | 0x1;
                        break;
                    }
            }
            if(currToken == Token.On)
            {
                GetNextToken();
                gExprReal();
                flags = flags | 0x2;
                Match(Token.Comma);
                GetNextToken();
            }
            gExprString();
            // Only a semicolon straight after the string suppresses the final newline, and it has
            // to come before any trailing commas.
            bool newLine = false;
            if (currToken != Token.Semicolon)
                newLine = true;
            else
                GetNextToken();

            if(currToken == Token.Comma)
            {
                GetNextToken();
                // A second comma right after the first skips the 0x4 operand, so the next number
                // is recorded under 0x8 only.
                if(currToken!=Token.Comma)
                {
                    gExprReal();
                    flags = flags | 0x4;
                }
            }
            if(currToken == Token.Comma)
            {
                GetNextToken();
                gExprReal();
                flags = flags | 0x8;
            }
            addInstruction(pCode.Push, flags);
            addInstruction(pCode.Kernal, Command.PrintLine);
            if (newLine)
                addInstruction(pCode.Kernal, Command.PrintEnter);
        }

        /// <summary>
        /// Prints a string expression through PrintCode. As in PRINT LINE, a trailing semicolon is
        /// consumed and stops the PrintEnter that would otherwise follow.
        /// </summary>
        private void blitzPrintCode()
        {
            GetNextToken();
            gExprString();
            addInstruction(pCode.Kernal, Command.PrintCode);
            if (currToken != Token.Semicolon)
                addInstruction(pCode.Kernal, Command.PrintEnter);
            else
                GetNextToken();
        }

        private void blitzZone()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.Zone);
        }

        /// <summary>
        /// Accepts BORDER c, BORDER c, s and BORDER , s. The size check runs after the optional
        /// colour, so both parts may appear in one statement.
        /// </summary>
        private void blitzBorder()
        {
            if (currToken != Token.Comma)
            {
                gExprReal();
                addInstruction(pCode.Kernal, Command.Border);
            }

            if (currToken == Token.Comma)
            {
                GetNextToken();
                gExprReal();
                addInstruction(pCode.Kernal, Command.BorderSize);
            }
        }

        private void blitzBackground()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.Background);
        }

        private void blitzInk()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.Ink);
        }

        private void blitzHighlight()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.Highlight);
        }

        private void blitzBlink()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.Blink);
        }

        private void blitzBold()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.Bold);
        }

        private void blitzUnderline()
        {
            gExprReal();
            addInstruction(pCode.Kernal, Command.Underline);
        }

        /// <summary>
        /// Reads one or more modifiers in any order until end of statement or a colon, emitting
        /// each command as soon as it is parsed. CURSOR HIDE MOVE 1, 2 emits CursorHide and then
        /// two expressions and CursorMove. A bare CURSOR or an unknown word raises
        /// ValidModifierExpected, and repeated modifiers are emitted each time.
        /// </summary>
        private void blitzCursor()
        {
            bool any = false;

            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        {
                            if (!any)
                                throw new BasicException(BasicError.ValidModifierExpected);
                            return;
                        }
                    case Token.Reset:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.CursorReset);
                        break;
                    case Token.Show:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.CursorShow);
                        break;
                    case Token.Hide:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.CursorHide);
                        break;
                    case Token.Auto:
                        GetNextToken();
                        addInstruction(pCode.Kernal, Command.CursorAuto);
                        break;
                    case Token.Blink:
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.CursorBlink);
                        break;
                    case Token.Move:
                        {
                            GetNextToken();
                            gExprReal();
                            Match(Token.Comma);
                            GetNextToken();
                            gExprReal();
                            addInstruction(pCode.Kernal, Command.CursorMove);
                        }
                        break;
                    case Token.Tint:
                        GetNextToken();
                        gExprReal();
                        addInstruction(pCode.Kernal, Command.CursorTint);
                        break;
                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                any = true;
            }
        }

        /// <summary>
        /// Emits nothing and skips tokens until END is directly followed by TYPE, then moves past
        /// TYPE. Reaching the end of the program first raises TypeWithoutEndType.
        /// </summary>
        private void blitzType()
        {
            do
            {
                GetNextToken();
                if (currToken == Token.EOP)
                    throw new BasicException(BasicError.TypeWithoutEndType);
            } while (prevToken != Token.End || currToken != Token.Type);
            GetNextToken();
        }

        /// <summary>
        /// A leading identifier selects the ARRAY name = ... assignment form. Otherwise the same
        /// modifier loop as CURSOR runs, and each handler consumes its own keyword because the
        /// dispatcher does not advance.
        /// </summary>
        private void blitzArray()
        {
            if(currToken==Token.Identifier)
            {
                blitzArrayLet();
                return;
            }

            bool any = false;

            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        {
                            if (!any)
                                throw new BasicException(BasicError.ValidModifierExpected);
                            return;
                        }
                    case Token.Fill: blitzArrayFill(); break;
                    case Token.Copy: blitzArrayCopy(); break;
                    case Token.Find: blitzArrayFind(); break;
                    case Token.Delete: blitzArrayDelete(); break;
                    case Token.Insert: blitzArrayInsert(); break;
                    case Token.Reverse: blitzArrayReverse(); break;
                    case Token.Shuffle: blitzArrayShuffle(); break;
                    case Token.Sort: blitzArraySort(); break;
                    case Token.Load: blitzArrayLoad(); break;
                    case Token.Save: blitzArraySave(); break;
                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                any = true;
            }
        }

        /// <summary>
        /// The target must be a numeric array. The token after the equals sign picks the right-hand
        /// side: "(" for a scalar-first expression, "{" for a literal list, and an identifier for
        /// another array. In the first and last cases the target name is pushed here, before the
        /// handler runs.
        /// </summary>
        private void blitzArrayLet()
        {
            string var = scanner.Identifier.ToLower();
            Array array;
            arrLookup(var, out array, true);
            VariableType type = array.VariableType;
            if (!isReal(type))
                throw new BasicException(BasicError.TypeMismatch);

            ConsumeParens();
            
            Match(Token.Equal);
            GetNextToken();
            if(currToken==Token.OpenParen)
            {
                addInstruction(pCode.Push, var);
                blitzArrayAssignmentSwap();
            }
            else if(currToken == Token.OpenBrace)
            {
                blitzArrayAssignmentSet(var);
            }
            else
            {
                Match(Token.Identifier);
                addInstruction(pCode.Push, var);
                blitzArrayAssignment();
            }
        }

        /// <summary>
        /// Parses a = (s) or a = (s) op b. With no operator, the pushes are target name and scalar,
        /// the same layout blitzArrayFill uses without SLICE, so ArrayFill fills the array with the
        /// scalar. With an operator, the Swap variant of the command is used for a scalar on the
        /// left, unlike the b op (s) form in blitzArrayAssignment.
        /// </summary>
        private void blitzArrayAssignmentSwap()
        {
            // this is the swap version (array = (scalar) + array2)
            GetNextToken();
            gExprReal();
            Match(Token.CloseParen);
            GetNextToken();

            Command command = Command.None;
            switch (currToken)
            {
                case Token.Add: command = Command.ArrayAddScalarSwap; break;
                case Token.Subtract: command = Command.ArraySubtractScalarSwap; break;
                case Token.Multiply: command = Command.ArrayMultiplyScalarSwap; break;
                case Token.Divide: command = Command.ArrayDivideScalarSwap; break;
            }
            if (command == Command.None)
            {
                addInstruction(pCode.Kernal, Command.ArrayFill);
                return;
            }

            GetNextToken();
            Match(Token.Identifier);
            string var = scanner.Identifier.ToLower();
            Array array; 
            arrLookup(var, out array, true);
            VariableType type = array.VariableType;
            if (!isReal(type))
                throw new BasicException(BasicError.TypeMismatch);
            ConsumeParens();
            // After the scalar, the source array name is pushed, giving target, scalar, source and
            // then the command.
            addInstruction(pCode.Push, var);
            addInstruction(pCode.Kernal, command);
        }

        /// <summary>
        /// For a = {1, 2, 3}, each element expression is emitted in order, and then the name and
        /// the count 3 are pushed after them. The command therefore finds the count on top and the
        /// elements below the name.
        /// </summary>
        private void blitzArrayAssignmentSet(string name)
        {
            // parse set
            int count = 0;
            GetNextToken();

            while (true)
            {
                gExprReal();
                count++;
                if (currToken != Token.Comma)
                    break;
                GetNextToken();
            }
            Match(Token.CloseBrace);

            GetNextToken();
            addInstruction(pCode.Push, name);
            addInstruction(pCode.Push, count);
            addInstruction(pCode.Kernal, Command.ArrayAssignmentSet);
        }

        /// <summary>
        /// Handles a = b, a = b op c and a = b op (s), where the target name was already pushed by
        /// the caller. A scalar operand must be in parentheses, because any operand that is not an
        /// identifier must start with "(".
        /// </summary>
        private void blitzArrayAssignment()
        {
            // match real identifier: array1
            string var = scanner.Identifier.ToLower();
            Array array; 
            arrLookup(var, out array, true);
            VariableType type = array.VariableType;
            if (!isReal(type))
                throw new BasicException(BasicError.TypeMismatch);
            ConsumeParens();
            addInstruction(pCode.Push, var);

            // operation?
            Token op = Token.None;
            switch (currToken)
            {
                case Token.Add:
                case Token.Subtract:
                case Token.Multiply:
                case Token.Divide:
                    op = currToken;
                    break;
            }

            // if not then it's just an assignment (array1 = array2)
            if (op == Token.None)
            {
                addInstruction(pCode.Kernal, Command.ArrayAssignment);
                return;
            }

            // this is where things get exciting (array1 += (scalar||array2))
            GetNextToken(); // match array2 || scalar

            if (currToken == Token.Identifier)
            {
                var = scanner.Identifier.ToLower();
                // The second source array is looked up with false as the last arrLookup argument,
                // whereas every other lookup in this file passes true.
                arrLookup(var, out array, false);
                type = array.VariableType;
                if (!isReal(type))
                    throw new BasicException(BasicError.TypeMismatch);
                ConsumeParens();

                Command command = Command.None;
                switch (op)
                {
                    case Token.Add: command = Command.ArrayAdd; break;
                    case Token.Subtract: command = Command.ArraySubtract; break;
                    case Token.Multiply: command = Command.ArrayMultiply; break;
                    case Token.Divide: command = Command.ArrayDivide; break;
                }
                addInstruction(pCode.Push, var);
                addInstruction(pCode.Kernal, command);
            }
            else // scalar
            {
                Match(Token.OpenParen);
                GetNextToken();
                gExprReal();
                Match(Token.CloseParen);
                GetNextToken();

                Command command = Command.None;
                switch(op)
                {
                    case Token.Add: command = Command.ArrayAddScalar; break;
                    case Token.Subtract: command = Command.ArraySubtractScalar; break;
                    case Token.Multiply: command = Command.ArrayMultiplyScalar; break;
                    case Token.Divide: command = Command.ArrayDivideScalar; break;
                }
                addInstruction(pCode.Kernal, command);
            }
        }

        /// <summary>
        /// Rejects user-defined arrays. An optional comma and value must match the element type,
        /// and otherwise the type's default value is pushed. With SLICE, start and end follow, so
        /// the layout becomes name, value, start, end.
        /// </summary>
        private void blitzArrayFill()
        {
            GetNextToken(); // 'fill'
            Match(Token.Identifier);
            string var = scanner.Identifier.ToLower();
            Array array; 
            arrLookup(var, out array, true);
            VariableType type = array.VariableType;
            if (type == VariableType.UserDefined)
                throw new BasicException(BasicError.TypeMismatch);
            ConsumeParens();
            addInstruction(pCode.Push, var);

            if(currToken==Token.Comma)
            {
                GetNextToken();
                ValueType vType = getValueType(type);
                ValueType vType2 = gExprValue();
                if (vType != vType2)
                    throw new BasicException(BasicError.TypeMismatch);
            }
            else
            {
                addInstruction(pCode.Push, getDefaultValue(type));
            }

            if(currToken==Token.Slice)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
                addInstruction(pCode.Kernal, Command.ArrayFillSlice);
            }
            else
            {
                addInstruction(pCode.Kernal, Command.ArrayFill);
            }
        }

        /// <summary>
        /// Pushes the source name and its index expression, then the destination name and its
        /// index. Here the parentheses hold an index expression, which is parsed directly instead
        /// of through ConsumeParens. An optional FOR count switches to ArrayCopyFor with the count
        /// as a fifth operand.
        /// </summary>
        private void blitzArrayCopy()
        {
            GetNextToken(); // consume 'copy'

            Match(Token.Identifier);
            string var = scanner.Identifier.ToLower();
            Array array; 
            arrLookup(var, out array, true);
            var type = array.VariableType;
            addInstruction(pCode.Push, var);
            GetNextToken();
            Match(Token.OpenParen);
            GetNextToken();
            gExprReal();
            Match(Token.CloseParen);
            GetNextToken();

            Match(Token.To);
            GetNextToken();

            Match(Token.Identifier);
            string dest = scanner.Identifier.ToLower();
            Array destArray; 
            arrLookup(dest, out destArray, true);
            var destType = destArray.VariableType;
            addInstruction(pCode.Push, dest);
            GetNextToken();
            Match(Token.OpenParen);
            GetNextToken();
            gExprReal();
            Match(Token.CloseParen);
            GetNextToken();

            if(currToken!=Token.For)
            {
                addInstruction(pCode.Kernal, Command.ArrayCopy);
                return;
            }

            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.ArrayCopyFor);
        }

        /// <summary>
        /// Searches an array and stores the result in a numeric variable named after TO. An
        /// optional ucase$ word works as in SORT, and a field after a period is needed to search
        /// user-defined arrays. field stays -1 for plain arrays.
        /// </summary>
        private void blitzArrayFind()
        {
            GetNextToken();
            Match(Token.Identifier);

            bool scrub = false;
            if (scanner.Identifier.ToLower() == "ucase$")
            {
                GetNextToken();
                Match(Token.Identifier);
                scrub = true;

            }
            string var = scanner.Identifier.ToLower();
            Array array;
            arrLookup(var, out array, true);
            var type = array.VariableType;
            ConsumeParens();

            int field = -1;
            ValueType vType = getValueType(type);
            if (currToken==Token.Period)
            {
                string typeName = array.UserDefinedType;
                // The field path is resolved against the array's user-defined type. An unknown
                // type raises BadType, and a description whose third item is not 1 raises
                // TypeMismatch.
                if (!types.TryGetValue(typeName, out var ti))
                    throw new BasicException(BasicError.BadType);
                GetNextToken();
                Match(Token.Identifier);
                string fields = "." + scanner.Identifier.ToLower();
                var description = gParseFields(fields, ti, var);
                if (description.Item3 != 1)
                    throw new BasicException(BasicError.TypeMismatch);
                field = description.Item2;
                vType = getValueType(description.Item4);
                GetNextToken();
            }
            else if (type == VariableType.UserDefined)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            if (vType!=ValueType.String&&scrub)
                throw new BasicException(BasicError.TypeMismatch);

            addInstruction(pCode.Push, scrub ? Value.True: Value.False);
            addInstruction(pCode.Push, var);
            addInstruction(pCode.Push, field);
            Match(Token.Comma);
            GetNextToken();
            // The comparison operator is optional and defaults to Equal. ARRAY FIND a(), > 10 TO i
            // pushes False, "a", -1, the numeric value of Token.Greater and then 10.
            Token op = Token.None;
            switch (currToken)
            {
                case Token.Equal:
                case Token.Less: case Token.LessEqual:
                case Token.Greater: case Token.GreaterEqual:
                case Token.NotEqual:
                    op = currToken;
                    GetNextToken();
                    break;
                default:
                    op = Token.Equal;
                    break;
            }
            addInstruction(pCode.Push, (double)op);
            ValueType vType2 = gExprValue();
            if (vType!=vType2)
                throw new BasicException(BasicError.TypeMismatch);
            if(currToken==Token.Slice)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
                addInstruction(pCode.Kernal, Command.ArrayFindSlice);
            }
            else
            {
                addInstruction(pCode.Kernal, Command.ArrayFind);
            }

            // The TO target is parsed after the find command is emitted, so readRealVariable's
            // instructions come after it.
            Match(Token.To);
            GetNextToken();
            Match(Token.Identifier);
            var = scanner.Identifier.ToLower();
            readRealVariable(var);
        }

        /// <summary>
        /// Pushes the name, the index, a fill value and a count, in that order. The fill value is
        /// explicit or the type default, and user-defined arrays always push zero and accept no
        /// value. The count comes from FOR and otherwise defaults to 1, so ARRAY DELETE a(3) FOR 2
        /// pushes "a", 3, the default and 2.
        /// </summary>
        private void blitzArrayDelete()
        {
            GetNextToken();
            Match(Token.Identifier);

            string var = scanner.Identifier.ToLower();
            Array array;
            arrLookup(var, out array, true);
            var type = array.VariableType;

            addInstruction(pCode.Push, var);
            GetNextToken();
            Match(Token.OpenParen);
            GetNextToken();
            gExprReal();
            Match(Token.CloseParen);
            GetNextToken();

            if (type!=VariableType.UserDefined)
            {
                if (currToken != Token.Comma)
                {
                    addInstruction(pCode.Push, getDefaultValue(type));
                }
                else
                {
                    GetNextToken();
                    ValueType vType = getValueType(type);
                    ValueType vType2 = gExprValue();
                    if (vType != vType2)
                        throw new BasicException(BasicError.TypeMismatch);
                }
            }
            else
            {
                addInstruction(pCode.Push, Value.Zero);
            }

            if (currToken==Token.For)
            {
                GetNextToken();
                gExprReal();
            }
            else
            {
                addInstruction(pCode.Push, Value.One);
            }

            addInstruction(pCode.Kernal, Command.ArrayDelete);
        }

        /// <summary>
        /// Uses the same operand layout and defaults as blitzArrayDelete: name, index, fill value
        /// and count. Only the final command differs.
        /// </summary>
        private void blitzArrayInsert()
        {
            GetNextToken();
            Match(Token.Identifier);

            string var = scanner.Identifier.ToLower();
            Array array;
            arrLookup(var, out array, true);
            VariableType type = array.VariableType;
            addInstruction(pCode.Push, var);
            GetNextToken();
            Match(Token.OpenParen);
            GetNextToken();
            gExprReal();
            Match(Token.CloseParen);
            GetNextToken();

            if(type!=VariableType.UserDefined)
            {
                if (currToken != Token.Comma)
                {
                    addInstruction(pCode.Push, getDefaultValue(type));
                }
                else
                {
                    GetNextToken();
                    ValueType vType = getValueType(type);
                    ValueType vType2 = gExprValue();
                    if (vType != vType2)
                        throw new BasicException(BasicError.TypeMismatch);
                }
            }
            else
            {
                addInstruction(pCode.Push, Value.Zero);
            }

            if(currToken==Token.For)
            {
                GetNextToken();
                gExprReal();
            }
            else
            {
                addInstruction(pCode.Push, Value.One);
            }

            addInstruction(pCode.Kernal, Command.ArrayInsert);
        }

        /// <summary>
        /// Takes no element-type restriction. It pushes the name, and with SLICE adds start and end
        /// expressions and uses ArrayReverseSlice.
        /// </summary>
        private void blitzArrayReverse()
        {
            GetNextToken();
            Match(Token.Identifier);

            string var = scanner.Identifier.ToLower();
            Array array;
            arrLookup(var, out array, true);
            ConsumeParens();
            addInstruction(pCode.Push, var);

            if(currToken==Token.Slice)
            {
                GetNextToken();
                gExprReal();
                Match(Token.Comma);
                GetNextToken();
                gExprReal();
                addInstruction(pCode.Kernal, Command.ArrayReverseSlice);
            }
            else
            {
                addInstruction(pCode.Kernal, Command.ArrayReverse);
            }
        }
    }
}
