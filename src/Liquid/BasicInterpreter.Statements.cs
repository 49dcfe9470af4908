using System;

namespace BrivoZo.Liquid;

public partial class BasicInterpreter
{
    // -----------------------------------------------------------------------------------------------------------------
    //
    // SYSTEM STATEMENTS
    //
    // -----------------------------------------------------------------------------------------------------------------

    private void blitzTrack()
    {
        // TRACK [ON] a, b$ marks variables so every store echoes "[a=5]"; TRACK OFF a clears it.
        // Each name is pushed as a string for the Kernal command to look up.
        Command command = Command.Track;
        if (currToken == Token.On)
        {
            GetNextToken();
        }
        else if (currToken == Token.Off)
        {
            command = Command.TrackOff;
            GetNextToken();
        }

        while (true)
        {
            Match(Token.Identifier);
            addInstruction(pCode.Push, scanner.Identifier.ToLower());
            addInstruction(pCode.Kernal, command);
            GetNextToken();
            if (currToken != Token.Comma)
            {
                break;
            }
            GetNextToken();
        }
    }

    private void blitzBreakpoint()
    {
        addInstruction(pCode.Kernal, Command.Breakpoint);
    }

    private void blitzBreak()
    {
        // BREAK ON pushes 1 and BREAK OFF pushes 0, as TRACE does.
        gOnOff();
        addInstruction(pCode.Kernal, Command.Break);
    }

    /// <summary>
    /// ON pushes 1 and OFF pushes 0; any other word fails in Match(Token.Off).
    /// </summary>
    private void gOnOff()
    {
        if (currToken == Token.On)
        {
            addInstruction(pCode.Push, Value.One);
        }
        else
        {
            Match(Token.Off);
            addInstruction(pCode.Push, Value.Zero);
        }
        GetNextToken();
    }

    private void blitzClr()
    {
        addInstruction(pCode.Kernal, Command.Clr);
    }

    // -----------------------------------------------------------------------------------------------------------------
    //
    // DECLARATIONS AND ASSIGNMENT
    //
    // -----------------------------------------------------------------------------------------------------------------

    private void blitzConst()
    {
        // Constants were defined by resolveTypes (parseConst) before this pass and are inlined
        // wherever they are read, so the statement compiles to nothing.
        ReadUntilEOL();
    }

    private void blitzLet()
    {
        // After LET the target name is still ahead. From a bare assignment parseStatement has
        // already consumed the name, and scanner.Identifier still holds it.
        if (prevToken == Token.Let)
        {
            Match(Token.Identifier);
            GetNextToken();
        }
        string name = scanner.Identifier.ToLower();
        if (constants.ContainsKey(name))
        {
            throw new BasicException(BasicError.VariableIsConstant);
        }

        VariableType varType = gSaveVar(name);
        bool isUserDefinedType = gIsUserDefinedType;
        string userDefinedType = gUserDefinedType;

        Match(Token.Equal);
        GetNextToken();

        // The destination pointer is set before the value is computed. It is kept on the pointer
        // stack meanwhile, because a function called by the expression stores through dx too.
        addInstruction(pCode.dxPush);
        if (isUserDefinedType)
        {
            // A whole structure is copied field by field from the sx that the expression points.
            gExpr();
            if (!gIsUserDefinedType || gUserDefinedType != userDefinedType)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            // A one-field type takes vmSave's single-field path, which pops its value, so the
            // field is loaded first.
            if (types[userDefinedType].Size == 1)
            {
                addInstruction(pCode.Load);
            }
        }
        else if (gExprValue() != getValueType(varType))
        {
            throw new BasicException(BasicError.TypeMismatch);
        }
        addInstruction(pCode.dxPop);

        // Save stores the value as it is, so a real narrower than Double is cast first.
        if (isReal(varType) && varType != VariableType.Double)
        {
            addInstruction(pCode.Cast, (double)varType);
        }
        addInstruction(pCode.Save);
    }

