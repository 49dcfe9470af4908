/*
 * Declares the interpreter's enumerations, record structs and a handful of query methods. Command
 * and pCode name the statement kinds and p-code operations. An Instruction pairs a pCode with a
 * Value operand, and its ToString renders the pair as one listing line. The public array
 * statistics look up an array by name, check that it holds reals (and, for ranged overloads, that
 * it is a vector), then pass Items and an inclusive index range to a private helper that validates
 * the range and computes the result. The fiber and timer queries only read the class-level fibers,
 * fiberStates and timers collections.
 */
using System;
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        #region Types

        #region Enumerations

        // Command Types

        public enum Block
        {
            /// <summary>
            /// None is the enum's zero member, so it is the value of any Block field that has not
            /// been assigned.
            /// </summary>
            None,
            If,
            Select,
            While,
            Do,
            For,
            When
        }

        /// <summary>
        /// An Instruction stores a Command as a double in its Value, and Kernal listings cast it
        /// back to a name. The members' numeric order is therefore part of the encoding: inserting
        /// a member shifts every later value, so None = 0, Assert = 1 and so on.
        /// </summary>
        public enum Command
        {
            /// <summary>
            /// As member zero, None is also what (Command)0.0 decodes to.
            /// </summary>
            None,

            // Inspection Commands

            Assert,
            Trace,
            Track,
            TrackOff,
            Breakpoint,
            Break,

            // CLR (New Way) Commands

            Clr,
            Swap,
            Sort,
            SortString,

            // Standard Commands

            Beep,
            Pause,
            Sleep,
            Randomize,
            Stop,
            End,
            OnGoto,

            // Console Commands

            Cls,
            AutoScroll,
            LocateXLegacy,  // Deprecated!
            LocateYLegacy,  // Deprecated!
            GetReal,
            GetString,
            GetKey,
            Input,
            LineInput,
            Print,
            PrintRealLegacy,    // Deprecated!
            PrintComma,         // Deprecated!
            PrintSpc,           // Deprecated!
            PrintTab,           // Deprecated!
            PrintTabXY,         // Deprecated!
            PrintEnter,         // Deprecated!
            PrintLine,
            PrintCode,
            PrintWordWrap,
            Zone,
            Border,
            BorderSize,
            Background,
            Ink,
            Highlight,
            Blink,
            Bold,
            Underline,
            CursorReset,
            CursorMove,
            CursorShow,
            CursorHide,
            CursorAuto,
            CursorBlink,
            CursorTint,

            // Array Commands

            ArrayAssignment,
            ArrayAssignmentSet,
            ArrayAdd,
            ArrayAddScalar,
            ArrayAddScalarSwap,
            ArraySubtract,
            ArraySubtractScalar,
            ArraySubtractScalarSwap,
            ArrayMultiply,
            ArrayMultiplyScalar,
            ArrayMultiplyScalarSwap,
            ArrayDivide,
            ArrayDivideScalar,
            ArrayDivideScalarSwap,
            ArrayFill,
            ArrayFillSlice,
            ArrayCopy,
            ArrayCopyFor,
            ArrayFind,
            ArrayFindSlice,
            ArrayDelete,
            ArrayInsert,
            ArrayReverse,
            ArrayReverseSlice,
            ArrayShuffle,
            ArrayShuffleSlice,
            ArraySort,
            ArraySortSlice,
            ArrayLoad,
            ArrayLoadFile,
            ArraySave,
            ArraySaveFile,

            // Matrix Commands

            MatZer,
            MatCon,
            MatIdn,
            MatInv,
            MatTrn,
            MatAssignment,
            MatAdd,
            MatSubtract,
            MatMultiply,
            MatMultiplyScalar,
            MatPrint,

            // Timer Commands

            WhenTimer,
            WhenTimerDone,
            TimerSelect,
            TimerEvery,
            TimerOn,
            TimerOff,

            // File Commands

            FileOpen,
            FileSeek,
            FileGet,
            FilePut,
            FileRead,
            FileReadString,
            FileWrite,
            FileWriteString,
            FileInput,
            FileLineInput,
            FilePrint,
            FileClose,
            FileCloseAll,
            FileRename,
            FileMove,
            FileCopy,
            FileDelete,
            ChDir,
            MkDir,
            RmDir,

            // SQLite Database Commands

            DBSelect,
            DBNew,
            DBOpen,
            DBLogOn,
            DBLogOff,
            DBGet,
            DBQuery,
            DBReadNext,
            DBWrite,
            DBClose,

            // ChatGPT Commands

            Chat,
            ChatEx,
            ChatModel,

            ChatbotNew,
            ChatbotInstruct,
            ChatbotInput,
            ChatbotExampleOutput,
            ChatbotResponse,
            ChatbotModel,

            Code,
            CodeEx,
            CodeTo,
            CodeExTo,
            CodeModel,

            // Graphics Commands

            Draw,
            DrawBitmap,

            // Reserved global resources

            ClearAll,
            Reserve,

            // Screen resource Commands

            Screen,
            ScreenBitmap,
            ScreenTilemap,
            ScreenTilemapEx,
            ScreenLoad,
            ScreenSave,
            ScreenFree,

            // Tileset Commands

            TargetScreen,
            TargetBitmap,
            TargetTilemap,
            TargetTileset,

            SingleBuffer,
            DoubleBuffer,
            SwapBuffers,

            ClearBitmap,

            Clip,
            PixelOperator,
            PixelMask,
            SetFont,
            SetTileset,

            Poke,

            // Pixel Commands

            SwapPixels,
            SwapPixelsWindow,

            Plot,
            HLine,
            VLine,
            Line,
            LineTo,
            LineStipple,
            SmoothLine,
            SmoothLineTo,

            // Patterns and Fills

            Brush,
            BrushBitmap,

            Fill,
            FillInk,

            Strip,
            StripFill,

            // Fills

            Rect,
            RectFill,

            AreaClr,
            Area,
            AreaStep,
            AreaFill,

            Circle,
            CircleFill,

            Ellipse,
            EllipseFill,

            Arc,
            RadialLine,

            Slice,
            SliceFill,

            BezierCurve,

            FloodFill,

            // Text

            Text,

            // Bitmap Commands

            Paste,
            BlitBitmap,
            BlitBitmapWindow,
            BlitBitmapSubtexture,
            BlitTile,
            BlitTiles,
            BlitTilemap,

            ShiftBitmap,
            ShiftBitmapRelative,

            RollBitmap,
            RollBitmapWindow,

            ScrollBitmap,
            ScrollBitmapWindow,

            SmoothBitmap,

            // Tile Comands

            ClearPalette,
            Palette,

            ClearTile,
            CopyTile,
            CustomTile,
            RollTile,
            ScrollTile,

            // Tilemap Commands

            ClearTilemap,
            SwapTiles,
            SwapTilesWindow,

            PutTile,
            PutTiles,

            PutHLine,
            PutVLine,
            PutRect,
            PutRectFill,

            ShiftTilemap,
            ShiftTilemapRelative,
            RollTilemap,
            RollTilemapWindow,
            ScrollTilemap,
            ScrollTilemapWindow,

            TBackground,

            TMirror,
            TFlip,
            TRotate,

            TCls,

            TLocateXLegacy,
            TLocateYLegacy,     // Deprecated!

            TPrint,
            TPrintRealLegacy,           // Deprecated!
            TPrintComma,        // Deprecated!
            TPrintSpc,          // Deprecated!
            TPrintTab,          // Deprecated!
            TPrintTabXY,        // Deprecated!
            TPrintEnter,        // Deprecated!
            TPrintLine,
            TPrintCode,

            TInput,

            TPokeTile,
            TPokeInk,
            TPokeHighlight,
            TPokeAttributes,

            TPaste,

            // Cel Commands

            CelReset,

            CelTranslate,
            CelScale,
            CelRotate,
            CelShear,

            CelBlitBitmap,

            // View Commands

            ViewFrustum,
            ViewFrustumWindow,

            // Filter Commands

            FilterBitmap,

            // Bitmap Resources
            BitmapSelect,
            BitmapNew,
            BitmapTexture,
            BitmapCopyBitmap,
            BitmapLoad,
            BitmapLoadSheet,
            BitmapLoadSheetStrip,
            BitmapSave,
            BitmapRescale,
            BitmapRescaleBoth,
            BitmapFree,

            // Font Resources
            FontSelect,
            FontLoad,
            FontFree,

            // Tileset Resources
            TilesetSelect,
            TilesetNew,
            TilesetNewExt,
            TilesetNewKey,
            TilesetCopyTileset,
            TilesetLoad,
            TilesetSave,
            TilesetMapChar,
            TilesetMapChars,
            TilesetMapAll,
            TilesetFree,

            // Tilemap Resources
            TilemapSelect,
            TilemapNew,
            TilemapNewExt,
            TilemapSetTileset,
            TilemapCopyTilemap,
            TilemapLoad,
            TilemapLoadExt,
            TilemapSave,
            TilemapFree,

            // Shader Resources
            ShaderSelect,
            ShaderLoad,
            ShaderFree,

            // Sound Resources
            SoundSelect,
            SoundLoad,
            SoundPlay,
            SoundPause,
            SoundResume,
            SoundStop,
            SoundVolume,
            SoundFree,

            // Text-to-Speech Resources
            VoiceSelect,
            VoiceSay,
            VoiceSayAsync,
            VoiceVolume,

            // Sprite Resources
            SpriteSelect,
            SpriteBindBitmap, // Deliberate sprite subresource commands
            SpriteBindTilemap, // Deliberate sprite subresource commands
            SpriteSetShader,
            SpriteSetShaderOff,
            SpriteSelectSub,
            SpriteSelectAll,
            SpriteShow,
            SpriteHide,
            SpritePriority,
            SpriteTag,
            SpriteCenter,
            SpriteStretch,
            SpriteFill,
            SpriteFit,
            SpriteTile,
            SpriteAnchor,
            SpriteXYStep,
            SpriteXYSize,
            SpriteMove,
            SpriteMoveTo,
            SpriteMoveRelative,
            SpriteMoveRelativeTo,
            SpriteScale,
            SpriteScaleTo,
            SpriteRotate,
            SpriteRotateTo,
            SpriteTint,
            SpriteTintTo,
            SpriteFlip,
            SpriteMirror,
            SpriteBorder,
            SpriteCircle,
            SpriteCircleColor,
            SpriteFree
        }

        /// <summary>
        /// Access mode stored with each open stream in FileInfo; None is the zero member and so the
        /// default of an unset FileInfo.
        /// </summary>
        public enum FileAccess
        {
            None,
            Input,
            Stream,
            Output,
            Append
        }

        /// <summary>
        /// Signature for callables that take their evaluated arguments as a list and return one
        /// Value.
        /// </summary>
        public delegate Value FunctionDelegate(List<Value> args);

        /// <summary>
        /// Instruction.ToString compares these member names as strings, both exactly and by prefix
        /// ("Push", "Pop", "Free", "Dim", "ReDim", "Share", "Global", "Jump", "STL"). Renaming a
        /// member, or adding one that shares a prefix, therefore changes how its instructions are
        /// listed.
        /// </summary>
        public enum pCode
        {

            None,

            // Stop

            Halt,

            // Meta

            Meta,

            // Standard Library Functions (Prefix)

            STL1,
            STL2,
            STL3,

            STLn,

            // Kernal (Internal) Operator (n layered standard library functions)

            Kernal,

            // Stack (Verbs and Nouns)

            Push,
            /// <summary>
            /// PushSlot through GlobalArray all match the name-operand branch of ToString, except
            /// PushReservedVar, which the STL branch catches first and prints upper-cased.
            /// </summary>
            PushSlot,
            PopSlot,
            FreeSlot,
            PushReservedVar,
            PushVar,
            PushVarRef,
            PushArrayRef,
            Dupe,
            Discard,
            PopLocalVar,
            PopVar,
            PopVarRef,
            PopArrayRef,
            ShareVar,
            ShareArray,
            GlobalVar,
            GlobalArray,

            // Memory Pointers

            sxPointVar,
            sxPointArray,
            sxPointOffset,
            sxPointLength,
            sxPush,
            sxPop,

            dxPointVar,
            dxPointArray,
            dxPointOffset,
            dxPointLength,
            dxPush,
            dxPop,

            // Cast

            Cast,

            // Persisted Storage

            Load,
            Save,

            // Bi-Tonic Operators
            Test,

            /// <summary>
            /// Incr and Decr are listed with their Value.String operand, unlike the other
            /// operators, which print only their name.
            /// </summary>
            Incr,
            Decr,

            // Monadic Operator

            Negate,

            Not,
            Xor,
            Or,
            And,
            Equal,
            NotEqual,
            Less,
            Greater,
            LessEqual,
            GreaterEqual,
            Range,
            ShiftLeft,
            ShiftRight,
            Add,
            Subtract,
            Multiply,
            Divide,
            IntegerDivide,
            Modulus,
            Power,

            // Strings

            StringEqual,
            StringNotEqual,
            StringLess,
            StringGreater,
            StringLessEqual,
            StringGreaterEqual,
            StringRange,

            Concatenate,

            // User-defined types

            DimAs,
            DimAsUDT,
            DimArrayAs,
            DimArrayAsUDT,
            ReDimArray,

            // Flow Control

            Resolve,

            /// <summary>
            /// Every code beginning with "Jump" (Jump, JumpTrue, JumpFalse, JumpFor) is listed with
            /// an integer operand, as are Gosub, Restore, FnCall, Trap and Resume.
            /// </summary>
            Jump,
            JumpTrue,
            JumpFalse,

            JumpFor,

            // Subroutines

            Gosub,
            Return,

            Restore,
            Read,
            ReadString,
            Chain,
            Nest,

            // Functions

            FnBegin,
            FnEnd,
            FnCall,

            // Co-Routines

            CoBegin,
            CoEnd,
            CoStart,
            CoYield,    // Partial Expression!
            CoResume,   // Partial Expression!
            CoPopRefs,
            CoDone,

            // Error Handling

            Error,
            Throw,
            Trap,
            TrapResumeNext,
            TrapOff,
            ResumeLast,
            ResumeNext,
            Resume
        }

        /// <summary>
        /// The lifecycle of a fiber as held in FiberState; IsFiberDone treats only Finished as
        /// done.
        /// </summary>
        public enum State
        {
            None,
            Suspended,
            Running,
            Finished
        }

        /// <summary>
        /// Signature for parameterless producers of a Value.
        /// </summary>
        public delegate Value VariableDelegate();

        /// <summary>
        /// Signature for parameterless handlers that report their outcome as a bool.
        /// </summary>
        private delegate bool command();

        /// <summary>
        /// Cast instructions store a member as a double and their listing casts it back, so member
        /// order is part of the encoding; None is member zero.
        /// </summary>
        public enum VariableType
        {
            None,
            Byte,
            Int,
            Long,
            Single,
            Double,
            String,
            UserDefined
        }

        #endregion

        #region Records

        /// <summary>
        /// One variable slot. Its fields are all settable properties, and because this is a struct,
        /// each assignment copies the slot.
        /// </summary>
        public struct Variable
        {
            public bool IsDimensioned { get; set; }
            public bool IsTracked { get; set; }
            public bool IsUpdated { get; set; }
            public VariableType VariableType { get; set; }

            public string UserDefinedType { get; set; }
            public Value Value { get; set; }     // reals and strings

            public Value[] Fields { get; set; }  // UDTs

            /// <summary>
            /// Non-UDT variables print their type name followed by Value's own string form. UDT
            /// variables print the type name and a field count, e.g. "Point: 2 field(s)".
            /// </summary>
            public override string ToString()
            {
                if (VariableType != VariableType.UserDefined)
                {
                    return $"{VariableType}: {Value}";
                }
                else
                {
                    // Fields must be non-null for a UserDefined variable, since its Length is read
                    // here.
                    return $"{UserDefinedType}: {Fields.Length} field(s)";
                }
            }
        }

        /// <summary>
        /// Items holds every element in one flat array. That is why the whole-array statistics
        /// below run from index 0 to Items.Length - 1 without consulting Dimensions, while the
        /// ranged overloads first demand IsVector.
        /// </summary>
        public struct Array
        {
            public bool IsDimensioned { get; set; }
            public bool IsVector { get; set; }
            public bool IsMatrix { get; set; }
            public bool IsMatrixSquared { get; set; }
            public int[] Dimensions { get; set; }
            public VariableType VariableType { get; set; }
            public string UserDefinedType { get; set; }
            public Variable[] Items { get; set; }
        }

        /// <summary>
        /// Per-frame state. The dictionaries and lists are reference types, so copying a StackFrame
        /// copies only the references, and both copies share the same collections.
        /// </summary>
        public struct StackFrame
        {
            public Dictionary<string, Value> Slots { get; set; }

            public Dictionary<string, Variable> LocalVariables { get; set; }
            public Dictionary<string, Array> LocalArrays { get; set; }

            public List<string> SharedVariables { get; set; }
            public List<string> SharedArrays { get; set; }

            public BasicError Error { get; set; }
            public int ErrorLineNumber { get; set; }
            public int ResumeLast { get; set; }
            public int ResumeNext { get; set; }
            public int ErrorHandler { get; set; }   // 0 = none
            public bool InErrorHandler { get; set; }
        }

        /// <summary>
        /// FileStream is written fully qualified because System.IO is not imported in this file.
        /// </summary>
        public struct FileInfo
        {
            public FileAccess FileAccess { get; set; }
            public System.IO.FileStream FileStream { get; set; }
        }

        /// <summary>
        /// Entries of the timers array that IsTimerDone indexes by timer id.
        /// </summary>
        public struct TimerInfo
        {
            public bool IsDefined { get; set; }
            public bool IsLocked { get; set; }
            public bool IsDone { get; set; }
            public int PC { get; set; }
            public int Delay { get; set; }
            public int Iterations { get; set; }
        }

        /// <summary>
        /// Ordering is by NextRun alone. An earlier NextRun sorts first (100 vs 250 gives -1), and
        /// two schedules with equal NextRun compare as 0 whatever their TimerId.
        /// </summary>
        public struct TimerSchedule : IComparable<TimerSchedule>
        {
            public int TimerId { get; set; }
            public int Delay { get; set; }
            public int Iterations { get; set; }
            public long NextRun { get; set; }

            public int CompareTo(TimerSchedule other)
            {
                if (this.NextRun < other.NextRun) return -1;
                if (this.NextRun > other.NextRun) return 1;
                return 0;
            }
        }

        public struct FieldInfo
        {
            public VariableType VariableType { get; set; }
            public string UserDefinedType { get; set; }
            public string Name { get; set; }
            public int Offset { get; set; }
            public int Length { get; set; }
        }

        /// <summary>
        /// Size and FieldInfos together describe one user-defined type; LookupField maps a field
        /// name to its position in FieldInfos.
        /// </summary>
        public struct TypeInfo
        {
            public int Size { get; set; }
            public List<FieldInfo> FieldInfos { get; set; }

            /// <summary>
            /// Scans FieldInfos in order and returns the index of the first field whose Name
            /// matches exactly (ordinal, case-sensitive), or -1 if none does. For fields [X, Y],
            /// "Y" gives 1 and "y" gives -1. FieldInfos must be non-null.
            /// </summary>
            public int LookupField(string name)
            {
                for (int i = 0; (i < FieldInfos.Count); ++i)
                {
                    if (FieldInfos[i].Name == name)
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Variable and Array are structs, so a Pointer holds copies of them. Setting their
        /// properties through the Pointer leaves the originals unchanged, though an Array's Items
        /// array is shared by reference.
        /// </summary>
        private struct Pointer
        {
            public bool Local;
            public bool IsArray;
            public string Name;
            public Variable Variable;
            public int Offset;      // UDT
            public int Length;      // UDT
            public Array Array;
            public int Index;       // 0-based
        }

        /// <summary>
        /// Describes one declared parameter: by-reference or by-value, scalar or array, and its
        /// type.
        /// </summary>
        public struct Parameter
        {
            public bool IsRef { get; set; }
            public bool IsArray { get; set; }
            public VariableType VariableType { get; set; }
            public string UserDefinedType { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// FiberInfo below carries the same fields plus YieldPC.
        /// </summary>
        public struct FunctionInfo
        {
            public int Arity { get; set; }
            public List<Parameter> Parameters { get; set; }
            public Stack<Instruction> References { get; set; }
            public VariableType ReturnVariableType { get; set; }
            public int StartPC { get; set; }
        }


        public struct FiberInfo
        {
            public int Arity { get; set; }
            public List<Parameter> Parameters { get; set; }
            public Stack<Instruction> References { get; set; }
            public VariableType ReturnVariableType { get; set; }
            public int StartPC { get; set; }
            public int YieldPC { get; set; }
        }

        /// <summary>
        /// Runtime state of one fiber, keyed by name in fiberStates; StackFrame is copied on
        /// assignment, but its collections are shared.
        /// </summary>
        public struct FiberState
        {
            public State State { get; set; }
            public int PC { get; set; }
            public StackFrame StackFrame { get; set; }
            public List<string> RefBindings { get; set; }
        }

        /// <summary>
        /// Uses public fields rather than properties, so pCode and Value can be read and assigned
        /// directly.
        /// </summary>
        public struct Instruction
        {
            public pCode pCode;
            public Value Value;

            public Instruction(pCode pCode)
            {
                this.pCode = pCode;
                // Opcode-only instructions still carry a newly constructed Value rather than an
                // unassigned one.
                this.Value = new();
            }

            public Instruction(pCode pCode, double value)
            {
                this.pCode = pCode;
                this.Value = new(value);
            }

            public Instruction(pCode pCode, string value)
            {
                this.pCode = pCode;
                this.Value = new(value);
            }

            public Instruction(pCode pCode, Value value)
            {
                this.pCode = pCode;
                this.Value = value;
            }

            public Instruction(pCode pCode, Command command)
            {
                this.pCode = pCode;
                // The Command is stored as its numeric value, e.g. Command.Assert becomes 1.0, and
                // a Kernal listing casts Value.Real back to Command.
                this.Value = new((double)command);
            }

            /// <summary>
            /// The branches are tested top-down, and several codes would match more than one. Plain
            /// "Push" must come before the StartsWith("Push") test, and PushReservedVar is caught
            /// by the STL branch before the generic name branch. Reordering the tests changes the
            /// listing.
            /// </summary>
            public override string ToString()
            {
                var pCode = this.pCode.ToString();
                if (pCode == "Meta")
                {
                    // Meta lines render as a separator of 80 '=' characters, then a space, then
                    // the operand text.
                    return new string('=', 80) + " " + Value.String;
 
                }
                else if (pCode == "Kernal")
                {
                    // {pCode,-20} left-aligns the code name in a 20-character column, so "Kernal"
                    // is followed by 14 padding spaces and a space before the command name.
                    return $"{pCode,-20} {(Command)Value.Real}";

                }
                else if (pCode == "Push")
                {
                    // A Value whose Type differs from its default is shown as a quoted string;
                    // otherwise the Real is shown.
                    if (Value.Type != default)
                    {
                        return $"{pCode,-20} \"{Value.String}\"";
                    }
                    else
                    {
                        return $"{pCode,-20} {Value.Real}";
                    }
                }
                else if (pCode.StartsWith("STL") || pCode == "PushReservedVar")
                {
                    // Value.String must be non-null here, since ToUpper is called on it.
                    return $"{pCode,-20} {Value.String.ToUpper()}";
                }
                else if (pCode.StartsWith("Push") || pCode.StartsWith("Pop") || pCode.StartsWith("Free") || 
                         pCode == "Incr" || pCode == "Decr" || 
                         pCode.StartsWith("Dim") || pCode.StartsWith("ReDim") || 
                         pCode == "sxPointVar" || pCode == "sxPointArray" ||
                         pCode == "dxPointVar" || pCode == "dxPointArray" ||
                         pCode.StartsWith("Share") || pCode.StartsWith("Global") || 
                         pCode == "FnBegin" || pCode == "CoBegin" || 
                         pCode == "CoStart" || pCode == "CoYield" ||
                         pCode == "CoResume" || pCode == "CoPopRefs" ||
                         pCode == "CoDone")
                {
                    return $"{pCode,-20} {Value.String}";
                }
                else if (pCode == "sxPointOffset" || pCode == "sxPointLength" ||
                         pCode == "dxPointOffset" || pCode == "dxPointLength" ||
                         pCode == "Resolve" || pCode.StartsWith("Jump") || 
                         pCode == "Gosub" || pCode == "Restore" || 
                         pCode == "FnCall" || pCode == "Trap" ||
                         pCode == "Resume")
                {
                    // The cast truncates toward zero, so an operand of 12.7 lists as 12.
                    return $"{pCode,-20} {(int)Value.Real}";
                }
                else if (pCode == "Cast")
                {
                    return $"{pCode,-20} {(VariableType)Value.Real}";
                }
                else
                {
                    // Any code not matched above prints only its name, and its Value is ignored.
                    return $"{pCode}";
                }
            }
        }

        #endregion

        #endregion

        #region Methods

        #region Arrays

        /// <summary>
        /// Both ends are positions in items and inclusive. Any index outside 0..Length-1, or first
        /// &gt; last, raises BadSubscript, so an empty array always throws. For [3, 9, 4] with
        /// first 0 and last 2 the result is 9.
        /// </summary>
        private double arrayMax(Variable[] items, int first, int last)
        {
            if (first < 0 || first >= items.Length || last < 0 || last >= items.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            if (first > last)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            var max = items[first].Value.Real;
            for (var i = first + 1; i <= last; ++i)
            {
                if (items[i].Value.Real > max)
                {
                    max = items[i].Value.Real;
                }
            }

            return max;
        }

        /// <summary>
        /// Sums every element of Items whatever the array's shape. An empty array passes -1 as
        /// last, and arraySum rejects that with BadSubscript.
        /// </summary>
        public double ArraySum(string name)
        {
            arrLookup(name, out var array, false);

            if (!isReal(array.VariableType)) throw new BasicException(BasicError.TypeMismatch);

            return arraySum(array.Items, 0, array.Items.Length - 1);
        }

        /// <summary>
        /// first and last reach arraySum unchanged, so they are positions in Items (0 to Length-1),
        /// both inclusive, and only a vector is accepted.
        /// </summary>
        public double ArraySum(string name, int first, int last)
        {
            arrLookup(name, out var array, false);

            if (!isReal(array.VariableType))
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            if (!array.IsVector)
            {
                throw new BasicException(BasicError.ArrayNotVector);
            }

            return arraySum(array.Items, first, last);
        }

        /// <summary>
        /// Seeds the total with the first item instead of zero, which is why the range must be
        /// non-empty. For [2, 3, 5] with range 1..2 the result is 3 + 5 = 8.
        /// </summary>
        private double arraySum(Variable[] items, int first, int last)
        {
            if (first < 0 || first >= items.Length || last < 0 || last >= items.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            if (first > last)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            var sum = items[first].Value.Real;
            for (var i = first + 1; i <= last; ++i)
            {
                sum += items[i].Value.Real;
            }

            return sum;
        }

        /// <summary>
        /// Whole-array product, under the same type check and empty-array behaviour as ArraySum.
        /// </summary>
        public double ArrayProduct(string name)
        {
            arrLookup(name, out var array, false);

            if (!isReal(array.VariableType)) throw new BasicException(BasicError.TypeMismatch);

            return arrayProduct(array.Items, 0, array.Items.Length - 1);
        }

        public double ArrayProduct(string name, int first, int last)
        {
            arrLookup(name, out var array, false);

            if (!isReal(array.VariableType))
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            if (!array.IsVector)
            {
                throw new BasicException(BasicError.ArrayNotVector);
            }

            return arrayProduct(array.Items, first, last);
        }

        /// <summary>
        /// Seeded with the first item, so a one-element range returns that item. For [2, 3, 5] with
        /// range 1..2 the result is 15.
        /// </summary>
        private double arrayProduct(Variable[] items, int first, int last)
        {
            if (first < 0 || first >= items.Length || last < 0 || last >= items.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            if (first > last)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            var product = items[first].Value.Real;
            for (var i = first + 1; i <= last; ++i)
            {
                product *= items[i].Value.Real;
            }

            return product;
        }

        /// <summary>
        /// Whole-array mean, under the same type check and empty-array behaviour as ArraySum.
        /// </summary>
        public double ArrayAverage(string name)
        {
            arrLookup(name, out var array, false);

            if (!isReal(array.VariableType)) throw new BasicException(BasicError.TypeMismatch);

            return arrayAverage(array.Items, 0, array.Items.Length - 1);
        }

        public double ArrayAverage(string name, int first, int last)
        {
            arrLookup(name, out var array, false);

            if (!isReal(array.VariableType))
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            if (!array.IsVector)
            {
                throw new BasicException(BasicError.ArrayNotVector);
            }

            return arrayAverage(array.Items, first, last);
        }

        /// <summary>
        /// count ends at last - first + 1. For [2, 3, 5] over the whole array, the result is 10 /
        /// 3.
        /// </summary>
        private double arrayAverage(Variable[] items, int first, int last)
        {
            if (first < 0 || first >= items.Length || last < 0 || last >= items.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            if (first > last)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            var sum = items[first].Value.Real;
            var count = 1;
            for (var i = first + 1; i <= last; ++i)
            {
                sum += items[i].Value.Real;
                ++count;
            }

            return sum / count;
        }

        public double ArrayMedian(string name)
        {
            arrLookup(name, out var array, false);

            if (!isReal(array.VariableType)) throw new BasicException(BasicError.TypeMismatch);

            return arrayMedian(array.Items, 0, array.Items.Length - 1);
        }

        public double ArrayMedian(string name, int first, int last)
        {
            arrLookup(name, out var array, false);

            if (!isReal(array.VariableType))
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            if (!array.IsVector)
            {
                throw new BasicException(BasicError.ArrayNotVector);
            }

            return arrayMedian(array.Items, first, last);
        }

        /// <summary>
        /// Returns the middle value of the inclusive range, after the same range checks as the
        /// other helpers.
        /// </summary>
        private double arrayMedian(Variable[] items, int first, int last)
        {
            if (first < 0 || first >= items.Length || last < 0 || last >= items.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            if (first > last)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            // Sorts a clone so the caller's element order is untouched. Cloning a Variable[]
            // copies each struct, so reordering the clone does not move the originals.
            var item = (Variable[])items.Clone();

            // The median below relies on this call ordering the clone's elements between first and
            // last.
            sortArray(item, -1, first, last, false);

            var size = last - first + 1;

            // An odd-sized range takes its middle element: range 2..4 has size 3 and uses index 2
            // + 1 = 3. An even-sized range averages the two central elements: sorted [1, 2, 4, 7]
            // over 0..3 uses indexes 1 and 2, giving (2 + 4) / 2 = 3.
            if ((size % 2) == 1)
            {
                return item[first + size / 2].Value.Real;
            }
            else
            {
                return (item[first + size / 2 - 1].Value.Real + item[first + size / 2].Value.Real) / 2.0;
            }
        }

        public double ArrayVariance(string name)
        {
            arrLookup(name, out var array, false);

            if (!isReal(array.VariableType)) throw new BasicException(BasicError.TypeMismatch);

            return arrayVariance(array.Items, 0, array.Items.Length - 1);
        }

        public double ArrayVariance(string name, int first, int last)
        {
            arrLookup(name, out var array, false);

            if (!isReal(array.VariableType))
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            if (!array.IsVector)
            {
                throw new BasicException(BasicError.ArrayNotVector);
            }

            return arrayVariance(array.Items, first, last);
        }

        /// <summary>
        /// Two passes: first the mean, then the sum of squared deviations from it, divided by count
        /// - 1. For [2, 4, 6] the mean is 4, the squared deviations total 4 + 0 + 4 = 8, and the
        /// result is 8 / 2 = 4.
        /// </summary>
        private double arrayVariance(Variable[] items, int first, int last)
        {
            if (first < 0 || first >= items.Length || last < 0 || last >= items.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            if (first > last)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            var sum = items[first].Value.Real;
            var count = 1;
            for (var i = first + 1; i <= last; ++i)
            {
                sum += items[i].Value.Real;
                ++count;
            }

            var mean = sum / count;
            var variance = 0d;
            for (var i = first; i <= last; ++i)
            {
                var deviation = items[i].Value.Real - mean;
                variance += deviation * deviation;
            }

            // With a one-element range, count - 1 is 0 and the deviation sum is 0, so the double
            // division yields NaN.
            return variance / (count - 1);
        }

        /// <summary>
        /// Replaces each element of the vector with its softmax weight and returns the sum of the
        /// new values, which comes out near 1 for a non-empty array. A temperature of zero or less
        /// raises IllegalQuantity; larger temperatures flatten the weights.
        /// </summary>
        public double ArraySoftmax(string name, double temperature = 1.0)
        {
            arrLookup(name, out var array, false);

            if (!isReal(array.VariableType))
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            if (!array.IsVector)
            {
                throw new BasicException(BasicError.ArrayNotVector);
            }

            if (temperature <= 0.0)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            var items = array.Items;
            var size = items.Length;

            var exponents = new double[size];
            var total = 0.0;
            // The max of an empty array is taken as 0 instead of calling arrayMax, which would
            // throw. Both loops then do nothing, and 0 is returned.
            var max = size > 0 ? arrayMax(items, 0, size - 1) : 0.0;
            for (var i = 0; i < size; ++i)
            {
                // Subtracting the maximum keeps every exponent at or below 0, so Math.Exp cannot
                // overflow. The largest term is exp(0) = 1, so total is at least 1 and the
                // division below never divides by zero. For [1, 2] at temperature 1, the terms are
                // 0.368 and 1, total 1.368.
                exponents[i] = Math.Exp((items[i].Value.Real - max) / temperature);
                total += exponents[i];
            }

            var softmax = 0.0;
            for (var i = 0; i < size; ++i)
            {
                // Writes the weights back into array.Items: continuing [1, 2], the elements become
                // about 0.269 and 0.731, and softmax accumulates their sum.
                items[i].Value = new Value(exponents[i] / total);
                softmax += items[i].Value.Real;
            }

            return softmax;
        }

        #endregion

        #region Fibers

        /// <summary>
        /// True when name is a key in fibers, whether or not that fiber has a state entry yet.
        /// </summary>
        public bool IsFiber(string name)
        {
            return fibers.ContainsKey(name);
        }

        /// <summary>
        /// Raises UndeclaredFiber when the name is not in fibers, and NoFiber when it is declared
        /// but has no entry in fiberStates. Only State.Finished counts as done, so a Suspended or
        /// Running fiber returns false.
        /// </summary>
        public bool IsFiberDone(string name)
        {
            if (!fibers.TryGetValue(name, out var fiber))
            {
                throw new BasicException(BasicError.UndeclaredFiber);
            }

            if (!fiberStates.TryGetValue(name, out var state))
            {
                throw new BasicException(BasicError.NoFiber);
            }

            return state.State == State.Finished;
        }

        /// <summary>
        /// Accepts ids from 1 to timers.Length - 1, so entry 0 is never reachable here. With
        /// timers.Length 11, ids 1 to 10 are valid, and 0 or 11 raise IllegalQuantity.
        /// </summary>
        public bool IsTimerDone(int timerId)
        {
            if (timerId < 1 || timerId >= timers.Length)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            return timers[timerId].IsDone;
        }

        #endregion

        #endregion
    }
}
