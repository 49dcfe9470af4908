/*
 * Provides the interpreter's runtime helpers for array storage, call frames, fibers, variable
 * loads and stores, pending-error conversion and timer dispatch. The array helpers choose between
 * the local and global tables using inFunction and the shared-array list, and return which table
 * they wrote. Frames and fibers use the same snapshot: the slots, the local and shared tables and
 * the error-handling fields are captured in a StackFrame and later assigned back as the live
 * state. vmLoad and vmSave move values between the sx and dx descriptors and vmStack. timerCheck
 * pushes the handler addresses of due timers onto pcStack, and windGosubStack turns them into
 * gosub returns and jumps to the first one.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using FreeImageAPI;
using BrivoZo;
using BrivoZo.DSL;
using BrivoZo.Liquid;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        //VM
        private bool vmDeclareArrayUDT(string name, string userDefinedType)
        {
            // Declares an undimensioned array of a user-defined type. It goes in the function's
            // local table when inFunction is nonzero and in the global table otherwise, and the
            // returned flag tells the caller which. A name already in that table throws
            // DuplicateIdentifier and an unknown type throws BadType, both before anything is
            // added.
            var targetInFunction = inFunction != 0;

            if (targetInFunction)
            {
                if (localArrays.ContainsKey(name))
                {
                    throw new BasicException(BasicError.DuplicateIdentifier);
                }
            }
            else
            {
                if (arrays.ContainsKey(name))
                {
                    throw new BasicException(BasicError.DuplicateIdentifier);
                }
            }

            if (!types.ContainsKey(userDefinedType))
            {
                throw new BasicException(BasicError.BadType);
            }

            // Items and Dimensions stay null until a DIM. Because IsVector is false, a REDIM
            // PRESERVE of this array throws ArrayNotVector in vmReDimArray.
            var array = new Array
            {
                IsDimensioned = false,
                IsVector = false,
                IsMatrix = false,
                IsMatrixSquared = false,
                Dimensions = null,
                VariableType = VariableType.UserDefined,
                UserDefinedType = userDefinedType,
                Items = null
            };

            if (targetInFunction)
            {
                localArrays.Add(name, array);
            }
            else
            {
                arrays.Add(name, array);
            }

            return targetInFunction;
        }

        /// <summary>
        /// Dimensions an array of a built-in type. An existing entry that is already dimensioned
        /// throws ArrayDimensioned. An entry that is only declared is replaced, and a missing entry
        /// is created. Returns true when the array lands in the local table.
        /// </summary>
        private bool vmDimArrayAs(string name, VariableType variableType, int[] dimensions)
        {
            bool targetInFunction = inFunction != 0;

            Array existingArray;

            if (targetInFunction)
            {
                if (localArrays.TryGetValue(name, out existingArray))
                {
                    if (existingArray.IsDimensioned)
                    {
                        throw new BasicException(BasicError.ArrayDimensioned);
                    }
                }
                else
                {
                    // Inside a function, a name that is not local but is listed as shared is sent
                    // to the global table, so the DIM fills the global array and the method
                    // returns false.
                    if (sharedArrays.Contains(name))
                    {
                        targetInFunction = false;

                        existingArray = arrays[name];

                        if (existingArray.IsDimensioned)
                        {
                            throw new BasicException(BasicError.ArrayDimensioned);
                        }
                    }
                }
            }
            else
            {
                // At top level only the global table is checked; the shared list plays no part.
                if (arrays.TryGetValue(name, out existingArray))
                {
                    if (existingArray.IsDimensioned)
                    {
                        throw new BasicException(BasicError.ArrayDimensioned);
                    }
                }
            }

            // Capacity comes from vmCalcCapacity over all dimensions, and every element gets its
            // own Variable holding the type's default value.
            var capacity = vmCalcCapacity(dimensions);

            var items = new Variable[capacity];

            var defaultValue = getDefaultValue(variableType);

            for (var i = 0; i < capacity; i++)
            {
                items[i] = new Variable
                {
                    IsDimensioned = true,
                    IsTracked = false,
                    IsUpdated = false,
                    VariableType = variableType,
                    UserDefinedType = "",
                    Value = defaultValue,
                    Fields = null
                };
            }

            // The shape flags come from the dimension count. [5] gives a vector, [3,3] a square
            // matrix, [3,4] a matrix that is not square, and three or more dimensions set none of
            // them.
            var array = new Array
            {
                IsDimensioned = true,
                IsVector = dimensions.Length == 1,
                IsMatrix = dimensions.Length == 2,
                IsMatrixSquared = dimensions.Length == 2 && dimensions[0] == dimensions[1],
                Dimensions = dimensions,
                VariableType = variableType,
                UserDefinedType = "",
                Items = items
            };

            // Indexer assignment replaces a declared-only entry; Add would throw on the existing
            // key.
            if (targetInFunction)
            {
                localArrays[name] = array;
            }
            else
            {
                arrays[name] = array;
            }

            return targetInFunction;
        }

        /// <summary>
        /// Uses the same lookup and shared-name rules as vmDimArrayAs, but each element is a
        /// user-defined record whose fields start from vmInitFields.
        /// </summary>
        private bool vmDimArrayAsUDT(string name, string userDefinedType, int[] dimensions)
        {
            bool targetInFunction = inFunction != 0;

            Array existingArray;

            if (targetInFunction)
            {
                if (localArrays.TryGetValue(name, out existingArray))
                {
                    if (existingArray.IsDimensioned)
                    {
                        throw new BasicException(BasicError.ArrayDimensioned);
                    }
                }
                else
                {
                    if (sharedArrays.Contains(name))
                    {
                        targetInFunction = false;

                        existingArray = arrays[name];

                        if (existingArray.IsDimensioned)
                        {
                            throw new BasicException(BasicError.ArrayDimensioned);
                        }
                    }
                }
            }
            else
            {
                if (arrays.TryGetValue(name, out existingArray))
                {
                    if (existingArray.IsDimensioned)
                    {
                        throw new BasicException(BasicError.ArrayDimensioned);
                    }
                }
            }

            var capacity = vmCalcCapacity(dimensions);

            var items = new Variable[capacity];

            // The field defaults are built once and turned into an array, so each element can take
            // its own copy below.
            var defaultValue = vmInitFields(userDefinedType);

            var defaultValueArray = defaultValue.ToArray();

            // Each element receives its own Clone of the default field array, so writing a field
            // of one element leaves the others unchanged. Value is unused for records and stays at
            // default.
            for (var i = 0; i < capacity; i++)
            {
                items[i] = new Variable
                {
                    IsDimensioned = true,
                    IsTracked = false,
                    IsUpdated = false,
                    VariableType = VariableType.UserDefined,
                    UserDefinedType = userDefinedType,
                    Value = default,
                    Fields = (Value[])defaultValueArray.Clone()
                };
            }

            var array = new Array
            {
                IsDimensioned = true,
                IsVector = dimensions.Length == 1,
                IsMatrix = dimensions.Length == 2,
                IsMatrixSquared = dimensions.Length == 2 && dimensions[0] == dimensions[1],
                Dimensions = dimensions,
                VariableType = VariableType.UserDefined,
                UserDefinedType = userDefinedType,
                Items = items
            };

            if (targetInFunction)
            {
                localArrays[name] = array;
            }
            else
            {
                arrays[name] = array;
            }

            return targetInFunction;
        }

        /// <summary>
        /// Re-dimensions an array that must already exist: in the local table, in the global table
        /// through a shared name, or in the global table at top level. Otherwise it throws
        /// UndeclaredArray. The element type and user-defined type carry over from the old array;
        /// only the dimensions change.
        /// </summary>
        private bool vmReDimArray(string name, int[] dimensions, bool preserve = false)
        {
            bool targetInFunction = inFunction != 0;

            Array redimmingArray;

            if (targetInFunction)
            {
                if (!localArrays.TryGetValue(name, out redimmingArray))
                {
                    // Inside a function, a name that is not local must be listed as shared to
                    // reach the global array.
                    if (sharedArrays.Contains(name))
                    {
                        targetInFunction = false;

                        redimmingArray = arrays[name];
                    }
                    else
                    {
                        throw new BasicException(BasicError.UndeclaredArray);
                    }
                }
            }
            else
            {
                if (!arrays.TryGetValue(name, out redimmingArray))
                {
                    throw new BasicException(BasicError.UndeclaredArray);
                }
            }

            var capacity = vmCalcCapacity(dimensions);

            var redimmingItems = redimmingArray.Items;

            var originalLength = 0;

            // Without preserve a fresh array is allocated and originalLength stays 0, so every
            // element is re-initialised below and the old items are dropped.
            if (!preserve)
            {
                redimmingItems = new Variable[capacity];
            }
            else
            {
                // Preserve works only from vector to vector. A matrix, or an array that was only
                // declared, throws ArrayNotVector.
                if (!redimmingArray.IsVector || dimensions.Length != 1)
                {
                    throw new BasicException(BasicError.ArrayNotVector);
                }

                originalLength = redimmingItems.Length;

                // Resize keeps the first min(old, new) elements. Growing 5 to 8 keeps items 0 to 4
                // and leaves 5 to 7 null for the loop below; shrinking 8 to 5 drops the tail and
                // the loop below does not run.
                System.Array.Resize(ref redimmingItems, capacity);
            }

            var variableType = redimmingArray.VariableType;

            var udt = redimmingArray.UserDefinedType;

            // Only the slots from originalLength up to capacity are filled: with the type default
            // for built-in types, or with cloned field defaults for records.
            if (originalLength < capacity)
            {
                if (variableType != VariableType.UserDefined)
                {
                    var defaultValue = getDefaultValue(variableType);

                    for (var i = originalLength; i < capacity; i++)
                    {
                        redimmingItems[i] = new Variable()
                        {
                            IsDimensioned = true,
                            IsTracked = false,
                            IsUpdated = false,
                            VariableType = variableType,
                            UserDefinedType = "",
                            Value = defaultValue,
                            Fields = null
                        };
                    }
                }
                else
                {
                    var defaultValue = vmInitFields(udt);

                    var defaultValueArray = defaultValue.ToArray();

                    for (var i = originalLength; i < capacity; i++)
                    {
                        redimmingItems[i] = new Variable
                        {
                            IsDimensioned = true,
                            IsTracked = false,
                            IsUpdated = false,
                            VariableType = VariableType.UserDefined,
                            UserDefinedType = udt,
                            Value = default,
                            Fields = (Value[])defaultValueArray.Clone()
                        };
                    }
                }
            }

            // A new Array object replaces the old entry, so the shape flags match the new
            // dimensions.
            var array = new Array
            {
                IsDimensioned = true,
                IsVector = dimensions.Length == 1,
                IsMatrix = dimensions.Length == 2,
                IsMatrixSquared = dimensions.Length == 2 && dimensions[0] == dimensions[1],
                Dimensions = dimensions,
                VariableType = variableType,
                UserDefinedType = udt,
                Items = redimmingItems
            };

            if (targetInFunction)
            {
                localArrays[name] = array;
            }
            else
            {
                arrays[name] = array;
            }

            return targetInFunction;
        }

        /// <summary>
        /// Discards values pushed onto vmStack above lastStackCount. When the count is already at
        /// or below that mark, nothing is popped.
        /// </summary>
        private void vmCleanStack()
        {
            while (vmStack.Count > lastStackCount)
            {
                vmStack.Pop();
            }
        }

        /// <summary>
        /// Moves pc forward to the next Meta instruction and stays put if the current instruction
        /// is already Meta. Running off the end of the instruction list throws
        /// UnexpectedEndOfProgram rather than leaving pc out of range.
        /// </summary>
        private void vmSkipToNextMeta()
        {
            while (pc < instructions.Count)
            {
                if (instructions[pc].pCode == pCode.Meta)
                {
                    break;
                }

                pc++;
            }

            if (pc >= instructions.Count)
            {
                throw new BasicException(BasicError.UnexpectedEndOfProgram);
            }
        }

        /// <summary>
        /// Captures the caller's slots, local and shared tables and error-handling state in a
        /// frame. Each table is passed to new(...), so the frame holds separate collection objects
        /// built from the current ones.
        /// </summary>
        private void vmPushStackFrame()
        {
            var stackFrame = new StackFrame()
            {
                Slots = new(slots),
                LocalVariables = new(localVariables),
                LocalArrays = new(localArrays),
                SharedVariables = new(sharedVariables),
                SharedArrays = new(sharedArrays),
                Error = error,
                ErrorLineNumber = errorLineNumber,
                ResumeLast = resumeLast,
                ResumeNext = resumeNext,
                ErrorHandler = errorHandler,
                InErrorHandler = inErrorHandler
            };

            vmPushStackFrame(stackFrame);
        }

        /// <summary>
        /// Pushes the frame and resets the error fields, so the callee starts with no pending error
        /// and trapping set to TRAP_OFF. The caller's handler returns only through vmPopStackFrame.
        /// </summary>
        private void vmPushStackFrame(StackFrame stackFrame)
        {
            stackFrames.Push(stackFrame);

            error = BasicError.None;
            errorLineNumber = 0;
            resumeLast = 0;
            resumeNext = 0;
            errorHandler = TRAP_OFF;
            inErrorHandler = false;
        }

        /// <summary>
        /// Restores the most recently pushed frame, so pushes and pops must stay balanced.
        /// </summary>
        private void vmPopStackFrame()
        {
            var stackFrame = stackFrames.Pop();

            vmPopStackFrame(stackFrame);
        }

        /// <summary>
        /// Assigns the frame's collections directly as the live tables, without copying, and
        /// restores every error field the push saved.
        /// </summary>
        private void vmPopStackFrame(StackFrame stackFrame)
        {
            slots = stackFrame.Slots;
            localVariables = stackFrame.LocalVariables;
            localArrays = stackFrame.LocalArrays;
            sharedVariables = stackFrame.SharedVariables;
            sharedArrays = stackFrame.SharedArrays;

            error = stackFrame.Error;
            errorLineNumber = stackFrame.ErrorLineNumber;
            resumeLast = stackFrame.ResumeLast;
            resumeNext = stackFrame.ResumeNext;
            errorHandler = stackFrame.ErrorHandler;
            inErrorHandler = stackFrame.InErrorHandler;
        }

        /// <summary>
        /// Starts a declared fiber and returns its start address. A fiber with no state, or one
        /// that has finished, gets a fresh Running state; a suspended or running fiber throws
        /// instead.
        /// </summary>
        private int vmStartFiber(string name)
        {
            if (!fibers.TryGetValue(name, out var fiber))
            {
                throw new BasicException(BasicError.UndeclaredFiber);
            }

            if (!fiberStates.TryGetValue(name, out var fiberState) ||
                    fiberState.State == State.Finished)
            {
                // The fiber's initial frame is a snapshot of the starter's current tables and
                // error state.
                var stackFrame = new StackFrame()
                {
                    Slots = new(slots),
                    LocalVariables = new(localVariables),
                    LocalArrays = new(localArrays),
                    SharedVariables = new(sharedVariables),
                    SharedArrays = new(sharedArrays),
                    Error = error,
                    ErrorLineNumber = errorLineNumber,
                    ResumeLast = resumeLast,
                    ResumeNext = resumeNext,
                    ErrorHandler = errorHandler,
                    InErrorHandler = inErrorHandler
                };

                // The top of vmStack holds a comma-separated list of reference bindings, popped
                // only on this path. For example "a,b()" splits into "a" and "b()", and an empty
                // list splits into one empty item that vmPopRefs skips.
                var value = vmStack.Pop();

                string refBinding = value.String;

                fiberState = new FiberState()
                {
                    State = State.Running,
                    PC = fiber.StartPC,
                    StackFrame = stackFrame,
                    RefBindings = refBinding.Split(',').ToList()
                };

                // The new state replaces any finished state under the same name.
                fiberStates[name] = fiberState;
            }
            else if (fiberState.State == State.Suspended)
            {
                throw new BasicException(BasicError.FiberSuspended);
            }
            else if (fiberState.State == State.Running)
            {
                throw new BasicException(BasicError.FiberRunning);
            }

            return fiber.StartPC;
        }
        /// <summary>
        /// Resumes a suspended fiber. A running or finished fiber throws, and a fiber that was
        /// never started throws NoFiber. The saved frame's collections become the live tables
        /// directly, the state becomes Running, and the saved PC is returned as the jump target.
        /// </summary>
        private int vmLoadFiberState(string name)
        {
            if (!fibers.TryGetValue(name, out var fiber))
            {
                throw new BasicException(BasicError.UndeclaredFiber);
            }

            if (!fiberStates.TryGetValue(name, out var fiberState))
            {
                throw new BasicException(BasicError.NoFiber);
            }

            if (fiberState.State == State.Running)
            {
                throw new BasicException(BasicError.FiberRunning);
            }
            if (fiberState.State == State.Finished)
            {
                throw new BasicException(BasicError.FiberFinished);
            }

            var stackFrame = fiberState.StackFrame;

            slots = stackFrame.Slots;
            localVariables = stackFrame.LocalVariables;
            localArrays = stackFrame.LocalArrays;
            sharedVariables = stackFrame.SharedVariables;
            sharedArrays = stackFrame.SharedArrays;
            error = stackFrame.Error;
            errorLineNumber = stackFrame.ErrorLineNumber;
            resumeLast = stackFrame.ResumeLast;
            resumeNext = stackFrame.ResumeNext;
            errorHandler = stackFrame.ErrorHandler;
            inErrorHandler = stackFrame.InErrorHandler;

            // Writing the state back keeps the dictionary entry current even if FiberState is a
            // value type.
            fiberState.State = State.Running;
            fiberStates[name] = fiberState;

            return fiberState.PC;
        }
        /// <summary>
        /// Suspends the running fiber and returns the fiber's YieldPC for the caller to jump to. It
        /// snapshots the current tables and error state, records where to resume and marks the
        /// fiber Suspended. Only a Running fiber gets past the checks.
        /// </summary>
        private int vmSaveFiberState(string name)
        {
            if (!fibers.TryGetValue(name, out var fiber))
            {
                throw new BasicException(BasicError.UndeclaredFiber);
            }

            if (!fiberStates.TryGetValue(name, out var fiberState))
            {
                throw new BasicException(BasicError.NoFiber);
            }

            if (fiberState.State == State.Suspended)
            {
                throw new BasicException(BasicError.FiberSuspended);
            }
            if (fiberState.State == State.Finished)
            {
                throw new BasicException(BasicError.FiberFinished);
            }

            var stackFrame = new StackFrame()
            {
                Slots = new(slots),
                LocalVariables = new(localVariables),
                LocalArrays = new(localArrays),
                SharedVariables = new(sharedVariables),
                SharedArrays = new(sharedArrays),
                Error = error,
                ErrorLineNumber = errorLineNumber,
                ResumeLast = resumeLast,
                ResumeNext = resumeNext,
                ErrorHandler = errorHandler,
                InErrorHandler = inErrorHandler
            };

            fiberState.State = State.Suspended;
            // pc + 1 makes a later vmLoadFiberState continue at the instruction after the current
            // one instead of running it again.
            fiberState.PC = pc + 1;
            fiberState.StackFrame = stackFrame;

            fiberStates[name] = fiberState;

            return fiber.YieldPC;
        }

        /// <summary>
        /// Pops each of the fiber's reference bindings in list order. Names ending in "()" go to
        /// vmPopArrayRef, other names go to vmPopVarRef, and empty entries are skipped.
        /// </summary>
        private void vmPopRefs(string name)
        {
            if (!fibers.TryGetValue(name, out var fiber))
            {
                throw new BasicException(BasicError.UndeclaredFiber);
            }

            if (!fiberStates.TryGetValue(name, out var fiberState))
            {
                throw new BasicException(BasicError.NoFiber);
            }

            var refBindings = fiberState.RefBindings;

            if (refBindings.Count > 0)
            {
                foreach (var refBinding in refBindings)
                {
                    if (refBinding == "")
                    {
                        continue;
                    }

                    if (!refBinding.EndsWith("()"))
                    {
                        vmPopVarRef(refBinding);
                    }
                    else
                    {
                        vmPopArrayRef(refBinding);
                    }
                }
            }
        }
        /// <summary>
        /// Sets a fiber's state directly with no transition checks. It only verifies that the fiber
        /// and its state exist.
        /// </summary>
        private void vmFiberState(string name, State state)
        {
            if (!fibers.TryGetValue(name, out var fiber))
            {
                throw new BasicException(BasicError.UndeclaredFiber);
            }

            if (!fiberStates.TryGetValue(name, out var fiberState))
            {
                throw new BasicException(BasicError.NoFiber);
            }

            fiberState.State = state;
            fiberStates[name] = fiberState;
        }

        //Values
        private void vmLoad()
        {
            // sx describes the source. Offset 0 with Length 0 means the whole scalar value, and
            // Length 1 means the one field at Offset. Any other length pushes nothing, because
            // vmSave copies multi-field spans straight from sx.
            if (sx.Offset == 0 && sx.Length == 0)
            {
                vmStack.Push(sx.Variable.Value);
            }
            else if (sx.Length == 1)
            {
                vmStack.Push(sx.Variable.Fields[sx.Offset]);
            }
        }

        /// <summary>
        /// Stores into the target described by dx, which is a plain variable or one array element.
        /// There are three forms: the whole value (Offset and Length 0), one field (Length 1), or a
        /// field span copied from sx. The first two pop their value from vmStack and print a trace
        /// such as [X=5] or [A(3)=5] when tracked; the span copy pops nothing.
        /// </summary>
        private void vmSave()
        {
            if (!dx.IsArray)
            {
                if (dx.Offset == 0 && dx.Length == 0)
                {
                    dx.Variable.IsUpdated = true;
                    dx.Variable.Value = vmStack.Pop();

                    // The updated Variable is written back into the table dx.Local selects, so the
                    // change reaches the stored entry even if Variable is a value type.
                    if (dx.Local)
                    {
                        localVariables[dx.Name] = dx.Variable;
                    }
                    else
                    {
                        variables[dx.Name] = dx.Variable;
                    }

                    if (dx.Variable.IsTracked)
                    {
                        vmPrint($"[{dx.Name}={dx.Variable.Value}]");
                    }
                }
                else if (dx.Length == 1)
                {
                    dx.Variable.IsUpdated = true;
                    dx.Variable.Value = vmStack.Pop();

                    // Only the field at Offset of the stored entry changes; dx.Variable.Value
                    // carries the popped value for the trace.
                    if (dx.Local)
                    {
                        localVariables[dx.Name].Fields[dx.Offset] = dx.Variable.Value;
                    }
                    else
                    {
                        variables[dx.Name].Fields[dx.Offset] = dx.Variable.Value;
                    }

                    if (dx.Variable.IsTracked)
                    {
                        vmPrint($"[{dx.Name}={dx.Variable.Value}]");
                    }
                }
                else
                {
                    // A span copy needs equal lengths on both sides. Copying a three-field record,
                    // for example, needs sx.Length and dx.Length both equal to 3, otherwise
                    // TypeMismatch.
                    if (sx.Length != dx.Length)
                    {
                        throw new BasicException(BasicError.TypeMismatch);
                    }

                    dx.Variable.IsUpdated = true;
                    System.Array.Copy(sx.Variable.Fields, sx.Offset, dx.Variable.Fields, dx.Offset, dx.Length);
                }
            }
            else
            {
                if (dx.Offset == 0 && dx.Length == 0)
                {
                    dx.Variable.IsUpdated = true;
                    dx.Variable.Value = vmStack.Pop();

                    if (dx.Local)
                    {
                        localArrays[dx.Name].Items[dx.Index] = dx.Variable;
                    }
                    else
                    {
                        arrays[dx.Name].Items[dx.Index] = dx.Variable;
                    }

                    if (dx.Variable.IsTracked)
                    {
                        vmPrint($"[{dx.Name}({dx.Index})={dx.Variable.Value}]");
                    }
                }
                else if (dx.Length == 1)
                {
                    dx.Variable.IsUpdated = true;
                    dx.Variable.Value = vmStack.Pop();

                    if (dx.Local)
                    {
                        localArrays[dx.Name].Items[dx.Index].Fields[dx.Offset] = dx.Variable.Value;
                    }
                    else
                    {
                        arrays[dx.Name].Items[dx.Index].Fields[dx.Offset] = dx.Variable.Value;
                    }

                    if (dx.Variable.IsTracked)
                    {
                        vmPrint($"[{dx.Name}({dx.Index})={dx.Variable.Value}]");
                    }
                }
                else
                {
                    if (sx.Length != dx.Length)
                    {
                        throw new BasicException(BasicError.TypeMismatch);
                    }

                    dx.Variable.IsUpdated = true;
                    // The span is copied into the element that dx.Array holds at dx.Index, not
                    // through the local or global table lookups used above.
                    System.Array.Copy(sx.Variable.Fields, sx.Offset,
                        dx.Array.Items[dx.Index].Fields, dx.Offset, dx.Length);
                }
            }
        }

        /// <summary>
        /// Turns a pending error flagged by IsErrorRaised into a BasicException. The code and data
        /// are copied to locals and cleared before the throw, so the same error is not seen again
        /// on the next check.
        /// </summary>
        private void errorCheck()
        {
            if (IsErrorRaised)
            {
                var errorCode = this.errorCode;
                var errorData = this.errorData;

                ClearError();

                switch (errorCode)
                {
                    case ErrorCode.StackOverflow:
                        {
                            throw new BasicException(BasicError.StackOverflow);
                        }
                    case ErrorCode.Denied:
                        {
                            throw new BasicException(BasicError.IllegalOperation);
                        }
                    // Only FileNotFound passes errorData along with the exception.
                    case ErrorCode.FileNotFound:
                        {
                            throw new BasicException(BasicError.FileNotFound, errorData);
                        }
                    case ErrorCode.BadFileFormat:
                        {
                            throw new BasicException(BasicError.FileCorrupted);
                        }
                    case ErrorCode.IllegalQuantity:
                        {
                            throw new BasicException(BasicError.IllegalQuantity);
                        }
                    case ErrorCode.NotDimensioned:
                        {
                            throw new BasicException(BasicError.ArrayNotDimensioned);
                        }
                    case ErrorCode.BadSubscript:
                        {
                            throw new BasicException(BasicError.BadSubscript);
                        }
                    // Any code without its own case surfaces as Unknown.
                    default:
                        {
                            throw new BasicException(BasicError.Unknown);
                        }
                }
            }
        }

        /// <summary>
        /// Dispatches timers whose NextRun is at or before atomicClock. The loop stops at the first
        /// queued schedule that is not yet due, so entries behind it wait for a later call.
        /// </summary>
        private void timerCheck(long atomicClock)
        {
            while (timerQueue.Count > 0)
            {
                bool remove = false;

                var timerSchedule = timerQueue.Peek();

                if (timerSchedule.NextRun > atomicClock)
                {
                    break;
                }

                var timerId = timerSchedule.TimerId;

                // A schedule whose timer is no longer defined throws NoTimer.
                var timerInfo = timers[timerId];

                if (!timerInfo.IsDefined)
                {
                    throw new BasicException(BasicError.NoTimer);
                }

                // An unlocked timer has its handler PC pushed onto pcStack for windGosubStack and
                // is then locked. A locked timer is not pushed again, but its schedule is still
                // advanced and re-queued below.
                if (!timerInfo.IsLocked)
                {
                    var instructionPc = timerInfo.PC;

                    pcStack.Push(instructionPc);

                    timerInfo.IsLocked = true;

                    // Iterations above zero count down, and the schedule is dropped and marked
                    // done when the count reaches zero. A schedule starting at zero or below is
                    // never counted down and is never removed here.
                    if (timerSchedule.Iterations > 0)
                    {
                        timerSchedule.Iterations--;

                        if (timerSchedule.Iterations == 0)
                        {
                            remove = true;
                            timerInfo.IsDone = true;
                        }
                    }

                    //Save it back unconditionally
                    timers[timerId] = timerInfo;
                }

                timerQueue.Dequeue();

                // NextRun advances in steps of Delay * 1000 until it reaches quantumEnd, so missed
                // periods are skipped rather than replayed. NextRun 100, Delay 2 and quantumEnd
                // 4500 give 2100, 4100 and then 6100.
                while (timerSchedule.NextRun < quantumEnd)
                {
                    timerSchedule.NextRun += timerSchedule.Delay * 1000;
                }

                // Schedules that are not removed go to the back of the queue.
                if (!remove)
                {
                    timerQueue.Enqueue(timerSchedule);
                }
            }
        }

        /// <summary>
        /// Turns pending timer handler PCs into gosub calls. With pcStack holding A then B, B on
        /// top, the current pc is pushed first as the final return, B is pushed above it, and pc
        /// jumps to A. Popping gosubStack then yields B and after that the interrupted pc, so the
        /// handlers run in the order timerCheck pushed them.
        /// </summary>
        private void windGosubStack()
        {
            if (pcStack.Count > 0)
            {
                // The check runs before anything moves and counts every entry about to be added,
                // so a StackOverflow leaves both stacks unchanged and gosubStack stays below 256
                // entries otherwise.
                if (gosubStack.Count + pcStack.Count >= 256)
                {
                    throw new BasicException(BasicError.StackOverflow);
                }

                gosubStack.Push(pc);

                while (pcStack.Count > 1)
                {
                    var callPc = pcStack.Pop();

                    gosubStack.Push(callPc);
                }

                pc = pcStack.Pop();
            }
        }
    }
}