    private void blitzDim()
    {
        // DIM [GLOBAL|LOCAL] name[(bounds)] [AS type] [, ...]
        // Each name is declared at compile time too (undimensioned, with its type), so the
        // statements that follow resolve it with that type; the emitted Dim* instruction then
        // creates it at run time.
        bool isGlobal = false;
        if (currToken == Token.Global || currToken == Token.Local)
        {
            isGlobal = currToken == Token.Global;
            // GLOBAL exists only at the top level of a program, LOCAL only inside a function or
            // fiber body.
            if (isGlobal && directMode)
            {
                throw new BasicException(BasicError.IllegalDirect);
            }
            if (isGlobal != (currFunction == ""))
            {
                throw new BasicException(BasicError.SyntaxError);
            }
            GetNextToken();
        }

        while (true)
        {
            Match(Token.Identifier);
            string name = scanner.Identifier.ToLower();
            if (isIdentifierInUse(name))
            {
                throw new BasicException(BasicError.DuplicateIdentifier);
            }
            GetNextToken();

            // The bounds are compiled first; the element type is pushed after them.
            bool isArray = currToken == Token.OpenParen;
            if (isArray)
            {
                parseDimensions();
            }

            VariableType varType;
            string userDefinedType = "";
            if (currToken == Token.As)
            {
                // A suffixed name already carries its type.
                if (hasSuffix(name))
                {
                    throw new BasicException(BasicError.SyntaxError);
                }
                GetNextToken();
                if (currToken == Token.Identifier)
                {
                    varType = VariableType.UserDefined;
                    userDefinedType = scanner.Identifier.ToLower();
                }
                else
                {
                    varType = getVariableType(currToken);
                }
                GetNextToken();
            }
            else
            {
                varType = getVariableType(name);
            }

            if (!isArray)
            {
                if (varType != VariableType.UserDefined)
                {
                    vmDeclare(name, varType);
                    addInstruction(pCode.Push, (double)varType);
                    addInstruction(pCode.DimAs, name);
                }
                else
                {
                    vmDeclareUDT(name, userDefinedType);
                    addInstruction(pCode.Push, userDefinedType);
                    addInstruction(pCode.DimAsUDT, name);
                }
                if (isGlobal)
                {
                    vmGlobalVar(name);
                    addInstruction(pCode.GlobalVar, name);
                }
            }
            else
            {
                if (varType != VariableType.UserDefined)
                {
                    vmDeclareArray(name, varType);
                    addInstruction(pCode.Push, (double)varType);
                    addInstruction(pCode.DimArrayAs, name);
                }
                else
                {
                    vmDeclareArrayUDT(name, userDefinedType);
                    addInstruction(pCode.Push, userDefinedType);
                    addInstruction(pCode.DimArrayAsUDT, name);
                }
                if (isGlobal)
                {
                    vmGlobalArray(name);
                    addInstruction(pCode.GlobalArray, name);
                }
            }

            if (currToken != Token.Comma)
            {
                break;
            }
            GetNextToken();
        }
    }

    private void blitzReDim()
    {
        // REDIM [PRESERVE] name(bounds) [, ...]
        // The array keeps its element type. It must be known here: declared by DIM or, in legacy
        // mode, created by an earlier use.
        Value preserve = Value.False;
        if (currToken == Token.Preserve)
        {
            preserve = Value.True;
            GetNextToken();
        }

        while (true)
        {
            Match(Token.Identifier);
            string name = scanner.Identifier.ToLower();
            arrLookup(name, out Array _, false);
            GetNextToken();

            Match(Token.OpenParen);
            parseDimensions();
            addInstruction(pCode.Push, preserve);
            addInstruction(pCode.ReDimArray, name);

            if (currToken != Token.Comma)
            {
                break;
            }
            GetNextToken();
        }
    }

