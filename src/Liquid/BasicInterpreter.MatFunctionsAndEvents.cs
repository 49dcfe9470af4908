/*
 * Parses BASIC statements for array utilities, MAT matrix operations, user functions and fibers,
 * error and timer handlers, and file I/O. It emits stack-machine instructions through
 * addInstruction and jump labels through addTarget. Each parser starts with the current token at
 * or just past its keyword. It advances the shared cursor (GetNextToken, Match, currToken) past
 * the statement it handles. Operands are pushed in source order and most statements end with a
 * Kernal instruction carrying a Command, so the value parsed last is on top when that command
 * runs. Function, fiber and WHEN bodies get labels built from their name or a linkCount index, and
 * the shared flags inFunction, currFunction, currVariableType, isFiber and isShareAllowed are set
 * for the body and reset after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BasicException = BrivoZo.Liquid.BasicException;
using Token = BrivoZo.Liquid.Token;

namespace BrivoZo.Liquid;

public partial class BasicInterpreter : AppletKit
{
    /// <summary>
    /// Compiles a shuffle of a whole array or of a slice. The array name is pushed first. When
    /// SLICE follows, two real expressions separated by a comma are pushed above the name and
    /// ArrayShuffleSlice replaces ArrayShuffle.
    /// </summary>
    void blitzArrayShuffle()
    {
        GetNextToken();
        Match(Token.Identifier);

        // Check array exists
        string arrayName = scanner.Identifier.ToLower();
        // The looked-up array is discarded here; only the lowercased name is carried into the
        // emitted code.
        arrLookup(arrayName, out Array _, true);
        ConsumeParens();

        addInstruction(pCode.Push, arrayName);

        if (currToken == Token.Slice)
        {
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.ArrayShuffleSlice);
        }
        else
        {
            addInstruction(pCode.Kernal, Command.ArrayShuffle);
        }
    }

    /// <summary>
    /// Compiles SORT with an optional UCASE$ prefix for case-insensitive string order and an
    /// optional .field selector for arrays of a user-defined type. Three values are always pushed
    /// before any slice values: the case flag, the array name and the field index. The index stays
    /// -1 when whole elements are compared.
    /// </summary>
    void blitzArraySort()
    {
        GetNextToken();
        Match(Token.Identifier);
        bool isCaseInsensitiveStringCompare = false;
        // UCASE$ is read as a modifier word, so the array identifier follows it as a second
        // identifier.
        if (scanner.Identifier.ToLower() == "ucase$")
        {
            GetNextToken();
            Match(Token.Identifier);
            isCaseInsensitiveStringCompare = true;
        }

        string arrayName = scanner.Identifier.ToLower();
        arrLookup(arrayName, out Array arr, true);
        VariableType variableType = arr.VariableType;
        ConsumeParens();

        // -1 marks that no field was selected; a field selector replaces it with the index
        // returned by gParseFields.
        int index = -1;

        // Starts as the array's element kind; a field selector below replaces it with the selected
        // field's own kind.
        ValueType valueType = getValueType(variableType);
        if (currToken == Token.Period)
        {
            // The user-defined type of the array variable, find out which field of the user-defined type is being referenced.
            string userDefinedTypeName = arr.UserDefinedType;

            // Lookup the user-defined type by name.
            var typeLookup = types.TryGetValue(userDefinedTypeName, out TypeInfo typeInfo);
            if (!typeLookup) throw new BasicException(BasicError.BadType);

            GetNextToken();
            Match(Token.Identifier);
            string identifier = "." + scanner.Identifier.ToLower();
            Tuple<string /* prefix */ , int /* index */ , int /* size  */ , VariableType /* varType  */ , string /* UDT */ , TypeInfo> info = gParseFields(identifier, typeInfo, arrayName);
            // Only a field whose reported size is 1 can be sorted on; wider fields are rejected as
            // a type mismatch.
            if (info.Item3 != 1)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            index = info.Item2;
            valueType = getValueType(info.Item4);

            GetNextToken();
        }
        else if (variableType == VariableType.UserDefined)
        {
            // An array of a user-defined type with no field selector has no single comparable
            // value, so it is rejected.
            throw new BasicException(BasicError.TypeMismatch);
        }

        // UCASE$ is accepted only when the compared values, whole elements or the chosen field,
        // are strings.
        if (valueType != ValueType.String && isCaseInsensitiveStringCompare)
        {
            throw new BasicException(BasicError.TypeMismatch);
        }

        addInstruction(pCode.Push, isCaseInsensitiveStringCompare ? Value.True : Value.False);
        addInstruction(pCode.Push, arrayName);
        addInstruction(pCode.Push, (double)index); // push integer dv value for index of the field of a user-defined type 

        // With SLICE the two real expressions land above the index, so ArraySortSlice sees flag,
        // name, index and then both slice values.
        if (currToken == Token.Slice)
        {
            GetNextToken();
            gExprReal();
            Match(Token.Comma);
            GetNextToken();
            gExprReal();
            addInstruction(pCode.Kernal, Command.ArraySortSlice);
        }
        else
        {
            addInstruction(pCode.Kernal, Command.ArraySort);
        }
    }

    /// <summary>
    /// Compiles array LOAD in two forms: a filespec string followed by one array, or '#' with a
    /// real file handle followed by a comma-separated list of arrays. Arrays of a user-defined type
    /// are rejected in both forms, so only plain element types reach ArrayLoad and ArrayLoadFile.
    /// </summary>
    void blitzArrayLoad()
    {
        GetNextToken();
        if (currToken != Token.Hash)
        {
            gExprString(); // filespec
            Match(Token.Comma);
            GetNextToken();
            
            // Check array exists
            Match(Token.Identifier);
            string arrayName = scanner.Identifier.ToLower();
            arrLookup(arrayName, out Array arr, true);
            if (arr.VariableType == VariableType.UserDefined)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            ConsumeParens();

            addInstruction(pCode.Push, arrayName);
            addInstruction(pCode.Kernal, Command.ArrayLoad);
        }
        else
        {
            GetNextToken();
            gExprReal();
            Match(Token.Comma);

            // Each pass reads one array name, and the loop repeats while a comma follows that
            // array's parentheses. For #1, a(), b() the emitted sequence is handle, Dupe, a,
            // ArrayLoadFile, Dupe, b, ArrayLoadFile, Discard.
            do
            {
                GetNextToken(); // get identifier (array)
                Match(Token.Identifier);
                string arrayName = scanner.Identifier.ToLower();
                // Check array exists
                arrLookup(arrayName, out Array arr, true);
                if (arr.VariableType == VariableType.UserDefined)
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }
                ConsumeParens();
                // The handle is duplicated for each array, as in GET #; the Discard drops it.
                addInstruction(pCode.Dupe);
                addInstruction(pCode.Push, arrayName);
                addInstruction(pCode.Kernal, Command.ArrayLoadFile);

            } while (currToken == Token.Comma);
            addInstruction(pCode.Discard);
        }
    }

    /// <summary>
    /// Mirrors blitzArrayLoad for SAVE, with the same two forms and the same rejection of
    /// user-defined arrays. It emits ArraySave after a filespec, or ArraySaveFile once per listed
    /// array after a file handle.
    /// </summary>
    void blitzArraySave()
    {
        GetNextToken();
        if (currToken != Token.Hash)
        {
            gExprString(); // filespec
            Match(Token.Comma);
            GetNextToken();

            // Check array exists
            Match(Token.Identifier);
            string arrayName = scanner.Identifier.ToLower();
            arrLookup(arrayName, out Array arr, true);
            if (arr.VariableType == VariableType.UserDefined)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            ConsumeParens();

            addInstruction(pCode.Push, arrayName);
            addInstruction(pCode.Kernal, Command.ArraySave);
        }
        else
        {
            GetNextToken();
            gExprReal();
            Match(Token.Comma);

            do
            {
                GetNextToken(); // get identifier (array)
                Match(Token.Identifier);
                string arrayName = scanner.Identifier.ToLower();
                // Check array exists
                arrLookup(arrayName, out Array arr, true);
                if (arr.VariableType == VariableType.UserDefined)
                {
                    throw new BasicException(BasicError.TypeMismatch);
                }
                ConsumeParens();
                // The handle is duplicated for each array, as in GET #; the Discard drops it.
                addInstruction(pCode.Dupe);
                addInstruction(pCode.Push, arrayName);
                addInstruction(pCode.Kernal, Command.ArraySaveFile);

            } while (currToken == Token.Comma);
            addInstruction(pCode.Discard);
        }
    }

    /// <summary>
    /// Dispatches a MAT statement. Except for MAT PRINT, the target array name is pushed before the
    /// right-hand side is parsed, so every MAT command below finds the target beneath its other
    /// operands. Only real-typed arrays are accepted on either side.
    /// </summary>
    void blitzMat()
    {
        // Check if this is a MAT PRINT
        if (currToken == Token.Print)
        {
            blitzMatPrint();
            return;
        }

        Match(Token.Identifier);
        string arrayName = scanner.Identifier.ToLower();
        arrLookup(arrayName, out Array arrLHS, true);
        VariableType type = arrLHS.VariableType;
        if (!isReal(type))
        {
            throw new BasicException(BasicError.TypeMismatch);
        }

        ConsumeParens();
        addInstruction(pCode.Push, arrayName);

        // Check for zero, con and idn
        Match(Token.Equal);
        GetNextToken();
        // ZER, CON and IDN take no operand, so the target name alone precedes the command.
        if (currToken == Token.Zer || currToken == Token.Con || currToken == Token.Idn)
        {
            blitzMatNone();
            return;
        }

        // Check for Inv or Trn unary operators
        if (currToken == Token.Inv || currToken == Token.Trn)
        {
            blitzMatUnary();
            return;
        }

        // Check for scalar multiply in the form: MAT A = ( 2.0 ) * B
        if (currToken == Token.OpenParen)
        {
            // For MAT A = (2.0) * B the stack holds A, then the scalar 2.0, then B when
            // MatMultiplyScalar runs.
            GetNextToken();
            gExprReal();

            Match(Token.CloseParen);
            GetNextToken();
            Match(Token.Multiply);
            GetNextToken();

            // Push RHS array name
            Match(Token.Identifier);
            string arrayName2 = scanner.Identifier.ToLower();
            arrLookup(arrayName2, out Array arrRHS, true);
            type = arrRHS.VariableType;
            if (!isReal(type))
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            ConsumeParens();

            addInstruction(pCode.Push, arrayName2);

            addInstruction(pCode.Kernal, Command.MatMultiplyScalar);
        }
        // Must be in one of the binary forms
        else
        {
            // Any other right-hand side must start with an array name: either a single array or
            // two arrays joined by +, - or *.
            blitzMatBinary();
        }
    }

    /// <summary>
    /// Maps the current ZER, CON or IDN token to its command and consumes it. blitzMat calls this
    /// only for those three tokens, so Command.None is not emitted from that path.
    /// </summary>
    void blitzMatNone()
    {
        Command command = Command.None;
        switch (currToken)
        {
            case Token.Zer: command = Command.MatZer; break;
            case Token.Con: command = Command.MatCon; break;
            case Token.Idn: command = Command.MatIdn; break;
            default: break;
        }

        // ZER, CON and IDN
        GetNextToken();
        addInstruction(pCode.Kernal, command);
    }

    /// <summary>
    /// Compiles INV(array) or TRN(array). The parentheses after the operator word are required, and
    /// the source array name is pushed above the target name already on the stack.
    /// </summary>
    void blitzMatUnary()
    {
        Command command = Command.None;
        switch (currToken)
        {
            case Token.Inv: command = Command.MatInv; break;
            case Token.Trn: command = Command.MatTrn; break;
            default: break;
        }

        GetNextToken();
        Match(Token.OpenParen);
        GetNextToken();

        // Push RHS array name
        Match(Token.Identifier);
        string arrayName = scanner.Identifier.ToLower();
        arrLookup(arrayName, out Array arr, true);
        VariableType type = arr.VariableType;
        if (!isReal(type))
        {
            throw new BasicException(BasicError.TypeMismatch);
        }

        ConsumeParens();

        addInstruction(pCode.Push, arrayName);

        // Get ')' and call the opcode
        Match(Token.CloseParen);
        addInstruction(pCode.Kernal, command);

        // Get next token after ')'
        GetNextToken();
    }

    /// <summary>
    /// Handles MAT A = B and MAT A = B op C. The first source name is pushed, then the token after
    /// it selects MatAdd, MatSubtract or MatMultiply. Any other token leaves the command None and
    /// emits MatAssignment with only the target and one source pushed. For example, MAT C = A * B
    /// pushes C, A and B, then emits MatMultiply.
    /// </summary>
    void blitzMatBinary()
    {
        // Match RHS array and push the name on the stack
        Match(Token.Identifier);
        string arrayName = scanner.Identifier.ToLower();
        arrLookup(arrayName, out Array arr, true);
        VariableType type = arr.VariableType;
        if (!isReal(type))
        {
            throw new BasicException(BasicError.TypeMismatch);
        }

        ConsumeParens();

        addInstruction(pCode.Push, arrayName);

        Command command = Command.None;
        switch (currToken)
        {
            case Token.Add: command = Command.MatAdd; break;
            case Token.Subtract: command = Command.MatSubtract; break;
            case Token.Multiply: command = Command.MatMultiply; break;
            default: break;
        }

        // Check if there is something more to parse
        if (command != Command.None)
        {
            GetNextToken();
            Match(Token.Identifier);

            // Push LHS array name (second operand)
            arrayName = scanner.Identifier.ToLower();
            arrLookup(arrayName, out arr, false);
            type = arr.VariableType;
            if (!isReal(type))
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            ConsumeParens();

            addInstruction(pCode.Push, arrayName);
            addInstruction(pCode.Kernal, command);
        }
        else
        {
            addInstruction(pCode.Kernal, Command.MatAssignment);
        }
    }

    /// <summary>
    /// Compiles MAT PRINT array [, format]. MatPrint always receives two pushed values: the array
    /// name, then a format string, which is Value.Empty when no comma follows.
    /// </summary>
    void blitzMatPrint()
    {
        GetNextToken();
        Match(Token.Identifier);

        // Push array name on the stack
        string arrayName = scanner.Identifier.ToLower();
        arrLookup(arrayName, out Array arr, true);
        VariableType type = arr.VariableType;
        if (!isReal(type))
        {
            throw new BasicException(BasicError.TypeMismatch);
        }
        ConsumeParens();

        addInstruction(pCode.Push, arrayName);

        // Check if there is a PRINTUSING modifier
        if (currToken == Token.Comma)
        {
            GetNextToken();
            gExprString();
        }
        else
        {
            // Push empty string on the stack
            addInstruction(pCode.Push, Value.Empty);
        }

        addInstruction(pCode.Kernal, Command.MatPrint);
    }

    /// <summary>
    /// Compiles a single-line DEF FN with exactly one parameter and an expression body. The layout
    /// is Jump to :skip, the :start label, FnBegin, PopLocalVar for the parameter, the expression
    /// code, the :break and :end labels, FnEnd, and finally :skip. Straight-line execution
    /// therefore never enters the body.
    /// </summary>
    void blitzDef()
    {
        // Match function name and push it on the stack
        Match(Token.Identifier);
        string fnName = scanner.Identifier.ToLower();

        // Jump over function since we're just defining it at this point
        addInstruction(pCode.Jump, $"@fn{fnName}:skip");

        // Match argument that has been declared to be a Real.
        GetNextToken();
        Match(Token.OpenParen);
        GetNextToken();
        Match(Token.Identifier);
        string arg = scanner.Identifier.ToLower();

        // Match '=' and parse the expression 
        GetNextToken();
        Match(Token.CloseParen);
        GetNextToken();
        Match(Token.Equal);

        addTarget($"@fn{fnName}:start");
        // While the expression is parsed, these flags mark a function context with no declared
        // return type and sharing allowed. They are restored afterward, with currVariableType
        // returning to Double.
        inFunction = 1;
        currFunction = fnName;
        currVariableType = VariableType.None;
        isFiber = false;
        isShareAllowed = true;

        addInstruction(pCode.FnBegin, fnName);

        // Pop off argument and declare it as a local variable
        addInstruction(pCode.PopLocalVar, arg);

        beginScope();
        GetNextToken();
        gExprValue();
        endScope();

        inFunction = 0;
        currFunction = "";
        currVariableType = VariableType.Double;
        isFiber = false;
        isShareAllowed = false;

        addTarget($"@fn{fnName}:break");
        addTarget($"@fn{fnName}:end");
        addInstruction(pCode.FnEnd);

        addTarget($"@fn{fnName}:skip");
    }

    /// <summary>
    /// Compiles a multi-line FUNCTION body for a name already present in functions. The body is
    /// jumped over where it is defined. It starts with FnBegin and pops the parameters into locals
    /// or references, then runs the block. It ends by pushing the function's own variable, which
    /// holds the return value, followed by the by-reference parameters and FnEnd.
    /// </summary>
    void blitzFunction()
    {
        // Match function name
        Match(Token.Identifier);
        string fnName = scanner.Identifier.ToLower();

        // Check if this function has already been declared
        if (!functions.TryGetValue(fnName, out FunctionInfo fnInfo))
        {
            throw new BasicException(BasicError.UndeclaredFunction);
        }

        // Jump over function since we're just declaring it at this point
        addInstruction(pCode.Jump, $"@fn{fnName}:skip");
        // The rest of the header line is skipped; parameter details come from the FunctionInfo
        // already stored for this name.
        ReadUntilEOL();

        addTarget($"@fn{fnName}:start");

        // Update startPC before parsing the function so recursive calls work
        fnInfo.StartPC = instructions.Count;

        addInstruction(pCode.FnBegin, fnName);

        VariableType returnVariableType = fnInfo.ReturnVariableType;
        inFunction = 1;
        currFunction = fnName;
        currVariableType = returnVariableType;
        isFiber = false;
        isShareAllowed = true;

        // Locals are cleared before and after the body. The function name is declared as a local
        // of the return type; blitzReturnValue stores into it with PopVar before jumping to
        // :break.
        clearLocalVariables();
        vmPopLocalVar(fnName, returnVariableType);

        beginScope();

        List<Parameter> parameters = fnInfo.Parameters.Clone();
        Stack<Instruction> outArgs = new();

        if (parameters.Count > 0)
        {
            parameters.Reverse(); // we want to pop off the parameters in reverse order

            // After the reversal, a parameter list (a, b) emits the pop for b first and then the
            // one for a. A by-reference parameter pops a reference instead of a value and queues
            // the matching push in outArgs.
            for (int i = 0; i < parameters.Count; i++)
            {
                Parameter parameter = parameters[i];
                bool isRef = parameter.IsRef;
                bool isArray = parameter.IsArray;
                VariableType varType = parameter.VariableType;
                string UDT = parameter.UserDefinedType;
                string paramName = parameter.Name;

                if (!isRef)
                {
                    // By-value parameters of any type other than Double or String get a Cast to
                    // their declared type before being stored, so the local holds the declared
                    // type.
                    if (varType != VariableType.Double && varType != VariableType.String)
                    {
                        addInstruction(pCode.Cast, (double)varType);
                    }

                    addInstruction(pCode.PopLocalVar, paramName);
                }
                else if (!isArray)
                {
                    addInstruction(pCode.PopVarRef, paramName); // pop name (ByRef)
                    outArgs.Push(new Instruction(pCode.PushVarRef, paramName));
                }
                else
                {
                    addInstruction(pCode.PopArrayRef, paramName); // pop name (ByRef)
                    outArgs.Push(new Instruction(pCode.PushArrayRef, paramName));
                }

                // Besides the runtime pops, each parameter is declared at compile time so the body
                // can resolve it. Scalars go through varLookup and user-defined scalars through
                // vmDimAsUDT; arrays become local arrays of their element type or type name.
                if (!isArray)
                {
                    if (varType != VariableType.UserDefined)
                    {
                        varLookup(paramName, out Variable _);
                    }
                    else
                    {
                        vmDimAsUDT(paramName, UDT);
                    }
                }
                else
                {
                    if (varType != VariableType.UserDefined)
                    {
                        vmDeclareLocalArray(paramName, varType);
                    }
                    else
                    {
                        vmDeclareLocalArrayUDT(paramName, UDT);
                    }
                }
            }
        }

        parseBlock();
        endScope();
        clearLocalVariables();

        inFunction = 0;
        currFunction = "";
        currVariableType = VariableType.None;
        isFiber = false;
        isShareAllowed = false;

        // The body must stop at END FUNCTION, with END as the previous token and FUNCTION as the
        // current one.
        if (prevToken != Token.End || currToken != Token.Function)
        {
            throw new BasicException(BasicError.FunctionWithoutEndFunction);
        }

        addTarget($"@fn{fnName}:break");
        addTarget($"@fn{fnName}:end");

        addInstruction(pCode.PushVar, fnName);

        // outArgs was filled in reversed parameter order, so popping it restores declaration
        // order. For ByRef (a, b) the queue received b, then a, and the emitted code is PushVarRef
        // a, PushVarRef b after the return value.
        while (outArgs.Count > 0)
        {
            Instruction arg = outArgs.Pop();
            addInstruction(arg);
        }

        addInstruction(pCode.FnEnd);

        // Update the FunctionInfo in the functions dictionary since parameters could have been added
        functions[fnName] = fnInfo;

        addTarget($"@fn{fnName}:skip");

        // Consumes the FUNCTION word of END FUNCTION.
        GetNextToken();
    }

    /// <summary>
    /// Compiles SHARE, which is accepted only inside a function or fiber body. Each name is
    /// registered at compile time by vmShareVar or vmShareArray and also emitted as a ShareVar or
    /// ShareArray instruction. A name followed by empty parentheses is treated as an array, so
    /// SHARE total, grid() emits ShareVar total, then ShareArray grid.
    /// </summary>
    void blitzShare()
    {
        if (currFunction == "")
        {
            throw new BasicException(BasicError.SyntaxError);
        }

        // Share variableA, variableB, arrayA(), arrayB()
        while (true)
        {
            Match(Token.Identifier);
            string identifier = scanner.Identifier.ToLower();
            GetNextToken();

            if (currToken != Token.OpenParen)
            {
                vmShareVar(identifier);
                addInstruction(pCode.ShareVar, identifier);
            }
            else
            {
                GetNextToken();
                Match(Token.CloseParen);
                GetNextToken();
                vmShareArray(identifier);
                addInstruction(pCode.ShareArray, identifier);
            }

            if (currToken != Token.Comma)
            {
                break;
            }

            GetNextToken(); // skip the comma
        }
    }

    /// <summary>
    /// Compiles CALL name[(args)] [TO variable]. When the current token is already '(', the name
    /// was read with the DEF FN prefix and the scanner's identifier is used as it stands. The
    /// function must already be declared. The value left by the call emitted in invokeFunction is
    /// either saved into the TO variable or discarded.
    /// </summary>
    void blitzCall()
    {
        if (currToken != Token.OpenParen) // Check if this is a DEF FN (which allows names to start with FN)
        {
            Match(Token.Identifier);
            GetNextToken();
        }

        string fnName = scanner.Identifier.ToLower();

        // Check if this function has already been declared
        if (!functions.TryGetValue(fnName, out FunctionInfo fnInfo))
        {
            throw new BasicException(BasicError.UndeclaredFunction);
        }

        invokeFunction(fnName);

        if (currToken == Token.To)
        {
            // The function return value must match the "to" variable in type
            VariableType variableType = fnInfo.ReturnVariableType;
            ValueType valueType = getValueType(variableType);

            GetNextToken(); // skip over To
            Match(Token.Identifier);
            string variable = scanner.Identifier.ToLower();
            VariableType returnVarType = readVariable(variable);
            ValueType returnValueType = getValueType(returnVarType);

            // Types are compared by value kind, so a real-returning function may be saved into any
            // real variable. A real target that is not Double gets a Cast to its own type before
            // Save.
            if (valueType != returnValueType)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            if (returnValueType == ValueType.Real && returnVarType != VariableType.Double)
            {
                addInstruction(pCode.Cast, (double)returnVarType);
            }

            addInstruction(pCode.Save);
        }
        else
        {
            // Toss return value if there's nothing to save it to
            addInstruction(pCode.Discard);
        }
    }

    /// <summary>
    /// Compiles RETURN expr inside a function or fiber. The expression's value kind must match the
    /// declared return type. The value is popped into the variable named after the function, then
    /// control jumps to the :break label. The label prefix is co for fibers and fn for functions,
    /// matching the labels blitzFiber and blitzFunction emit.
    /// </summary>
    void blitzReturnValue()
    {
        if (currFunction == "")
        {
            throw new BasicException(BasicError.ReturnWithoutFunction);
        }

        string fnName = isFiber ? "co" : "fn";

        // Check the return type
        ValueType returnValueType = gExprValue();
        ValueType valueType = getValueType(currVariableType);
        if (valueType != returnValueType)
        {
            throw new BasicException(BasicError.TypeMismatch);
        }

        addInstruction(pCode.PopVar, currFunction);
        addInstruction(pCode.Jump, $"@{fnName}{currFunction}:break");
    }

    /// <summary>
    /// Compiles a FIBER body in the same way as blitzFunction, using CoBegin in place of FnBegin
    /// and setting isFiber so that YIELD is accepted. The epilogue differs: after :break and :end
    /// comes CoDone, then the :yield label. Its position is stored in YieldPC and is followed by
    /// the push of the fiber's return variable, the by-reference parameters in declaration order,
    /// and CoEnd.
    /// </summary>
    void blitzFiber()
    {
        // Match function name
        Match(Token.Identifier);
        string fiberName = scanner.Identifier.ToLower();

        // Check if this function has already been declared
        if (!fibers.TryGetValue(fiberName, out FiberInfo fiberInfo))
        {
            throw new BasicException(BasicError.UndeclaredFiber);
        }

        // Jump over function since we're just declaring it at this point
        addInstruction(pCode.Jump, $"@co{fiberName}:skip");
        ReadUntilEOL();

        addTarget($"@co{fiberName}:start");

        // Update startPC before parsing the function so recursive calls work
        fiberInfo.StartPC = instructions.Count;

        addInstruction(pCode.CoBegin, fiberName);

        VariableType returnVariableType = fiberInfo.ReturnVariableType;
        inFunction = 1;
        currFunction = fiberName;
        currVariableType = returnVariableType;
        isFiber = true;
        isShareAllowed = true;

        clearLocalVariables();
        vmPopLocalVar(fiberName, returnVariableType);

        beginScope();

        List<Parameter> parameters = fiberInfo.Parameters.Clone();
        Stack<Instruction> outArgs = new();

        if (parameters.Count > 0)
        {
            parameters.Reverse(); // we want to pop off the parameters in reverse order
            for (int i = 0; i < parameters.Count; i++)
            {
                Parameter parameter = parameters[i];
                bool isRef = parameter.IsRef;
                bool isArray = parameter.IsArray;
                VariableType varType = parameter.VariableType;
                string UDT = parameter.UserDefinedType;
                string paramName = parameter.Name;

                if (!isRef)
                {
                    if (varType != VariableType.Double && varType != VariableType.String)
                    {
                        addInstruction(pCode.Cast, (double)varType);
                    }

                    addInstruction(pCode.PopLocalVar, paramName);
                }
                else if (!isArray)
                {
                    addInstruction(pCode.PopVarRef, paramName); // pop name (ByRef)
                    outArgs.Push(new Instruction(pCode.PushVarRef, paramName));
                }
                else
                {
                    addInstruction(pCode.PopArrayRef, paramName); // pop name (ByRef)
                    outArgs.Push(new Instruction(pCode.PushArrayRef, paramName));
                }

                if (!isArray)
                {
                    if (varType != VariableType.UserDefined)
                    {
                        varLookup(paramName, out Variable _);
                    }
                    else
                    {
                        vmDimAsUDT(paramName, UDT);
                    }
                }
                else
                {
                    if (varType != VariableType.UserDefined)
                    {
                        vmDeclareLocalArray(paramName, varType);
                    }
                    else
                    {
                        vmDeclareLocalArrayUDT(paramName, UDT);
                    }
                }
            }
        }

        parseBlock();
        endScope();
        clearLocalVariables();

        inFunction = 0;
        currFunction = "";
        currVariableType = VariableType.None;
        isFiber = false;
        isShareAllowed = false;

        // The body must stop at END FIBER, with END as the previous token and FIBER as the current
        // one.
        if (prevToken != Token.End || currToken != Token.Fiber)
        {
            throw new BasicException(BasicError.FunctionWithoutEndFunction);
        }

        addTarget($"@co{fiberName}:break");
        addTarget($"@co{fiberName}:end");

        addInstruction(pCode.CoDone, fiberName);

        addTarget($"@co{fiberName}:yield");
        // YieldPC is the index of the PushVar emitted next, the first instruction after CoDone.
        fiberInfo.YieldPC = instructions.Count;

        addInstruction(pCode.PushVar, fiberName);

        while (outArgs.Count > 0)
        {
            Instruction arg = outArgs.Pop();
            addInstruction(arg);
        }

        addInstruction(pCode.CoEnd);

        // Update the FiberInfo in the fibers dictionary since parameters could have been added
        fibers[fiberName] = fiberInfo;

        addTarget($"@co{fiberName}:skip");

        GetNextToken();
    }

    /// <summary>
    /// Compiles START fiber[(args)]. The name must be a declared fiber; invokeFiber emits the
    /// launch, and the value it leaves is discarded.
    /// </summary>
    void blitzStart()
    {
        // Match fiber name
        Match(Token.Identifier);
        string fiberName = scanner.Identifier.ToLower();

        if (!fibers.ContainsKey(fiberName))
        {
            throw new BasicException(BasicError.UndeclaredFiber);
        }

        GetNextToken();
        invokeFiber(fiberName);
        addInstruction(pCode.Discard);
    }

    /// <summary>
    /// YIELD is valid only while a fiber body is being parsed. With RETURN, the expression must
    /// match the fiber's return kind and is stored into the fiber's variable before CoYield. A
    /// plain YIELD emits only CoYield.
    /// </summary>
    void blitzYield()
    {
        if (!isFiber)
        {
            throw new BasicException(BasicError.BadYield);
        }

        if (currToken == Token.Return)
        {
            GetNextToken();

            // The fiber program counter needs to be updated so that the next time it's resumed,
            // it starts off in the right position. Needs to be placed before return value
            // ...OP_POP_VAR
            // ...OP_CO_YIELD fiberName
            // ...OP_PUSH_VAR fiberName

            // The yield return value must match the return type of the fiber
            ValueType valueType = getValueType(currVariableType);
            ValueType returnValueType = gExprValue();
            if (valueType != returnValueType)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            addInstruction(pCode.PopVar, currFunction);
        }

        addInstruction(pCode.CoYield, currFunction);
    }

    /// <summary>
    /// Reached from blitzResume while the fiber's identifier is still the scanner's current
    /// identifier. Any following parentheses are consumed, and CoResume, CoPopRefs and Discard are
    /// emitted for that fiber.
    /// </summary>
    void blitzResumeFiber()
    {
        string fiberName = scanner.Identifier.ToLower();
        ConsumeParens();

        addInstruction(pCode.CoResume, fiberName);
        addInstruction(pCode.CoPopRefs, fiberName);
        addInstruction(pCode.Discard);
    }

    /// <summary>
    /// ERROR pushes the real error code and raises it with the Error instruction.
    /// </summary>
    void blitzError()
    {
        gExprReal(); // Get expression for error code.
        addInstruction(pCode.Error);
    }

    /// <summary>
    /// Handles three forms: TRAP RESUME NEXT emits TrapResumeNext, TRAP OFF emits TrapOff, and any
    /// other token is read as a label for Trap. Each form consumes its last token.
    /// </summary>
    void blitzTrap()
    {
        if (currToken == Token.Resume)
        {
            GetNextToken();
            Match(Token.Next);

            addInstruction(pCode.TrapResumeNext);
            GetNextToken();
        }
        else
        {
            if (currToken == Token.Off)
            {
                addInstruction(pCode.TrapOff);
                GetNextToken(); // Get the next token after OFF.
            }
            else
            {
                string label = readLabel();
                addInstruction(pCode.Trap, label);
                GetNextToken();
            }
        }
    }

    /// <summary>
    /// RESUME alone emits ResumeLast, RESUME NEXT emits ResumeNext, and an identifier naming a
    /// declared fiber resumes that fiber. A fiber name takes precedence over a label with the same
    /// text; anything else is read as the label for Resume.
    /// </summary>
    void blitzResume()
    {
        if (IsEOL())
        {
            addInstruction(pCode.ResumeLast);
            return;
        }
        else if (currToken == Token.Next)
        {
            addInstruction(pCode.ResumeNext);
            GetNextToken();
            return;
        }
        else if (currToken == Token.Identifier)
        {
            string identifier = scanner.Identifier.ToLower();

            // Check if identifier is FIBER name
            if (fibers.ContainsKey(identifier))
            {
                blitzResumeFiber();
                return;
            }
        }

        string label = readLabel();
        addInstruction(pCode.Resume, label);
        GetNextToken();
    }

    /// <summary>
    /// WHEN must be followed by ERROR or TIMER; any other token is a syntax error.
    /// </summary>
    void blitzWhen()
    {
        switch (currToken)
        {
            case Token.Error: blitzWhenError(); break;
            case Token.Timer: blitzWhenTimer(); break;
            default: throw new BasicException(BasicError.SyntaxError);
        }
    }

    void blitzWhenError()
    {
        if (currFunction != "")
        {
            throw new BasicException(BasicError.SyntaxError);
        }

        GetNextToken();

        int blockIndex = linkCount++;

        // The open WHEN and its index stay on the block stack while the body is parsed; the entry
        // is popped at the end.
        blocks.Push(new Tuple<Block, int>( Block.When, blockIndex));

        // The whenError code always jumps back to where the error came from
        addInstruction(pCode.Trap, $"@when{blockIndex}:start");
        addInstruction(pCode.Jump, $"@when{blockIndex}:skip");

        addTarget($"@when{blockIndex}:start");

        // The header must end its line; the handler body starts on the next line.
        if (!IsEOL())
        {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        beginScope();
        parseBlock();
        endScope();

        if (prevToken != Token.End || currToken != Token.When)
        {
            throw new BasicException(BasicError.WhenWithoutEndWhen);
        }

        GetNextToken();

        // Reaching the end of the body runs Throw and then Halt, while a jump to the :break label
        // lands on ResumeNext instead.
        addInstruction(pCode.Throw);
        addInstruction(pCode.Halt);

        addTarget($"@when{blockIndex}:break");
        addInstruction(pCode.ResumeNext);

        addTarget($"@when{blockIndex}:end");

        addTarget($"@when{blockIndex}:skip");

        blocks.Pop();
    }

    /// <summary>
    /// Compiles WHEN TIMER expr ... END WHEN at top level. The timer expression is duplicated: one
    /// copy is saved in the slot named ti plus the block index, and the other stays for WhenTimer,
    /// which also receives the resolved address of :start. The body is then skipped. At its end the
    /// saved copy is pushed back for WhenTimerDone, followed by Return.
    /// </summary>
    void blitzWhenTimer()
    {
        if (currFunction != "")
        {
            throw new BasicException(BasicError.SyntaxError);
        }

        GetNextToken();
        gExprReal();

        int blockIndex = linkCount++;

        blocks.Push(new Tuple<Block, int>( Block.When, blockIndex));

        addInstruction(pCode.Dupe);
        addInstruction(pCode.PopSlot, $"ti{blockIndex}");

        addInstruction(pCode.Resolve, $"@when{blockIndex}:start");
        addInstruction(pCode.Kernal, Command.WhenTimer);
        addInstruction(pCode.Jump, $"@when{blockIndex}:skip");

        addTarget($"@when{blockIndex}:start");

        if (!IsEOL())
        {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        beginScope();
        parseBlock();
        endScope();

        if (prevToken != Token.End || currToken != Token.When)
        {
            throw new BasicException(BasicError.WhenWithoutEndWhen);
        }

        GetNextToken();

        addTarget($"@when{blockIndex}:break");

        addTarget($"@when{blockIndex}:end");

        addInstruction(pCode.PushSlot, $"ti{blockIndex}");
        addInstruction(pCode.Kernal, Command.WhenTimerDone);
        addInstruction(pCode.Return);

        addTarget($"@when{blockIndex}:skip");

        blocks.Pop();
    }

    /// <summary>
    /// Compiles TIMER n followed by one or more ON and OFF modifiers, up to the end of the line or
    /// a colon. TimerSelect is emitted first with the timer expression. A statement with no
    /// modifier, or with any other token, is rejected. For example, TIMER 2 ON EVERY 5 emits 2,
    /// TimerSelect, 5, Value.Zero, TimerEvery, TimerOn.
    /// </summary>
    void blitzTimer()
    {
        bool hasModifiers = false;

        gExprReal();
        addInstruction(pCode.Kernal, Command.TimerSelect);

        while (true)
        {
            switch (currToken)
            {
                case Token.EOL:
                case Token.Colon:
                    if (!hasModifiers)
                    {
                        throw new BasicException(BasicError.ValidModifierExpected);
                    }

                    return;
                case Token.On: blitzTimerOn(); break;
                case Token.Off: blitzTimerOff(); break;
                default: throw new BasicException(BasicError.ValidModifierExpected);
            }

            hasModifiers = true;
        }
    }

    /// <summary>
    /// ON may carry EVERY interval with an optional FOR value. When FOR is absent, Value.Zero is
    /// pushed so that TimerEvery always gets two operands. TimerOn is emitted in every case.
    /// </summary>
    void blitzTimerOn()
    {
        GetNextToken(); // Get ON

        if (currToken == Token.Every)
        {
            GetNextToken();
            gExprReal();
            if (currToken == Token.For)
            {
                GetNextToken();
                gExprReal();
            }
            else
            {
                addInstruction(pCode.Push, Value.Zero);
            }

            addInstruction(pCode.Kernal, Command.TimerEvery);
        }

        addInstruction(pCode.Kernal, Command.TimerOn);
    }

    void blitzTimerOff()
    {
        addInstruction(pCode.Kernal, Command.TimerOff);
        GetNextToken();
    }

    /// <summary>
    /// Returns the lowest handle from 1 upward whose slot has no FileStream, or 0 when every slot
    /// has one; slot 0 is never returned. With handles 1 and 2 open and 3 free, the result is 3.
    /// </summary>
    public int blitzFreeFile()
    {
        for (int i = 1; i < files.Length; ++i)
        {
            FileInfo entry = files[i];
            if (entry.FileStream is null)
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// Valid handles run from 1 to MAX_FILES and must have an open stream. End of file is reported
    /// once Position reaches Length, so an empty file is at its end immediately.
    /// </summary>
    public bool blitzEOF(int handle)
    {
        // Standard file handles: Input, Output and Error
        if (handle < 1 || handle > MAX_FILES)
        {
            throw new BasicException(BasicError.IllegalQuantity);
        }

        FileInfo fileInfo = files[handle];
        FileStream? fileStream = fileInfo.FileStream;
        if (fileStream is null)
        {
            throw new BasicException(BasicError.FileNotOpen);
        }

        return fileStream.Position >= fileStream.Length;
    }

    /// <summary>
    /// Returns the stream's current byte position, after the same range and open checks as
    /// blitzEOF.
    /// </summary>
    public long blitzLOC(int handle)
    {
        // Standard file handles: Input, Output and Error
        if (handle < 1 || handle > MAX_FILES)
        {
            throw new BasicException(BasicError.IllegalQuantity);
        }

        FileInfo fileInfo = files[handle];
        FileStream? fileStream = fileInfo.FileStream;
        if (fileStream is null)
        {
            throw new BasicException(BasicError.FileNotOpen);
        }

        return fileStream.Position;
    }

    /// <summary>
    /// Returns the stream Length in bytes, after the same handle checks as blitzEOF.
    /// </summary>
    public long blitzLOF(int handle)
    {
        // Standard file handles: Input, Output and Error
        if (handle < 1 || handle > MAX_FILES) throw new BasicException(BasicError.IllegalQuantity);

        FileInfo fileInfo = files[handle];
        FileStream? fileStream = fileInfo.FileStream;
        if (fileStream is null)
        {
            throw new BasicException(BasicError.FileNotOpen);
        }

        return fileStream.Length;
    }

    /// <summary>
    /// Compiles OPEN filespec FOR mode AS [#]handle. FileOpen receives three values in this order:
    /// the filename, the access mode as a real, and the handle expression. Only INPUT, STREAM,
    /// OUTPUT and APPEND are accepted as modes.
    /// </summary>
    void blitzOpen()
    {
        // Push filename
        gExprString();
        Match(Token.For);
        GetNextToken();

        FileAccess fileAccess = FileAccess.None;

        switch (currToken)
        {
            case Token.Input: fileAccess = FileAccess.Input; break;
            case Token.Stream: fileAccess = FileAccess.Stream; break;
            case Token.Output: fileAccess = FileAccess.Output; break;
            case Token.Append: fileAccess = FileAccess.Append; break;
            default: throw new BasicException(BasicError.SyntaxError);
        }

        // The enum is converted through int to double, the same way other numeric Push operands in
        // this file are written as doubles.
        addInstruction(pCode.Push, (double)(int)fileAccess);

        GetNextToken();
        Match(Token.As);
        GetNextToken();

        if (currToken == Token.Hash)
        {
            GetNextToken();
        }

        gExprReal();

        // Push exec func on stack
        addInstruction(pCode.Kernal, Command.FileOpen);
    }

    /// <summary>
    /// Compiles SEEK [#]handle, position [, value]. When the third value is missing a 0 is pushed,
    /// so FileSeek always receives three operands.
    /// </summary>
    void blitzSeek()
    {
        if (currToken == Token.Hash)
        {
            GetNextToken();
        }

        gExprReal();
        Match(Token.Comma);
        GetNextToken();
        gExprReal();

        if (currToken == Token.Comma)
        {
            GetNextToken();
            gExprReal();
        }
        else
        {
            addInstruction(pCode.Push, 0d);
        }

        // Push exec func on stack
        addInstruction(pCode.Kernal, Command.FileSeek);
    }

    /// <summary>
    /// Compiles GET #handle, var, .... Each variable gets a Dupe of the handle, a FileGet, and then
    /// the code readRealVariable emits for that name, so a copy of the handle stays beneath for the
    /// next item. The final Discard removes it; GET #1, x, y emits 1, Dupe, FileGet, the code for
    /// x, Dupe, FileGet, the code for y, Discard.
    /// </summary>
    void blitzGetHash()
    {
        Match(Token.Hash);
        GetNextToken();
        gExprReal();
        Match(Token.Comma);

        do
        {
            GetNextToken();
            addInstruction(pCode.Dupe);
            addInstruction(pCode.Kernal, Command.FileGet);

            Match(Token.Identifier);
            string name = scanner.Identifier.ToLower();
            readRealVariable(name);
        }
        while (currToken == Token.Comma);

        addInstruction(pCode.Discard);
    }

    /// <summary>
    /// Compiles PUT #handle, expr, .... For each value the handle is duplicated, the real
    /// expression is pushed and FilePut is emitted, leaving a handle copy beneath for the next
    /// value until the final Discard.
    /// </summary>
    void blitzPutHash()
    {
        Match(Token.Hash);

        GetNextToken();
        gExprReal();
        Match(Token.Comma);

        do
        {
            GetNextToken();
            addInstruction(pCode.Dupe);
            gExprReal();
            addInstruction(pCode.Kernal, Command.FilePut);
        }
        while (currToken == Token.Comma);

        addInstruction(pCode.Discard);
    }
}
