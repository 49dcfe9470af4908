/*
 * Runs a compiled BASIC-style program as a stack machine: vm reads the instruction at pc,
 * dispatches on its pCode, and then either advances pc or sets it to a jump target, with operands
 * and results passing through vmStack. Control leaves vm on a pending break, when the program is
 * done or paused or waiting for a single step, on Halt, chain or nest, when a kernel command
 * returns true, when the time slice runs out at a Meta instruction, or when the window closes.
 * Runtime errors leave the loop as thrown BasicException values. Opcodes share interpreter state:
 * pc, vmStack, the gosub and function call stacks, the sx/dx pointer registers with pointerStack,
 * the DATA read position and the error-trap fields. The methods after the loop look up arrays by
 * name through arrLookup and validate dimensions and subscripts before reading bounds or scanning
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
#pragma warning disable CS0162

namespace BrivoZo.Liquid
{
  public partial class BasicInterpreter : AppletKit
  {
    #region VM

    /// <summary>
    /// When atomic is true, an expired time slice never suspends the loop at a Meta instruction, so
    /// execution continues until another exit is reached.
    /// </summary>
    void vm(bool atomic = false)
    {
      // A pending break is handled before any instruction runs, and the flag is cleared so one
      // break request stops the program only once; the message includes the line number only in
      // program mode.
      if (ctrlC)
      {
        ctrlC = false;
        stopProgram(true);
        if (directMode)
        {
          printError("Break");
        }
        else
        {
          printError("Break in line " + currLineNumber);
        }

        return;
      }

      // While single-stepping, takeStep must be set by the caller for each step; Meta clears it
      // again.
      if (done || isPaused || (isSingleStepping && !takeStep))
      {
        return;
      }

      // Some useful temporaries
      double a;
      double b;
      double c;
      string s1;
      string s2;
      string s3;
      Value v1;
      Value v2;
      Value v3;
      bool preserve;
      List<Value> stdlibArgv;

      // STLn clears and refills this list on each call, while STL1 to STL3 replace it with a new
      // list of the exact size.
      stdlibArgv = new List<Value>();

      // set to leave the loop after the current instruction
      bool suspend = false;

      // suspend is tested at the top so the instruction that set it, including its pc++, finishes
      // first; the next call to vm resumes at the following instruction. The loop also ends after
      // any instruction once the window is closed.
      do
      {
        if (suspend)
        {
          break;
        }

        // Jumps and returns assign pc directly, so both bounds are checked before every fetch.
        if (pc >= instructions.Count)
          throw new BasicException(BasicError.UnexpectedEndOfProgram);

        if (pc < 0)
          throw new BasicException(BasicError.FileCorrupted);

        // Each instruction carries an opcode and one operand; depending on the opcode, v holds a
        // name in String or a jump target, count, type code or index in Real.
        pCode op = instructions[pc].pCode;
        Value v = instructions[pc].Value;

        // Halt leaves pc on the Halt instruction.
        if (op == pCode.Halt)
        {
          stopProgram();
          return;
        }

        // tron is raised by Meta when tracing, so the line number is printed once per statement
        // and then cleared; the colors are saved and restored around the print.
        if (tron)
        {
          saveColors();
          resetColors();
          basicView.TextHighlight(0xFF000000);
          basicView.TextPrint("[" + currLineNumber + "]", false);
          restoreColors();
          tron = false;
        }

        switch (op)
        {
          case pCode.None:
            pc++;
            break;
          // Meta marks the start of a statement: it records pc and the stack depth, then looks up
          // the source line and position for this pc in breadCrumbs.
          case pCode.Meta:
            lastPC = pc;
            lastStackCount = vmStack.Count;
            Tuple<int, int> info = breadCrumbs[pc];
            currLineNumber = info.Item1;
            currLinePosition = info.Item2;
            if (!directMode && isRunning && isTracing)
            {
              tron = true;
            }

            basicView.UpdateDebugger(currLineNumber, currLinePosition);
            // Suspending here means the body of the statement runs on the next permitted step, up
            // to the next Meta, so each step runs one statement.
            if (isSingleStepping)
            {
              takeStep = false;
              suspend = true;
            }
            else
            {
              // Timers and the gosub stack are serviced only when the slice has not expired; when
              // it has, that work waits until the next call.
              long time = Program.AtomicClock;
              if (!atomic && (time >= quantumEnd))
              {
                suspend = true;
              }
              else
              {
                timerCheck(time);
                windGosubStack();
              }
            }

            pc++;
            break;
          case pCode.STL1:
            // A fresh list is sized from an array and filled through its indexer rather than with
            // Add.
            v1 = vmStack.Pop();        // Push arg
            // Only one argument is popped, and it becomes element 0.
            int STL1argc = 1;
            var STL1argv = new List<Value>(new Value[STL1argc]);
            var STL1Span = STL1argv;
            int STL1i = 0;
            STL1Span[STL1i] = v1;

            stdlibArgv = STL1argv;
            vmStack.Push(standardFunctions[v.String](stdlibArgv));
            errorCheck();
            pc++;
            break;
          case pCode.STL2:
            // Arguments come off the stack in reverse: for f(x, y), x is pushed first, so y is
            // popped into v2 and x into v1, and the list becomes [x, y].
            v2 = vmStack.Pop();        // Push args
            v1 = vmStack.Pop();        // Push args
            int STL2argc = 2;
            var STL2argv = new List<Value>(new Value[STL2argc]);
            var STL2Span = STL2argv;
            int STL2i = 0;
            STL2Span[STL2i] = v1; STL2i++;
            STL2Span[STL2i] = v2;
            stdlibArgv = STL2argv;
            vmStack.Push(standardFunctions[v.String](stdlibArgv));
            errorCheck();
            pc++;
            break;
          case pCode.STL3:
            // Same reversal with three values: for f(x, y, z), z is popped first and the list ends
            // up as [x, y, z].
            v3 = vmStack.Pop();        // Push args
            v2 = vmStack.Pop();
            v1 = vmStack.Pop();
            int STL3argc = 3;
            var STL3argv = new List<Value>(new Value[STL3argc]);
            var STL3Span = STL3argv;
            int STL3i = 0;
            STL3Span[STL3i] = v1; STL3i++;
            STL3Span[STL3i] = v2; STL3i++;
            STL3Span[STL3i] = v3;
            stdlibArgv = STL3argv;
            // The function is found by the name in v.String; its return value is pushed and
            // errorCheck runs afterwards.
            vmStack.Push(standardFunctions[v.String](stdlibArgv));
            errorCheck();
            pc++;
            break;
          // The argument count is on top of the stack, with the arguments below it. With a, b and
          // c pushed and a count of 3, the loop collects c, b, a and Reverse restores a, b, c. A
          // count of zero or less passes an empty list.
          case pCode.STLn:
            stdlibArgv.Clear();
            v1 = vmStack.Pop();        // Count
            // The count is truncated to an integer before the loop runs.
            c = (int) v1.Real;
            for (int n = (int) c; n > 0; n--)
            {
              v1 = vmStack.Pop();    // Push args
              stdlibArgv.Add(v1);
            }
						    
            stdlibArgv.Reverse();
            vmStack.Push(standardFunctions[v.String](stdlibArgv));
            errorCheck();
            pc++;
            break;
          case pCode.Kernal:
            // The command is picked by the index in v.Real. When it returns true, vm returns
            // without advancing pc, so the same command runs again at the next call; on false,
            // execution continues with the next instruction.
            if (commands[(int) v.Real]())
            {
              errorCheck();
              timerCheck(Program.AtomicClock);
              windGosubStack();
              return;
            }
            else
            {
              errorCheck();
              pc++;
            }
            break;
          case pCode.Push:
            vmStack.Push(v);
            pc++;
            break;
          // Slot, variable and array-reference opcodes take their target name from v.String.
          case pCode.PushSlot:
            vmPushSlot(v.String);
            pc++;
            break;
          case pCode.PopSlot:
            // The value to store is popped before the named slot is written.
            vmPopSlot(v.String, vmStack.Pop());
            pc++;
            break;
          case pCode.FreeSlot:
            vmFreeSlot(v.String);
            pc++;
            break;
          case pCode.PushReservedVar:
            vmPushReservedVar(v.String);
            pc++;
            break;
          case pCode.PushVar:
            vmPushVar(v.String);
            pc++;
            break;
          case pCode.PushVarRef:
            vmPushVarRef(v.String);
            pc++;
            break;
          case pCode.PushArrayRef:
            vmPushArrayRef(v.String);
            pc++;
            break;
          // Pushes the top value again, leaving two entries where there was one.
          case pCode.Dupe:
            v = vmStack.Peek();
            vmStack.Push(v);
            pc++;
            break;
          case pCode.Discard:
            vmStack.Pop();
            pc++;
            break;
          case pCode.PopLocalVar:
            // The value is popped first and then stored under the name in v.String.
            vmPopLocalVar(v.String, vmStack.Pop());
            pc++;
            break;
          case pCode.PopVar:
            vmPopVar(v.String, vmStack.Pop());
            pc++;
            break;
          case pCode.PopVarRef:
            vmPopVarRef(v.String);
            pc++;
            break;
          case pCode.PopArrayRef:
            vmPopArrayRef(v.String);
            pc++;
            break;
          case pCode.ShareVar:
            vmShareVar(v.String);
            pc++;
            break;
          case pCode.ShareArray:
            vmShareArray(v.String);
            pc++;
            break;
          case pCode.GlobalVar:
            vmGlobalVar(v.String);
            pc++;
            break;
          case pCode.GlobalArray:
            vmGlobalArray(v.String);
            pc++;
            break;
          // sxPointVar and dxPointVar start a new pointer for the named variable and store the
          // lookup's bool result in Local.
          case pCode.sxPointVar:
            sx = new Pointer();
            sx.Name = v.String;
            sx.Local = varLookup(sx.Name, out sx.Variable, false);
            pc++;
            break;
          // The array's subscripts are popped from vmStack and turned into one flat index, and the
          // element variable at that index is captured.
          case pCode.sxPointArray:
            sx = new Pointer();
            sx.Name = v.String;
            sx.Local = arrLookup(sx.Name, out sx.Array, false);
            sx.IsArray = true;
            sx.Index = vmCalcIndex(sx.Array, vmPopSubscripts());
            sx.Variable = sx.Array.Items[sx.Index];
            pc++;
            break;
          case pCode.sxPointOffset:
            // Offset and length change the current sx pointer, so they must come after an sxPoint
            // instruction.
            sx.Offset = (int) v.Real;
            pc++;
            break;
          case pCode.sxPointLength:
            sx.Length = (int) v.Real;
            pc++;
            break;
          case pCode.sxPush:
            // sx and dx share one pointerStack, so pushes and pops must pair in reverse order
            // across both registers.
            pointerStack.Push(sx);
            pc++;
            break;
          case pCode.sxPop:
            sx = pointerStack.Pop();
            pc++;
            break;
          case pCode.dxPointVar:
            dx = new Pointer();
            dx.Name = v.String;
            dx.Local = varLookup(dx.Name, out dx.Variable, false);
            pc++;
            break;
          // Mirrors sxPointArray but fills the destination pointer dx.
          case pCode.dxPointArray:
            dx = new Pointer();
            dx.Name = v.String;
            dx.Local = arrLookup(dx.Name, out dx.Array, false);
            dx.IsArray = true;
            dx.Index = vmCalcIndex(dx.Array, vmPopSubscripts());
            dx.Variable = dx.Array.Items[dx.Index];
            pc++;
            break;
          case pCode.dxPointOffset:
            // Offset and length change the current dx pointer, so they must come after a dxPoint
            // instruction.
            dx.Offset = (int) v.Real;
            pc++;
            break;
          case pCode.dxPointLength:
            dx.Length = (int) v.Real;
            pc++;
            break;
          case pCode.dxPush:
            pointerStack.Push(dx);
            pc++;
            break;
          case pCode.dxPop:
            dx = pointerStack.Pop();
            pc++;
            break;
          case pCode.Cast:
            // The target type code is taken from v.Real; the value to convert is on the stack.
            vmStack.Push(castValue((VariableType) (int) v.Real, vmStack.Pop()));
            pc++;
            break;
          case pCode.Load:
            vmLoad();
            pc++;
            break;
          case pCode.Save:
            vmSave();
            pc++;
            break;
          case pCode.Test:
            // Only the right operand is popped; the left is peeked and stays below the result. For
            // a stack of [5, 5] the result is [5, True].
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Peek();
            a = v1.Real;
            vmStack.Push(a == b ? Value.True : Value.False);
            pc++;
            break;
          case pCode.Incr:
            // The amount is popped from the stack, and the variable to change is named in
            // v.String.
            string sVar = v.String;
            v2 = vmStack.Pop();
            vmIncrVariable(sVar, v2.Real);
            pc++;
            break;
          case pCode.Decr:
            string dVar = v.String;
            v2 = vmStack.Pop();
            vmDecrVariable(dVar, v2.Real);
            pc++;
            break;
          case pCode.Negate:
            v2 = vmStack.Pop();
            a = v2.Real;
            // Negating 0 pushes Value.Zero rather than a new value holding -0.0.
            if (a == 0)
            {
              vmStack.Push(Value.Zero);
            }
            else
            {
              vmStack.Push(new Value(-a));
            }

            pc++;
            break;
          case pCode.Not:
            v2 = vmStack.Pop();
            a = v2.Real;
            // The operand is truncated to int before the bitwise complement, so 0 becomes -1, -1
            // becomes 0, and 2.7 becomes ~2, which is -3.
            vmStack.Push(new Value(~(int) a));
            pc++;
            break;
          case pCode.Xor:
            // Both operands are truncated to long before the bitwise operation; for example, 6 AND
            // 3 gives 2, 6 OR 3 gives 7, and 6 XOR 3 gives 5.
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(new Value((long) a ^ (long) b));
            pc++;
            break;
          case pCode.Or:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(new Value((long) a | (long) b));
            pc++;
            break;
          case pCode.And:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(new Value((long) a & (long) b));
            pc++;
            break;
          case pCode.Equal:
            // In binary operators the right operand is on top of the stack, so it is popped into b
            // first and the left operand into a.
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(a == b ? Value.True : Value.False);
            pc++;
            break;
          case pCode.NotEqual:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(a != b ? Value.True : Value.False);
            pc++;
            break;
          case pCode.Less:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(a < b ? Value.True : Value.False);
            pc++;
            break;
          case pCode.Greater:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(a > b ? Value.True : Value.False);
            pc++;
            break;
          case pCode.LessEqual:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(a <= b ? Value.True : Value.False);
            pc++;
            break;
          case pCode.GreaterEqual:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(a >= b ? Value.True : Value.False);
            pc++;
            break;
          case pCode.Range:
            // The stack holds value, bound, bound. The bounds are swapped when they come in
            // reverse order, so 5 with bounds 10 and 1 is tested as 1 to 10 and gives True; both
            // ends are inclusive.
            v3 = vmStack.Pop();
            c = v3.Real;
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            if (b > c) Util.Swap(ref b, ref c);
            vmStack.Push(a >= b && a <= c ? Value.True : Value.False);
            pc++;
            break;
          case pCode.ShiftLeft:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            // The shift count is truncated to int, and for a long shift C# uses only its low 6
            // bits; for example, 1 shifted left by 3 gives 8.
            vmStack.Push(new Value((long) a << (int) b));
            pc++;
            break;
          case pCode.ShiftRight:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(new Value((long) a >> (int) b));
            pc++;
            break;
          case pCode.Add:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(new Value(a + b));
            pc++;
            break;
          case pCode.Subtract:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(new Value(a - b));
            pc++;
            break;
          case pCode.Multiply:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(new Value(a * b));
            pc++;
            break;
          case pCode.Divide:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            // The check is needed because double division by zero would give infinity or NaN
            // instead of failing.
            if (b == 0)
              throw new BasicException(BasicError.DivisionByZero);
            vmStack.Push(new Value(a / b));
            pc++;
            break;
          case pCode.IntegerDivide:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            if (b == 0)
              throw new BasicException(BasicError.DivisionByZero);
            // The real quotient is truncated toward zero: 7 \ 2 gives 3, and -7 \ 2 gives -3.
            vmStack.Push(new Value((int) (a / b)));
            pc++;
            break;
          case pCode.Modulus:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            if (b == 0)
              throw new BasicException(BasicError.DivisionByZero);
            // Double % keeps the sign of the dividend, so -7 MOD 3 gives -1 and 7.5 MOD 2 gives
            // 1.5.
            vmStack.Push(new Value(a % b));
            pc++;
            break;
          case pCode.Power:
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;
            vmStack.Push(new Value(Math.Pow(a, b)));
            pc++;
            break;
          case pCode.StringEqual:
            v2 = vmStack.Pop();
            s2 = v2.String;
            v1 = vmStack.Pop();
            s1 = v1.String;
            vmStack.Push(s1 == s2 ? Value.True : Value.False);
            pc++;
            break;
          case pCode.StringNotEqual:
            v2 = vmStack.Pop();
            s2 = v2.String;
            v1 = vmStack.Pop();
            s1 = v1.String;
            vmStack.Push(s1 != s2 ? Value.True : Value.False);
            pc++;
            break;
          case pCode.StringLess:
            v2 = vmStack.Pop();
            s2 = v2.String;
            v1 = vmStack.Pop();
            s1 = v1.String;
            // Ordinal comparison orders by character code, so "B" is less than "a".
            vmStack.Push(string.Compare(s1, s2, StringComparison.Ordinal) < 0 ? Value.True : Value.False);
            pc++;
            break;
          case pCode.StringGreater:
            v2 = vmStack.Pop();
            s2 = v2.String;
            v1 = vmStack.Pop();
            s1 = v1.String;
            vmStack.Push(string.Compare(s1, s2, StringComparison.Ordinal) > 0 ? Value.True : Value.False);
            pc++;
            break;
          case pCode.StringLessEqual:
            v2 = vmStack.Pop();
            s2 = v2.String;
            v1 = vmStack.Pop();
            s1 = v1.String;
            vmStack.Push(string.Compare(s1, s2, StringComparison.Ordinal) <= 0 ? Value.True : Value.False);
            pc++;
            break;
          case pCode.StringGreaterEqual:
            v2 = vmStack.Pop();
            s2 = v2.String;
            v1 = vmStack.Pop();
            s1 = v1.String;
            vmStack.Push(string.Compare(s1, s2, StringComparison.Ordinal) >= 0 ? Value.True : Value.False);
            pc++;
            break;
          case pCode.StringRange:
            v3 = vmStack.Pop();
            s3 = v3.String;
            v2 = vmStack.Pop();
            s2 = v2.String;
            v1 = vmStack.Pop();
            s1 = v1.String;
            // The bounds are swapped so s2 is never above s3, as in the numeric Range.
            if (string.Compare(s2, s3, StringComparison.Ordinal) > 0)
            {
              string smp;
              smp = s2;
              s2 = s3;
              s3 = smp;
            }

            vmStack.Push(string.Compare(s1, s2, StringComparison.Ordinal) >= 0 &&
                         string.Compare(s1, s3, StringComparison.Ordinal) <= 0
              ? Value.True
              : Value.False);
            pc++;
            break;
          case pCode.Concatenate:
            v2 = vmStack.Pop();
            s2 = v2.String;
            v1 = vmStack.Pop();
            s1 = v1.String;
            vmStack.Push(new Value(s1 + s2));
            pc++;
            break;
          case pCode.DimAs:
            // The type code is popped from the stack, while the variable name comes from v.String.
            string sVar1 = v.String;
            v2 = vmStack.Pop();
            vmDimAs(sVar1, (VariableType) (int) v2.Real);
            pc++;
            break;
          case pCode.DimAsUDT:
            string sUDT = v.String;
            v2 = vmStack.Pop();
            vmDimAsUDT(sUDT, v2.String);
            pc++;
            break;
          case pCode.DimArrayAs:
            string arrayName = v.String;
            v2 = vmStack.Pop();
            // The type code is on top of the stack, with the dimensions below it, so the type must
            // be popped before vmPopDimensions runs.
            vmDimArrayAs(arrayName, (VariableType) (int) v2.Real, vmPopDimensions());
            pc++;
            break;
          case pCode.DimArrayAsUDT:
            string arrayNameUDT = v.String;
            v2 = vmStack.Pop();
            vmDimArrayAsUDT(arrayNameUDT, v2.String, vmPopDimensions());
            pc++;
            break;
          case pCode.ReDimArray:
            v2 = vmStack.Pop();
            // The preserve flag is on top, and any nonzero value keeps the existing contents; the
            // dimensions lie below it.
            preserve = v2.Real != 0;
            vmReDimArray(v.String, vmPopDimensions(), preserve);
            pc++;
            break;
          case pCode.Resolve:
            // Pushes its operand unchanged, the same as Push.
            vmStack.Push(v);
            pc++;
            break;
          case pCode.Jump:
            // The target is an absolute instruction index, so pc is not incremented.
            pc = (int) v.Real;
            break;
          case pCode.JumpTrue:
            v2 = vmStack.Pop();
            // Any nonzero value counts as true.
            if (v2.Real != 0)
            {
              pc = (int) v.Real;
            }
            else
            {
              pc++;
            }

            break;
          case pCode.JumpFalse:
            v1 = vmStack.Pop();
            if (v1.Real == 0)
            {
              pc = (int) v.Real;
            }
            else
            {
              pc++;
            }

            break;
          case pCode.JumpFor:
            // The stack holds the counter, limit and step. With a step of zero or more, the jump
            // is taken once the counter exceeds the limit; with a negative step, once it falls
            // below. For example, counter 4, limit 3 and step 1 jumps, while counter 3 falls
            // through to the next instruction.
            v3 = vmStack.Pop();
            c = v3.Real;
            v2 = vmStack.Pop();
            b = v2.Real;
            v1 = vmStack.Pop();
            a = v1.Real;

            if (c >= 0)
            {
              if (a > b)
              {
                pc = (int) v.Real;
              }
              else
              {
                pc++;
              }
            }
            else
            {
              if (a < b)
              {
                pc = (int) v.Real;
              }
              else
              {
                pc++;
              }
            }

            break;
          case pCode.Gosub:
            // Nesting is capped at 256 return addresses; the address pushed is the instruction
            // after the Gosub.
            if (gosubStack.Count >= 256)
            {
              throw new BasicException(BasicError.StackOverflow);
            }

            gosubStack.Push(pc + 1);
            pc = (int) v.Real;
            break;
          case pCode.Return:
            if (gosubStack.Count <= 0)
            {
              throw new BasicException(BasicError.ReturnWithoutGosub);
            }

            pc = gosubStack.Pop();
            break;
          case pCode.Restore:
            // Moves the DATA read position to the index in v.Real.
            dataIndex = (int) v.Real;
            pc++;
            break;
          case pCode.Read:
            if (dataIndex < dataBucket.Count)
            {
              // dataIndex is advanced before the type check, so a mismatched item is still
              // consumed when TypeMismatch is thrown.
              v1 = dataBucket[dataIndex++];
              if (v1.Type == ValueType.Real)
              {
                vmStack.Push(v1);
              }
              else
              {
                throw new BasicException(BasicError.TypeMismatch);
              }
            }
            else
            {
              throw new BasicException(BasicError.OutOfData);
            }

            pc++;
            break;
          case pCode.ReadString:
            if (dataIndex < dataBucket.Count)
            {
              v1 = dataBucket[dataIndex++];
              // Any DATA item is accepted here and converted to its string form.
              vmStack.Push(new Value(v1.ToString()));
            }
            else
            {
              throw new BasicException(BasicError.OutOfData);
            }

            pc++;
            break;
          case pCode.Chain:
            // The file spec is on top of the stack with the preserve flag below it; ".bas" is
            // passed to parseFileSpec as the extension.
            v2 = vmStack.Pop();
            string fSpec = v2.String;
            v2 = vmStack.Pop();
            preserve = v2.Real != 0;
            parseFileSpec(fSpec, out string filename, ".bas");
            chainProgram(filename, true, preserve);
            return;
          case pCode.Nest:
            v2 = vmStack.Pop();
            // fSpec and filename are the locals declared in the Chain case, reused here because
            // all cases share one scope.
            fSpec = v2.String;
            parseFileSpec(fSpec, out filename, ".bas");
            nestProgram(filename, true);
            return;
          case pCode.FnBegin:
            string fnName = v.String;
            // Locals are cleared before the function's own local is created from its name and
            // declared return type; an unknown name throws UndeclaredFunction.
            clearLocalVariables();
            if (functions.TryGetValue(fnName, out FunctionInfo fnInfo) == false)
            {
              throw new BasicException(BasicError.UndeclaredFunction);
            }

            vmPopLocalVar(fnName, fnInfo.ReturnVariableType);
            pc++;
            break;
          case pCode.FnEnd:
            if (functionCallStack.Count <= 0)
            {
              throw new BasicException(BasicError.EndFunctionWithoutFunction);
            }

            // The return address is popped before the stack frame is restored, and inFunction is
            // reduced by one.
            pc = functionCallStack.Pop();
            vmPopStackFrame();
            inFunction--;
            break;
          case pCode.FnCall:
            // Calls are refused once callStack holds 256 entries. inFunction is raised and a frame
            // pushed before the return address is saved and pc jumps to v.Real.
            if (callStack.Count >= 256)
            {
              throw new BasicException(BasicError.StackOverflow);
            }

            inFunction++;
            vmPushStackFrame();
            functionCallStack.Push(pc + 1);
            pc = (int) v.Real;
            break;
          case pCode.CoBegin:
            // Works like FnBegin, but the name is looked up in the fibers table.
            string coName = v.String;
            clearLocalVariables();
            if (fibers.TryGetValue(coName, out FiberInfo coInfo) == false)
            {
              throw new BasicException(BasicError.UndeclaredFunction);
            }

            vmPopLocalVar(coName, coInfo.ReturnVariableType);
            pc++;
            break;
          case pCode.CoEnd:
            if (functionCallStack.Count <= 0)
            {
              throw new BasicException(BasicError.EndFunctionWithoutFunction);
            }

            pc = functionCallStack.Pop();
            vmPopStackFrame();
            inFunction--;
            break;
          case pCode.CoStart:
            if (callStack.Count >= 256)
            {
              throw new BasicException(BasicError.StackOverflow);
            }

            inFunction++;
            vmPushStackFrame();
            functionCallStack.Push(pc + 1);
            // The entry point comes from vmStartFiber instead of from v.Real.
            pc = vmStartFiber(v.String);
            break;
          case pCode.CoYield:
            // The next pc comes from vmSaveFiberState; no return address or frame is popped here.
            pc = vmSaveFiberState(v.String);
            break;
          case pCode.CoResume:
            if (callStack.Count >= 256)
            {
              throw new BasicException(BasicError.StackOverflow);
            }

            inFunction++;
            vmPushStackFrame();
            functionCallStack.Push(pc + 1);
            // Works like CoStart, but execution continues at the address that vmLoadFiberState
            // returns for the named fiber.
            pc = vmLoadFiberState(v.String);
            break;
          case pCode.CoPopRefs:
            vmPopRefs(v.String);
            pc++;
            break;
          case pCode.CoDone:
            // Marks the named fiber as Finished and continues with the next instruction.
            vmFiberState(v.String, State.Finished);
            pc++;
            break;
          case pCode.Error:
            v1 = vmStack.Pop();
            // The error code is popped and stored in error before the exception is thrown.
            error = (BasicError) (int) v1.Real;
            throw new BasicException(this.error);
          case pCode.Throw:
            // Raises the error already stored in error, with false as the second argument.
            throw new BasicException(this.error, false);
          case pCode.Trap:
            // Changing the trap while inside a handler clears the error state, turns trapping off
            // and throws BadTrap.
            if (inErrorHandler)
            {
              error = BasicError.None;
              errorLineNumber = 0;
              resumeLast = 0;
              resumeNext = 0;
              errorHandler = TRAP_OFF;
              inErrorHandler = false;
              throw new BasicException(BasicError.BadTrap);
            }

            // The handler's instruction index comes from v.Real.
            errorHandler = (int) v.Real;
            pc++;
            break;
          case pCode.TrapOff:
            if (inErrorHandler)
            {
              error = BasicError.None;
              errorLineNumber = 0;
              resumeLast = 0;
              resumeNext = 0;
              errorHandler = TRAP_OFF;
              inErrorHandler = false;
              throw new BasicException(BasicError.BadTrap);
            }

            errorHandler = TRAP_OFF;
            pc++;
            break;
          case pCode.TrapResumeNext:
            if (inErrorHandler)
            {
              error = BasicError.None;
              errorLineNumber = 0;
              resumeNext = 0;
              errorHandler = TRAP_OFF;
              inErrorHandler = false;
              throw new BasicException(BasicError.BadTrap);
            }

            // A handler value of -1 is what this instruction installs, in place of an instruction
            // index.
            errorHandler = -1;
            pc++;
            break;
          case pCode.ResumeLast:
            // RESUME is only allowed inside a handler; outside one, the error state is cleared and
            // BadTrap is thrown.
            if (!inErrorHandler)
            {
              error = BasicError.None;
              errorLineNumber = 0;
              resumeLast = 0;
              resumeNext = 0;
              errorHandler = TRAP_OFF;
              inErrorHandler = false;
              throw new BasicException(BasicError.BadTrap);
            }
            inErrorHandler = false;
            // Execution continues at resumeLast after leaving the handler.
            pc = resumeLast;
            break;
          case pCode.ResumeNext:
            if (!inErrorHandler)
            {
              error = BasicError.None;
              errorLineNumber = 0;
              resumeLast = 0;
              resumeNext = 0;
              errorHandler = TRAP_OFF;
              inErrorHandler = false;
              throw new BasicException(BasicError.BadTrap);
            }
            inErrorHandler = false;
            // Execution continues at resumeNext after leaving the handler.
            pc = resumeNext;
            break;
          case pCode.Resume:
            if (!inErrorHandler)
            {
              error = BasicError.None;
              errorLineNumber = 0;
              resumeLast = 0;
              resumeNext = 0;
              errorHandler = TRAP_OFF;
              inErrorHandler = false;
              throw new BasicException(BasicError.BadTrap);
            }
            inErrorHandler = false;
            // Execution continues at the explicit target in v.Real.
            pc = (int) v.Real;
            break;
          default:
            // Reached for any opcode value that has no case above.
            throw new Exception("Unimplemented pCode");
        }
      } while (window.IsClosed == false);
    }

    #endregion

    #region Internal API

    public bool IsArray(string name)
    {
      // Local arrays are checked before global ones; it returns true if the name exists in either
      // table.
      return localArrays.ContainsKey(name) || arrays.ContainsKey(name);
    }

    /// <summary>
    /// dimension is 1-based and must be within the array's dimension count; for every valid
    /// dimension the lower bound is 0.
    /// </summary>
    public int GetLBound(string name, int dimension = 1)
    {
      Array arr;
      arrLookup(name, out arr, false);
      if (dimension < 1 || dimension > arr.Dimensions.Length)
      {
        throw new BasicException(BasicError.IllegalQuantity);
      }

      return 0;
    }

    public int GetUBound(string name, int dimension = 1)
    {
      Array arr;
      arrLookup(name, out arr, false);
      if (dimension < 1 || dimension > arr.Dimensions.Length)
      {
        throw new BasicException(BasicError.IllegalQuantity);
      }

      // The stored Dimensions entry is returned as the upper bound, so dimension 2 reads
      // Dimensions[1].
      return arr.Dimensions[dimension - 1];
    }

    public double ArrayMin(string name)
    {
      Array arr;
      arrLookup(name, out arr, false);
      // Only numeric arrays are accepted. The scan covers the whole flat Items array, so an empty
      // array gives last = -1 and throws BadSubscript.
      if (isReal(arr.VariableType) == false)
      {
        throw new BasicException(BasicError.TypeMismatch);
      }

      return arrayMin(arr.Items, 0, arr.Items.Length - 1);
    }

    public double ArrayMin(string name, int first, int last)
    {
      Array arr;
      arrLookup(name, out arr, false);
      if (isReal(arr.VariableType) == false)
      {
        throw new BasicException(BasicError.TypeMismatch);
      }

      // A sub-range is only accepted for one-dimensional arrays.
      if (!arr.IsVector)
      {
        throw new BasicException(BasicError.ArrayNotVector);
      }

      return arrayMin(arr.Items, first, last);
    }

    /// <summary>
    /// Finds the minimum over the inclusive range first to last, which must lie within items and
    /// have first no greater than last. For values [4, 2, 7] with first 0 and last 2, min starts at
    /// 4, drops to 2 and returns 2.
    /// </summary>
    double arrayMin(Variable[] items, int first, int last)
    {
      if (first < 0 || first >= items.Length || last < 0 || last >= items.Length)
      {
        throw new BasicException(BasicError.BadSubscript);
      }

      if (first > last)
      {
        throw new BasicException(BasicError.BadSubscript);
      }

      double min = items[first].Value.Real;
      for (int n = first + 1; n <= last; n++)
      {
        if (items[n].Value.Real < min)
        {
          min = items[n].Value.Real;
        }
      }

      return min;
    }

    /// <summary>
    /// Same checks as ArrayMin, returning the largest value over all of Items.
    /// </summary>
    public double ArrayMax(string name)
    {
      Array arr;
      arrLookup(name, out arr, false);
      if (isReal(arr.VariableType) == false)
      {
        throw new BasicException(BasicError.TypeMismatch);
      }

      return arrayMax(arr.Items, 0, arr.Items.Length - 1);
    }

    /// <summary>
    /// Same as the ranged ArrayMin but returns the largest value; the range is inclusive, and the
    /// array must be numeric and one-dimensional.
    /// </summary>
    public double ArrayMax(string name, int first, int last)
    {
      Array arr;
      arrLookup(name, out arr, false);
      if (isReal(arr.VariableType) == false)
      {
        throw new BasicException(BasicError.TypeMismatch);
      }

      if (!arr.IsVector)
      {
        throw new BasicException(BasicError.ArrayNotVector);
      }

      return arrayMax(arr.Items, first, last);
    }

    #endregion
  }
}