    private void parseDimensions()
    {
        // "(b1, b2, ...)" leaves each bound on the stack followed by their count, the layout
        // vmPopDimensions reads. Entered on "(" and leaves the token after ")".
        int count = 0;
        do
        {
            GetNextToken(); // consume open paren or comma
            gExprReal();
            count++;
        } while (currToken == Token.Comma);

        Match(Token.CloseParen);
        GetNextToken();
        addInstruction(pCode.Push, count);
    }

    // -----------------------------------------------------------------------------------------------------------------
    //
    // JUMPS AND SUBROUTINES
    //
    // -----------------------------------------------------------------------------------------------------------------

    private void blitzGoto()
    {
        addInstruction(pCode.Jump, readLabel());
        GetNextToken();
    }

    private void blitzGosub()
    {
        addInstruction(pCode.Gosub, readLabel());
        GetNextToken();
    }

    private void blitzReturn()
    {
        // A bare RETURN ends a GOSUB; RETURN with a value leaves a function or fiber.
        if (IsEOL())
        {
            addInstruction(pCode.Return);
        }
        else
        {
            blitzReturnValue();
        }
    }

    private void blitzOn()
    {
        // ON n GOTO|GOSUB l1, l2, ... goes to the nth label. The selector stays on the stack while
        // Test compares it with 1, 2, ... and is discarded before the jump; no match falls through
        // to the next statement.
        gExprReal();
        addInstruction(pCode.Kernal, Command.OnGoto);

        bool isGosub = currToken == Token.Gosub;
        if (!isGosub)
        {
            Match(Token.Goto);
        }

        int blockIndex = linkCount++;
        int count = 0;
        do
        {
            GetNextToken(); // consume GOTO, GOSUB or the comma
            string label = readLabel();
            GetNextToken();
            count++;

            addInstruction(pCode.Push, count);
            addInstruction(pCode.Test);
            addInstruction(pCode.JumpFalse, $"@on{blockIndex}:{count}");
            addInstruction(pCode.Discard);
            if (isGosub)
            {
                // The subroutine returns to the Jump, which skips the rest of the list.
                addInstruction(pCode.Gosub, label);
                addInstruction(pCode.Jump, $"@on{blockIndex}:end");
            }
            else
            {
                addInstruction(pCode.Jump, label);
            }
            addTarget($"@on{blockIndex}:{count}");
        } while (currToken == Token.Comma);

        addInstruction(pCode.Discard);

        if (isGosub)
        {
            addTarget($"@on{blockIndex}:end");
        }
    }

    // -----------------------------------------------------------------------------------------------------------------
    //
    // BLOCKS
    //
    // Each block takes a number from linkCount and its labels are "@kind{n}:part". EXIT jumps to
    // ":break" and CONTINUE to ":continue" of the innermost block of the kind, found on the blocks
    // stack. Loop heads are placed on the statement's Meta (offset -1), so every pass through a
    // loop reaches a statement boundary where the VM can suspend.
    //
    // -----------------------------------------------------------------------------------------------------------------

    private void blitzIf()
    {
        // Block form:  IF c THEN / ... / [ELSE IF c THEN / ...]* / [ELSE / ...] / END IF
        // Inline form: IF c THEN s[: s]* [ELSE s[: s]*], IF c GOTO label [ELSE ...]; in legacy
        // mode a line number may stand for a statement after THEN or ELSE.
        gExprReal();

        int blockIndex = linkCount++;
        blocks.Push(new Tuple<Block, int>(Block.If, blockIndex));

        if (currToken != Token.Goto)
        {
            Match(Token.Then);
            GetNextToken();
        }

        // inlineIf makes ELSE end a statement. It is restored whatever happens, so a failed
        // compile cannot leave it set for the next one.
        bool wasInlineIf = inlineIf;
        try
        {
            if (currToken == Token.EOL || currToken == Token.Colon)
            {
                inlineIf = false;

                // Every condition jumps to the next ELSE label when false; each branch ends by
                // jumping to the end.
                int elseIndex = 0;
                bool elsePending = true;
                addInstruction(pCode.JumpFalse, $"@if{blockIndex}:else{elseIndex}");

                beginScope();
                parseBlock();
                while (elsePending && prevToken == Token.Else)
                {
                    addInstruction(pCode.Jump, $"@if{blockIndex}:end");
                    addTarget($"@if{blockIndex}:else{elseIndex}");
                    elseIndex++;

                    if (currToken == Token.If)
                    {
                        GetNextToken();
                        gExprReal();
                        Match(Token.Then);
                        GetNextToken();
                        addInstruction(pCode.JumpFalse, $"@if{blockIndex}:else{elseIndex}");
                    }
                    else
                    {
                        elsePending = false;
                    }

                    if (!IsEOL())
                    {
                        throw new BasicException(BasicError.EndOfLineExpected);
                    }
                    parseBlock();
                }
                endScope();

                if (prevToken != Token.End || currToken != Token.If)
                {
                    throw new BasicException(BasicError.IfWithoutEndIf);
                }
                GetNextToken();

                if (elsePending)
                {
                    addTarget($"@if{blockIndex}:else{elseIndex}");
                }
            }
            else
            {
                inlineIf = true;

                addInstruction(pCode.JumpFalse, $"@if{blockIndex}:else");
                parseInlineStatements();
                if (currToken == Token.Else)
                {
                    GetNextToken();
                    addInstruction(pCode.Jump, $"@if{blockIndex}:end");
                    addTarget($"@if{blockIndex}:else");
                    parseInlineStatements();
                }
                else
                {
                    addTarget($"@if{blockIndex}:else");
                }
            }
        }
        finally
        {
            inlineIf = wasInlineIf;
        }

        addTarget($"@if{blockIndex}:break");
        addTarget($"@if{blockIndex}:end");

        blocks.Pop();
    }

    private void parseInlineStatements()
    {
        // Statements separated by colons up to the end of the line or an ELSE. A block-ending
        // keyword cannot stand here.
        while (currToken != Token.EOL && currToken != Token.Else)
        {
            if (currToken == Token.Colon)
            {
                GetNextToken();
            }
            else if (!modernMode && currToken == Token.Value)
            {
                addInstruction(pCode.Jump, readLabel());
                GetNextToken();
                if (!IsEOL())
                {
                    throw new BasicException(BasicError.EndOfLineExpected);
                }
            }
            else if (parseStatement())
            {
                throw new BasicException(BasicError.SyntaxError);
            }
        }
    }

    private void blitzSelect()
    {
        // SELECT [CASE] x / CASE v, lo TO hi, ... / ... / [CASE ELSE / ...] / END SELECT
        // The selector stays on the stack while the CASE values are tested against a Dupe of it
        // and is discarded on entering a branch, or after the last test when nothing matched.
        if (currToken == Token.Case)
        {
            GetNextToken();
        }
        ValueType type = gExprValue();
        if (!IsEOL())
        {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        int blockIndex = linkCount++;
        blocks.Push(new Tuple<Block, int>(Block.Select, blockIndex));

        beginScope();

        // Nothing but line boundaries may come between SELECT and the first CASE.
        int first = instructions.Count;
        parseBlock();
        for (int i = first; i < instructions.Count; i++)
        {
            if (instructions[i].pCode != pCode.Meta)
            {
                throw new BasicException(BasicError.SyntaxError);
            }
        }

        int caseIndex = 0;
        bool hasElse = false;
        while (prevToken == Token.Case)
        {
            // CASE ELSE must be the last branch.
            if (hasElse)
            {
                throw new BasicException(BasicError.SyntaxError);
            }

            addTarget($"@select{blockIndex}:test{caseIndex}");
            if (currToken == Token.Else)
            {
                hasElse = true;
                GetNextToken();
            }
            else
            {
                while (true)
                {
                    addInstruction(pCode.Dupe);
                    if (gExprValue() != type)
                    {
                        throw new BasicException(BasicError.TypeMismatch);
                    }
                    if (currToken == Token.To)
                    {
                        GetNextToken();
                        if (gExprValue() != type)
                        {
                            throw new BasicException(BasicError.TypeMismatch);
                        }
                        addInstruction(type == ValueType.Real ? pCode.Range : pCode.StringRange);
                    }
                    else
                    {
                        addInstruction(type == ValueType.Real ? pCode.Equal : pCode.StringEqual);
                    }
                    addInstruction(pCode.JumpTrue, $"@select{blockIndex}:case{caseIndex}");

                    if (currToken != Token.Comma)
                    {
                        break;
                    }
                    GetNextToken();
                }
                addInstruction(pCode.Jump, $"@select{blockIndex}:test{caseIndex + 1}");
                addTarget($"@select{blockIndex}:case{caseIndex}");
            }
            addInstruction(pCode.Discard);
            caseIndex++;

            if (!IsEOL())
            {
                throw new BasicException(BasicError.EndOfLineExpected);
            }
            parseBlock();

            if (!hasElse)
            {
                addInstruction(pCode.Jump, $"@select{blockIndex}:end");
            }
        }

        endScope();

        if (prevToken != Token.End || currToken != Token.Select)
        {
            throw new BasicException(BasicError.SelectWithoutEndSelect);
        }
        GetNextToken();

        if (!hasElse)
        {
            addTarget($"@select{blockIndex}:test{caseIndex}");
            addInstruction(pCode.Discard);
        }

        addTarget($"@select{blockIndex}:break");
        addTarget($"@select{blockIndex}:end");

        blocks.Pop();
    }

    private void blitzWhile()
    {
        // WHILE c / ... / WEND
        int blockIndex = linkCount++;
        blocks.Push(new Tuple<Block, int>(Block.While, blockIndex));

        addTarget($"@while{blockIndex}:continue", -1);
        gExprReal();
        addInstruction(pCode.JumpFalse, $"@while{blockIndex}:break");

        if (!IsEOL())
        {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        beginScope();
        parseBlock();
        endScope();

        if (prevToken != Token.Wend)
        {
            throw new BasicException(BasicError.WhileWithoutWend);
        }

        addInstruction(pCode.Jump, $"@while{blockIndex}:continue");
        addTarget($"@while{blockIndex}:break");

        blocks.Pop();
    }

    private void blitzDo()
    {
        // DO [WHILE c | UNTIL c] / ... / LOOP [WHILE c | UNTIL c]
        int blockIndex = linkCount++;
        blocks.Push(new Tuple<Block, int>(Block.Do, blockIndex));

        addTarget($"@do{blockIndex}:start", -1);
        if (currToken == Token.While || currToken == Token.Until)
        {
            bool until = currToken == Token.Until;
            GetNextToken();
            gExprReal();
            addInstruction(until ? pCode.JumpTrue : pCode.JumpFalse, $"@do{blockIndex}:break");
        }

        if (!IsEOL())
        {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        beginScope();
        parseBlock();
        endScope();

        if (prevToken != Token.Loop)
        {
            throw new BasicException(BasicError.DoWithoutLoop);
        }

        addTarget($"@do{blockIndex}:continue");
        if (currToken == Token.While || currToken == Token.Until)
        {
            bool until = currToken == Token.Until;
            GetNextToken();
            gExprReal();
            addInstruction(until ? pCode.JumpFalse : pCode.JumpTrue, $"@do{blockIndex}:start");
        }
        else
        {
            addInstruction(pCode.Jump, $"@do{blockIndex}:start");
        }
        addTarget($"@do{blockIndex}:break");

        blocks.Pop();
    }

    private void blitzFor()
    {
        // FOR v = a TO b [STEP s] / ... / NEXT [v[, w ...]]
        // The limit and step are evaluated once into the slots fl{n} and fs{n}. NEXT adds the
        // step to the counter by name (Incr), so the counter must be a plain real variable.
        Match(Token.Identifier);
        string name = scanner.Identifier.ToLower();
        GetNextToken();
        if (currToken == Token.OpenParen || name.IndexOf('.') != -1)
        {
            throw new BasicException(BasicError.SyntaxError);
        }
        if (constants.ContainsKey(name))
        {
            throw new BasicException(BasicError.VariableIsConstant);
        }
        varLookup(name, out Variable counter);
        if (!isReal(counter.VariableType))
        {
            throw new BasicException(BasicError.TypeMismatch);
        }

        int blockIndex = linkCount++;
        blocks.Push(new Tuple<Block, int>(Block.For, blockIndex));
        string limitSlot = $"fl{blockIndex}";
        string stepSlot = $"fs{blockIndex}";

        Match(Token.Equal);
        GetNextToken();
        gExprReal();
        addInstruction(pCode.PopVar, name);

        Match(Token.To);
        GetNextToken();
        gExprReal();
        addInstruction(pCode.PopSlot, limitSlot);

        if (currToken == Token.Step)
        {
            GetNextToken();
            gExprReal();
        }
        else
        {
            addInstruction(pCode.Push, Value.One);
        }
        addInstruction(pCode.PopSlot, stepSlot);

        // The first pass tests the start value without stepping it.
        addInstruction(pCode.Jump, $"@for{blockIndex}:test");
        addTarget($"@for{blockIndex}:continue");
        addInstruction(pCode.PushSlot, stepSlot);
        addInstruction(pCode.Incr, name);
        addTarget($"@for{blockIndex}:test");
        addInstruction(pCode.PushVar, name);
        addInstruction(pCode.PushSlot, limitSlot);
        addInstruction(pCode.PushSlot, stepSlot);
        addInstruction(pCode.JumpFor, $"@for{blockIndex}:break");

        if (!IsEOL())
        {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        beginScope();
        parseBlock();
        endScope();

        // The loop closes on a bare NEXT, on NEXT with its own name, or on the next name of a
        // list such as "NEXT j, i" that an inner FOR left at its comma.
        if (prevToken != Token.Next || !IsEOL())
        {
            if (prevToken != Token.Next)
            {
                if (currToken != Token.Comma)
                {
                    throw new BasicException(BasicError.ForWithoutNext);
                }
                GetNextToken();
            }
            Match(Token.Identifier);
            if (scanner.Identifier.ToLower() != name)
            {
                throw new BasicException(BasicError.NextWithoutFor);
            }
            GetNextToken();
        }

        addInstruction(pCode.Jump, $"@for{blockIndex}:continue");
        addTarget($"@for{blockIndex}:break");
        addInstruction(pCode.FreeSlot, limitSlot);
        addInstruction(pCode.FreeSlot, stepSlot);

        // A comma still current sends parseStatement back to the enclosing FOR.
        blocks.Pop();
    }

    private void blitzContinue()
    {
        // CONTINUE [FOR|WHILE|DO] goes to the next pass of the innermost loop (of that kind).
        Block kind = Block.None;
        BasicError error = BasicError.BadExit;
        switch (currToken)
        {
            case Token.For: kind = Block.For; error = BasicError.ExitForWithoutFor; break;
            case Token.While: kind = Block.While; error = BasicError.ExitWhileWithoutWhile; break;
            case Token.Do: kind = Block.Do; error = BasicError.ExitDoWithoutDo; break;
        }
        if (kind != Block.None)
        {
            GetNextToken();
        }

        foreach (Tuple<Block, int> block in blocks)
        {
            bool isLoop = block.Item1 == Block.For || block.Item1 == Block.While || block.Item1 == Block.Do;
            if (kind == Block.None ? isLoop : block.Item1 == kind)
            {
                addInstruction(pCode.Jump, $"@{block.Item1.ToString().ToLower()}{block.Item2}:continue");
                return;
            }
        }

        throw new BasicException(error);
    }

    private void blitzExit()
    {
        // EXIT IF|SELECT|WHILE|DO|FOR|WHEN leaves the innermost block of that kind; EXIT FUNCTION
        // and EXIT FIBER leave the body being compiled through its break label.
        Block kind;
        BasicError error;
        switch (currToken)
        {
            case Token.If: kind = Block.If; error = BasicError.ExitIfWithoutIf; break;
            case Token.Select: kind = Block.Select; error = BasicError.ExitSelectWithoutSelect; break;
            case Token.While: kind = Block.While; error = BasicError.ExitWhileWithoutWhile; break;
            case Token.Do: kind = Block.Do; error = BasicError.ExitDoWithoutDo; break;
            case Token.For: kind = Block.For; error = BasicError.ExitForWithoutFor; break;
            case Token.When: kind = Block.When; error = BasicError.ExitWhenWithoutWhen; break;
            case Token.Function:
            case Token.Fiber:
                if (currFunction == "" || isFiber != (currToken == Token.Fiber))
                {
                    throw new BasicException(BasicError.ExitFunctionWithoutFunction);
                }
                GetNextToken();
                addInstruction(pCode.Jump, $"@{(isFiber ? "co" : "fn")}{currFunction}:break");
                return;
            default: throw new BasicException(BasicError.BadExit);
        }
        GetNextToken();

        foreach (Tuple<Block, int> block in blocks)
        {
            if (block.Item1 == kind)
            {
                addInstruction(pCode.Jump, $"@{kind.ToString().ToLower()}{block.Item2}:break");
                return;
            }
        }

        throw new BasicException(error);
    }

    // -----------------------------------------------------------------------------------------------------------------
    //
    // DATA
    //
    // -----------------------------------------------------------------------------------------------------------------

    private void blitzRestore()
    {
        // A bare RESTORE goes back to the first DATA value; RESTORE label to the first one after
        // that line or label.
        if (IsEOL())
        {
            addInstruction(pCode.Restore, "@dataStart");
        }
        else
        {
            addInstruction(pCode.Restore, readLabel());
            GetNextToken();
        }
    }

    private void blitzData()
    {
        // DATA literals are collected into dataBucket while compiling; nothing runs. Only a number
        // may be negated.
        while (true)
        {
            dataBucket.Add(gLiteral());

            GetNextToken();
            if (currToken != Token.Comma)
            {
                break;
            }
            GetNextToken();
        }
    }

    /// <summary>
    /// A literal value, which only for a number may be negated. Leaves the scanner on the literal.
    /// </summary>
    private Value gLiteral()
    {
        bool negate = currToken == Token.Subtract;
        if (negate)
        {
            GetNextToken();
        }

        Match(Token.Value);
        Value value = scanner.Value;
        if (negate)
        {
            if (value.Type != ValueType.Real)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            value.Real = -value.Real;
        }
        return value;
    }

    private void blitzRead()
    {
        if (currToken == Token.Hash)
        {
            blitzReadHash();
            return;
        }

        // READ a, b$, c(i): each target is pointed first, then the next DATA value is read for it
        // (Read for a real, ReadString for a string) and saved.
        while (true)
        {
            Match(Token.Identifier);
            string name = scanner.Identifier.ToLower();
            VariableType varType = readVariable(name);

            if (isReal(varType))
            {
                addInstruction(pCode.Read);
                if (varType != VariableType.Double)
                {
                    addInstruction(pCode.Cast, (double)varType);
                }
            }
            else if (isString(varType))
            {
                addInstruction(pCode.ReadString);
            }
            else
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            addInstruction(pCode.Save);

            if (currToken != Token.Comma)
            {
                break;
            }
            GetNextToken();
        }
    }
}
