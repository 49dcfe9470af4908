/*
 * Holds the whole runtime state of a BASIC interpreter applet and boots it. This covers program
 * text keyed by line number, variable and array tables, VM and call stacks, files, timers,
 * keyboard queues and error-trap fields. Either Constructor overload calls base.Constructor and
 * then boot(): init() allocates every table and installs built-ins, then hardReset() clears the
 * program and screen and, in boot mode, prints the banner. On each scheduling turn, Next() handles
 * a closed window, corrects focus, runs mainLoop and marks the process Running or Waiting. Other
 * members load and save programs in numbered or unnumbered format, parse line ranges, apply typed
 * line edits with syntax highlighting, and print errors without disturbing the running program's
 * text colors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Text.RegularExpressions;
using System.Timers;
using BrivoZo.DSL;
using BrivoZo.Exec;
using NAudio.Wave;
using OpenAI_API;
using OpenAI_API.Chat;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Drawing.Imaging;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        // ************************************************************
        // Constants
        // ************************************************************

        public const int WIDTH                  = 1280;              // Window width
        /// <summary>
        /// Together with WIDTH, this is the size initView hands to the view factory when it creates
        /// basicView; initWindow sets a separate 256 by 256 minimum window size.
        /// </summary>
        public const int HEIGHT                 =  800;              // Window height

        public const int TAB                    =     9;             // Tab
        /// <summary>
        /// Besides being a key code, loadProgram uses this value as the step between synthetic line
        /// numbers in unnumbered files, giving keys 10, 20, 30 and so on.
        /// </summary>
        public const int LINEFEED               =    10;             // Line feed
        public const int ENTER                  =    13;             // Enter
        /// <summary>
        /// hardReset draws its divider row with character code 141, the same value as this
        /// constant, written there as a literal.
        /// </summary>
        public const int LINE_BREAK             =   141;             // Soft break

        /// <summary>
        /// init stores this in errorHandler, so a freshly booted interpreter starts with no error
        /// trap installed.
        /// </summary>
        public const int TRAP_OFF               = -10000;            // Trap is off
        /// <summary>
        /// Being negative, this cannot collide with a real handler line number, which
        /// parseLineNumber limits to 0..65535.
        /// </summary>
        public const int TRAP_RESUME_NEXT       =     -1;            // Resume Next

        public const int MAX_ARRAY_SIZE         = 10000000;          // Maximum array size
        public const int MAX_DIMENSIONS         =        8;          // Maximum array dimensions

        /// <summary>
        /// files is allocated with MAX_FILES + 1 entries, so indices 0 through 80 inclusive are
        /// valid slots.
        /// </summary>
        public const int MAX_FILES              =       80;          // Maximum # of files open (0 = stdin, 1 = stdout)
        public const int MAX_DATABASES          =       20;          // Maximum # of databases open
        /// <summary>
        /// timers is allocated with MAX_TIMERS + 1 entries and ClearTimers fills only indices 1
        /// through 8, which leaves index 0 unused.
        /// </summary>
        public const int MAX_TIMERS             =        8;          // Maximum # of timers
        /// <summary>
        /// resetColors and defaultColors both use this as the standard ink, and the boot banner
        /// switches back to it after each colored fragment.
        /// </summary>
        public const uint TEXT_COLOR            = 0xffffffff;        // White

        // ************************************************************
        // Public fields
        // ************************************************************

        public bool HasPrint { get; set; }
        /// <summary>
        /// init sets this and HasPrint to true on every boot.
        /// </summary>
        public bool HasInput { get; set; }
        /// <summary>
        /// Copied from Program.HasOpenAI in init; when false, the three Chat objects and
        /// codeGenerationRules are never created and stay null.
        /// </summary>
        public bool HasOpenAI { get; set; }

        /// <summary>
        /// Read-only outside the class; Next() uses the backing isRunning flag to choose between
        /// the Running and Waiting process states.
        /// </summary>
        public bool IsProgramRunning
        {
            get
            {
                return isRunning;
            }
        }

        /// <summary>
        /// Unlike IsProgramRunning, this can be set from outside, so another component can pause
        /// execution by writing the backing isPaused field.
        /// </summary>
        public bool IsProgramPaused
        {
            get
            {
                return isPaused;
            }
            set
            {
                isPaused = value;
            }
        }

        /// <summary>
        /// Read and written by outside callers along with TakeStepInProgram; the two flags are only
        /// stored here and nothing in this class reads them back.
        /// </summary>
        public bool IsProgramSingleStepping
        {
            get
            {
                return isSingleStepping;
            }
            set
            {
                isSingleStepping = value;
            }
        }

        /// <summary>
        /// Writable from outside so another component can request a single step while
        /// IsProgramSingleStepping is set.
        /// </summary>
        public bool TakeStepInProgram
        {
            get
            {
                return takeStep;
            }
            set
            {
                takeStep = value;
            }
        }

        /// <summary>
        /// Returns the generator created in init with seed 0, so every boot yields the same
        /// sequence until something reseeds it.
        /// </summary>
        public Random RNG
        {
            get
            {
                return rng;
            }
        }

        /// <summary>
        /// Mirrors the seed value; init sets it to 0 to match the generator it creates.
        /// </summary>
        public int Seed
        {
            get
            {
                return seed;
            }
        }

        /// <summary>
        /// Starts as BasicError.None after init; together with ErrorLineNumber it describes the
        /// last recorded error.
        /// </summary>
        public BasicError Error
        {
            get
            {
                return error;
            }
        }

        public int ErrorLineNumber
        {
            get
            {
                return errorLineNumber;
            }
        }

        /// <summary>
        /// Writable from outside, so a caller can reset or adjust the milliseconds counted since
        /// the last time-quantum yield.
        /// </summary>
        public int ElapsedTime
        {
            get
            {
                return elapsedTime;
            }

            set
            {
                elapsedTime = value;
            }
        }

        /// <summary>
        /// Returns the live SortedList, not a snapshot, so any change a caller makes alters the
        /// program directly; it does not raise programChanged.
        /// </summary>
        public SortedList<int, string> Code
        {
            get
            {
                return program;
            }
        }

        /// <summary>
        /// Like Code, this exposes the interpreter's own dictionary, and whatever a caller adds or
        /// removes is seen by the running program.
        /// </summary>
        public Dictionary<string, Variable> Variables
        {
            get
            {
                return variables;
            }
        }

        /// <summary>
        /// Exposes the local-scope variable table that init allocates alongside the global one.
        /// </summary>
        public Dictionary<string, Variable> LocalVariables
        {
            get
            {
                return localVariables;
            }
        }

        /// <summary>
        /// Exposes the list of shared variable names that init allocates as an empty list.
        /// </summary>
        public List<string> SharedVariables
        {
            get
            {
                return sharedVariables;
            }
        }

        /// <summary>
        /// Exposes the global array table by reference, the same way Variables does for scalars.
        /// </summary>
        public Dictionary<string, Array> Arrays
        {
            get
            {
                return arrays;
            }
        }

        public Dictionary<string, Array> LocalArrays
        {
            get
            {
                return localArrays;
            }
        }

        public List<string> SharedArrays
        {
            get
            {
                return sharedArrays;
            }
        }

        /// <summary>
        /// The view is created in initView; init, hardReset and softReset all call into it, so it
        /// must be assigned before boot runs.
        /// </summary>
        public BasicView BasicView
        {
            get
            {
                return basicView;
            }
        }

        // ************************************************************
        // Private fields
        // ************************************************************

        private Scanner scanner                                 = null;
        /// <summary>
        /// prevToken and currToken hold the parser's look-behind and current token; hardReset puts
        /// both back to Token.None and drops the scanner.
        /// </summary>
        private Token prevToken                                 = Token.None;
        /// <summary>
        /// parseLineNumber and parseLineRange test this token and then advance it through
        /// GetNextToken.
        /// </summary>
        private Token currToken                                 = Token.None;

        /// <summary>
        /// Created first in init, because InstallVariables and InstallFunctions fill
        /// reservedVariables and standardFunctions through it.
        /// </summary>
        private BlitzFunctions blitzFunctions;
        /// <summary>
        /// Protected, so derived classes can set or read the stop request directly.
        /// </summary>
        protected bool ctrlC;                                           // STOP command or CTRL-C has been pressed
        protected bool breakOn;                                         // Break trapped

        /// <summary>
        /// True when the one-argument Constructor is used and false for the path overload;
        /// hardReset prints the startup banner only when it is true.
        /// </summary>
        private bool bootMode                                       = false;

        private bool directMode                                     = false;          // Expression is typed not via program line
        /// <summary>
        /// Both hardReset and softReset switch this back off.
        /// </summary>
        private bool monitorMode                                    = false;          // Print stack for debug purposes (legacy REPL)
        private bool done                                           = false;          // All execution done
        private bool isCompiling                                    = false;          // Compilation in progress
        private bool isRunning                                      = false;          // Program execution in progress
        private bool isTracing                                      = false;          // Tracing program execution in progress
        private bool isPaused                                       = false;          // Program execution paused
        private bool isSingleStepping                               = false;          // Program execution stepping single step
        private bool takeStep                                       = false;          // Program execution should take a step
        /// <summary>
        /// Set by the path Constructor only after loadProgram has succeeded; a missing or corrupt
        /// file throws first and leaves it false.
        /// </summary>
        private bool runFlag                                        = false;          // Command line call to directly run the program that was loaded
        private bool endFlag                                        = false;          // Program ends as current line ends
        private bool escFlag                                        = false;          // Program has pressed the ESC key to terminate loop

        /// <summary>
        /// Filled in init with one rank per binary operator token.
        /// </summary>
        private Dictionary<Token, int> precedences;

        private Random rng;
        private int seed;

        /// <summary>
        /// Starts as BasicError.None, and init resets it together with the line number and resume
        /// fields.
        /// </summary>
        private BasicError error                                    = BasicError.None;
        private int errorLineNumber                                 = 0;    // Bad line number
        private int resumeLast                                      = 0;    // Resume last line number
        private int resumeNext                                      = 0;    // Resume next line number
        /// <summary>
        /// Holds TRAP_OFF while no handler is installed; init assigns it explicitly because the
        /// field has no initializer.
        /// </summary>
        private int errorHandler;                                           // Error handler
        private bool inErrorHandler                                 = false;    // Executing the standard error handler

        // ************************************************************
        // Alarm, Input The, and Input Waiting
        // ************************************************************

        private bool  isSleeping                                     = false;
        /// <summary>
        /// Kept as a long, unlike most counters here, so it can hold a large time value.
        /// </summary>
        private long  alarm                                          = 0;
        /// <summary>
        /// Any of this flag, isSleeping, waitKey or nestWaitKey makes Next() put the process into
        /// the Waiting state.
        /// </summary>
        private bool  isInputWaiting                                 = false;

        // ************************************************************
        // Wait key
        // ************************************************************

        private bool waitKey                                         = false;
        /// <summary>
        /// softReset clears this and nestClearKeyboardBuffer so a reset program does not stay
        /// blocked waiting for a key.
        /// </summary>
        private bool nestWaitKey                                     = false;
        private bool nestClearKeyboardBuffer                         = false;

        // ************************************************************
        // VM scheduling
        // ************************************************************

        private int  elapsedTime                                     = 0;        // Elapsed time in ms since last time quantum yield
        private long quantumStart                                    = 0;        // Start of Next execution quanta
        private long quantumEnd                                      = 0;        // End of Next execution quanta

        // ************************************************************
        // MORE text
        // ************************************************************

        private bool moreText                                        = false;    // Paginate output

        /// <summary>
        /// Allocated in init; hardReset and softReset empty it and switch moreText off at the same
        /// time.
        /// </summary>
        private List<string> textToOutput;

        // ************************************************************
        // Line count to keep track of syntax highlighted leading edge
        // ************************************************************

        private int lineCount                                        = 0;

        // ************************************************************
        // Program text
        // ************************************************************

        private string programPath;                                          // Playground file path

        private SortedList<int, string> program;                             // Program code - line # is the key

        // ************************************************************
        // Nested programs
        // ************************************************************

        private Stack<string> nestedPrograms;

        // ************************************************************
        // Variable/constant slots
        // ************************************************************

        private Dictionary<string, Value> constants                 = null;
        /// <summary>
        /// Allocated in init before initConstants runs.
        /// </summary>
        private Dictionary<string, Value> slots;

        private Dictionary<string, Variable> variables;
        private Dictionary<string, Variable> localVariables;
        private List<string> sharedVariables;
        /// <summary>
        /// globalVariables and globalArrays are allocated empty in init along with the shared
        /// lists.
        /// </summary>
        private List<string> globalVariables;

        private Dictionary<string, Array> arrays;
        private Dictionary<string, Array> localArrays;
        private List<string> sharedArrays;
        private List<string> globalArrays;

        // ************************************************************
        // Call stack
        // ************************************************************

        private Stack<StackFrame> stackFrames;

        // ************************************************************
        // Built-in variables/functions
        // ************************************************************

        private Dictionary<string, VariableDelegate> reservedVariables;
        /// <summary>
        /// Starts empty in init and is filled by blitzFunctions.InstallFunctions, which init calls
        /// right after allocating it.
        /// </summary>
        private Dictionary<string, FunctionDelegate> standardFunctions;

        // ************************************************************
        // Inline If/Then/Else and inline call to function
        // ************************************************************

        private bool inlineIf                                       = false;
        /// <summary>
        /// An int rather than a bool, so it can record a nesting depth instead of just on or off.
        /// </summary>
        private int  inFunction                                    = 0;

        // ************************************************************
        // Data(), Input, Input$, and Print Values
        // ************************************************************

        private Stack<Value> inputStack = new Stack<Value>();

        // ************************************************************
        // Indirect Pointers
        // ************************************************************

        private Stack<Pointer> pointerStack = new Stack<Pointer>();

        // ************************************************************
        // Files, Databases, Timers
        // ************************************************************

        private FileInfo[] files;
        private Database[] databases;
        /// <summary>
        /// Holds the last key code; GetLastKey returns it, and ClearKeyboardBuffer resets it to 0
        /// along with the queue.
        /// </summary>
        private int        kbd                                                              = 0;
        private Queue<int> keyboardBuffer;
        /// <summary>
        /// Derived from LVAR_TYPE: 15 in legacy mode and 16 in modern mode, set by init,
        /// switchToLegacy and switchToModern.
        /// </summary>
        private int        zone;
        private Queue<int> mouseWheelBuffer;
        private Stack<int> pcStack;
        /// <summary>
        /// Its entries stay null after init until ClearTimers replaces indices 1..MAX_TIMERS with
        /// fresh TimerInfo objects; softReset calls ClearTimers, init does not.
        /// </summary>
        private TimerInfo[] timers;                                                                                           // NOTE: index 0 not used
        private PriorityQueue<TimerSchedule> timerQueue;

        // ************************************************************
        // Basic view
        // ************************************************************

        private BasicView basicView                                                         = null;

        /// <summary>
        /// The saved text attributes are written by saveColors and defaultColors and applied by
        /// restoreColors, so they always hold the last saved or default state.
        /// </summary>
        private uint savedInk                                                               = 0;
        private uint savedHighlight                                                         = 0;
        private bool savedBlink                                                             = false;
        private bool savedBold                                                              = false;
        private bool savedUnderline                                                         = false;
        /// <summary>
        /// Zero disables the feature; when it is positive, lineEdit prints a prompt for the next
        /// line number after each edit, and deleting a line sets it back to 0.
        /// </summary>
        private int  autoIncrement                                                          = 0;

        // ************************************************************
        // Syntax highlighter
        // ************************************************************

        private SyntaxHighlighter syntaxHighlighter                                         = null;

        // ************************************************************
        // Playground editor
        // ************************************************************

        private string editorProgramPath;

        // ************************************************************
        // Chatbot
        // ************************************************************

        private Chat chat;
        /// <summary>
        /// chat, chatbot and code are three separate sessions created only when HasOpenAI is true.
        /// </summary>
        private Chat chatbot;
        private Chat code;
        /// <summary>
        /// Read from CodeGenerationRules.txt under Program.AssetsPath at init time, one array entry
        /// per line.
        /// </summary>
        private string[] codeGenerationRules;

        // ************************************************************
        // Mode selection
        // ************************************************************

        private bool modernMode                                                             = false;
        private bool declareAll                                                             = false;
        private bool declareArrays                                                          = false;

        /// <summary>
        /// renumberOperation puts this value into the tuple it returns, so it must name the line
        /// whose label is being parsed.
        /// </summary>
        private int currLineNumber                                                          = 0;
        /// <summary>
        /// Despite its comment, this offset is the value printError treats as one-based, with 0
        /// meaning the whole line.
        /// </summary>
        private int currLinePosition                                                        = 0;    // Error offset to character on line where error occured

        // ************************************************************
        // Intermediate instructions - Main list and its navigation stack
        // ************************************************************

        private List<Instruction> instructions;
        /// <summary>
        /// Each entry pairs two ints, used as navigation breadcrumbs into the instruction list.
        /// </summary>
        private List<Tuple<int, int>> breadCrumbs;
        /// <summary>
        /// Maps a name to an int position, which suits jump targets in the instruction list.
        /// </summary>
        private Dictionary<string, int> targets;

        // ************************************************************
        // Restore points
        // ************************************************************

        Dictionary<string, int> restorePoints;

        // ************************************************************
        // Virtual machine stack
        // ************************************************************

        private Stack<Value> vmStack;
        /// <summary>
        /// variableStack and arrayStack hold Variable and Array references next to the value stack
        /// vmStack.
        /// </summary>
        private Stack<Variable> variableStack;
        private Stack<Array> arrayStack;
        /// <summary>
        /// A plain stack of ints, one per pending return position.
        /// </summary>
        private Stack<int> gosubStack;

        // ************************************************************
        // Link analysis
        // ************************************************************

        private int linkCount;

        // ************************************************************
        // Blocks
        // ************************************************************

        private Stack<Tuple<Block, int>> blocks;

        // ************************************************************
        // Data bucket
        // ************************************************************

        private List<Value> dataBucket;

        // ************************************************************
        // User-defined types and functions
        // ************************************************************

        private Dictionary<string, TypeInfo> types;
        /// <summary>
        /// Maps a name to its FunctionInfo; functionCallStack tracks int positions for nested
        /// calls.
        /// </summary>
        private Dictionary<string, FunctionInfo> functions;
        private Stack<int> functionCallStack;

        private string currFunction;
        private VariableType currVariableType;
        private bool isFiber;
        private bool isShareAllowed;

        private Dictionary<string, FiberInfo> fibers;
        private Dictionary<string, FiberState> fiberStates;

        // ************************************************************
        // Compiler intermediates
        // ************************************************************

        private bool gIsUserDefinedType;
        private string gUserDefinedType;
        private TypeInfo gTypeInfo;

        // ************************************************************
        // Basic type runtime representation
        // ************************************************************

        private const int LVAR_NAME                                                    = 31;
        private const int LVAR_TYPE                                                    = 15;
        private const int LVAR_VALUE                                                   = 80;

        // ************************************************************
        // Name of file to hold current screen and code image generated
        // ************************************************************

        public const string IMAGE_GENERATOR_FILENAME                                   = "---ImageGenerated---.png";

        // ************************************************************
        // Commands
        // ************************************************************

        private command[] commands;

        // ************************************************************
        // Databases and Timers
        // ************************************************************

        private int selectedDatabase;
        /// <summary>
        /// Along with selectedDatabase, this records which database and timer slot the current
        /// command works on.
        /// </summary>
        private int selectedTimer;

        // ************************************************************
        // Image Generator
        // ************************************************************

        private int generateBitmapId;
        /// <summary>
        /// gx1 and gy1 are integer coordinates kept next to generateBitmapId for the image
        /// generator.
        /// </summary>
        private int gx1;
        private int gy1;

        // ************************************************************
        // Program counter
        // ************************************************************

        private int pc = 0;
        /// <summary>
        /// Keeps an earlier program counter value beside pc.
        /// </summary>
        private int lastPC = 0;

        // ************************************************************
        // VM stack count
        // ************************************************************

        private int lastStackCount = 0;

        // ************************************************************
        // Data index pointer
        // ************************************************************

        private int dataIndex = 0;

        /// <summary>
        /// A separate flag from isTracing, starting off.
        /// </summary>
        private bool tron = false;

        // ************************************************************
        // Indirect pointers
        // ************************************************************

        private Pointer sx;
        /// <summary>
        /// sx and dx are two Pointer slots kept beside pointerStack.
        /// </summary>
        private Pointer dx;

        // ************************************************************
        // Constructors
        // ************************************************************

        public BasicInterpreter(Sandbox sandbox, int id) : base(sandbox, id)
        {

        }

        // ************************************************************
        // Inspect
        // ************************************************************

        public override string Inspect()
        {
            // Returns a fixed label rather than any state, so every instance inspects the same.
            return "BasicInterpreter";
        }

        // ************************************************************
        // Constructor methods
        // ************************************************************

        public void Constructor(string arguments)
        {
            // Take arguments
            base.Constructor(arguments);

            // Set constructor args
            bootMode = true;

            // Boot
            boot();
        }

        /// <summary>
        /// This path overload boots without the banner, because bootMode is false, then loads the
        /// given file; an empty path boots an empty interpreter.
        /// </summary>
        public void Constructor(string path, string arguments)
        {
            // Take arguments
            base.Constructor(arguments);

            // Set constructor args
            bootMode = false;

            // Boot
            boot();

            // Load explicitely if one is given
            if (path != "")
            {
                // Passes chdir true so the process directory moves to the program's folder, and
                // print false so no "Loaded" message appears under a fresh screen.
                loadProgram(path, true, false);
                // Set only after loadProgram returns; any load failure throws before this point.
                runFlag = true;
            }
        }

        /// <summary>
        /// The name set here becomes the window title prefix in initWindow, for example
        /// "BasicInterpreter 3" for id 3.
        /// </summary>
        protected override void setLiquidClass()
        {
            name = "BasicInterpreter";
        }

        /// <summary>
        /// Sizes the view from WIDTH and HEIGHT and hands it to the platform object factory; view
        /// then receives the ObjectPool's copy of basicView, cast to View.
        /// </summary>
        protected override void initView()
        {
            int width = WIDTH;
            int height = HEIGHT;

            // Create view
            // Use platform-specific object factories
            basicView = sandbox.ObjectFactory.NewBasicView(width, height, thisId);

            // Serialize
            view = sandbox.ObjectPool.Copy(basicView) as View;
        }

        /// <summary>
        /// Builds the window around basicView with no kit or window flags, sets a minimum size,
        /// opens it and subscribes to windowStateChanged before giving keyboard focus to the text
        /// map.
        /// </summary>
        protected override void initWindow()
        {
            WindowKitBitFlag kitFlags = WindowKitBitFlag.None;
            WindowBitFlag windowFlags = WindowBitFlag.None;

            // Create window showing contents of this view
            window = sandbox.ObjectFactory.NewWindow(name + $" {thisId}", basicView, kitFlags, windowFlags, thisId);
            window.SetMinSize(256, 256);
            open();

            SubscribeEvent(window, "windowStateChanged");

            // Set default focus
            sandbox.Focus = basicView.Textmap;
        }

        /// <summary>
        /// init must run first: hardReset clears program, textToOutput and stackFrames and
        /// broadcasts programChanged, all of which init allocates or registers, so the reverse
        /// order would fail on null fields.
        /// </summary>
        private void boot()
        {
            // Boot Initialize BASIC
            init();

            // Hard Reset kernel
            hardReset();
        }

        // ************************************************************
        // Initialize BASIC
        // ************************************************************

        private void init()
        {
            // Must exist before InstallVariables and InstallFunctions run, and those need
            // reservedVariables and standardFunctions allocated first, which this method does just
            // before calling them.
            blitzFunctions = new BlitzFunctions(this);

            // Ranks binary operator tokens from Xor at 1 to Power at 11; all six comparisons share
            // 4, and Multiply and Divide share 9, above IntegerDivide 8, Modulus 7 and
            // Add/Subtract 6.
            precedences = new Dictionary<Token, int>
            {
                {Token.Xor,                 1},
                {Token.Or,                  2},
                {Token.And,                 3},
                {Token.Equal,               4},
                {Token.NotEqual,            4},
                {Token.Less,                4},
                {Token.Greater,             4},
                {Token.LessEqual,           4},
                {Token.GreaterEqual,        4},
                {Token.ShiftLeft,           5},
                {Token.ShiftRight,          5},
                {Token.Add,                 6},
                {Token.Subtract,            6},
                {Token.Modulus,             7},
                {Token.IntegerDivide,       8},
                {Token.Multiply,            9},
                {Token.Divide,              9},
                {Token.Power,               11},
            };

            // A fixed seed of 0 makes random sequences repeat identically after every boot unless
            // the program reseeds.
            rng = new Random(0);
            seed = 0;

            error = BasicError.None;
            errorLineNumber = 0;
            resumeLast = 0;
            resumeNext = 0;
            // errorHandler has no field initializer, so this is what puts it in the no-trap state.
            errorHandler = TRAP_OFF;
            inErrorHandler = false;

            textToOutput = new List<string>();

            programPath = "";

            program = new SortedList<int, string>();

            nestedPrograms = new Stack<string>();

            slots = new Dictionary<string, Value>();
            variables = new Dictionary<string, Variable>();
            localVariables = new Dictionary<string, Variable>();
            sharedVariables = new List<string>();
            globalVariables = new List<string>();
            arrays = new Dictionary<string, Array>();
            localArrays = new Dictionary<string, Array>();
            sharedArrays = new List<string>();
            globalArrays = new List<string>();
            initConstants();

            stackFrames = new Stack<StackFrame>();
            reservedVariables = new Dictionary<string, VariableDelegate>();
            standardFunctions = new Dictionary<string, FunctionDelegate>();

            blitzFunctions.InstallVariables();
            blitzFunctions.InstallFunctions();

            // One extra entry so index MAX_FILES itself is usable; slots 0 and 1 are described as
            // stdin and stdout.
            files = new FileInfo[MAX_FILES + 1];
            databases = new Database[MAX_DATABASES + 1];

            kbd = 0;
            keyboardBuffer = new Queue<int>();
            // Same zone as switchToLegacy, so a fresh boot behaves as legacy mode until
            // loadProgram chooses otherwise.
            zone = LVAR_TYPE;
            mouseWheelBuffer = new Queue<int>();
            pcStack = new Stack<int>();

            // Sized MAX_TIMERS + 1 so timer numbers 1..MAX_TIMERS index directly; the entries stay
            // null until ClearTimers fills them.
            timers = new TimerInfo[MAX_TIMERS + 1];
            timerQueue = new PriorityQueue<TimerSchedule>();

            // One highlighter, switched to BASIC rules, serves both the line editor and listing
            // output.
            syntaxHighlighter = sandbox.ObjectFactory.NewSyntaxHighlighter(thisId);
            syntaxHighlighter.UseBASIC();

            editorProgramPath = "";

            HasPrint = true;
            HasInput = true;
            // Decided once at boot; changing Program.HasOpenAI later does not create the chat
            // objects.
            HasOpenAI = Program.HasOpenAI;

            // When enabled, File.ReadAllLines throws if the rules file is missing, so boot needs
            // CodeGenerationRules.txt under Program.AssetsPath.
            if (HasOpenAI)
            {
                chat = sandbox.ObjectFactory.NewChat(thisId);
                chatbot = sandbox.ObjectFactory.NewChat(thisId);
                code = sandbox.ObjectFactory.NewChat(thisId);

                codeGenerationRules = File.ReadAllLines(Program.AssetsPath + "CodeGenerationRules.txt");
            }

            // Registered here, before hardReset runs, because hardReset broadcasts programChanged
            // right after clearing the program.
            RegisterEvent("programChanged");
            RegisterEvent("clearVariables");

            // Called at the end of init, after the interpreter state and events exist.
            basicView.RunDebugger();
        }

        private void hardReset()
        {
            // Dropping the scanner and resetting both tokens means no half-parsed statement
            // survives a hard reset.
            scanner = null;
            prevToken = Token.None;
            currToken = Token.None;

            // Clear the program
            program.Clear();

            // Notify interested subscribes, e.g. Debugger
            BroadcastEvent("programChanged", "");
            // After the program is emptied, hardReset also clears variables, open files, databases
            // and stack frames, so no runtime state is left.
            clearVariables();
            clearFiles();
            clearDatabases();
            stackFrames.Clear();

            // Unlike softReset, hardReset does not stop a running program or clear timers and
            // input buffers; it wipes the program, variables, files, databases and frames.
            monitorMode = false;

            // Clear program import setting
            autoIncrement = 0;

            // Clear pagination
            moreText = false;
            textToOutput.Clear();

            // Reset line count
            lineCount = 0;

            // Clear screen
            basicView.ClearAll();

            // The order matters: defaultColors writes the default values into the saved fields,
            // and resetColors then applies the same defaults to the view.
            resetBorderBackgroundColors();
            defaultColors();
            resetColors();

            basicView.TextResetTileset();

            // Boot message
            if (bootMode)
            {
                // Total system memory
                ulong memory = new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory;

                // The banner is printed only in boot mode, so the path Constructor starts on a
                // blank screen.
                basicView.TextInk(0xff00ff00);
                basicView.TextPrintLine();
                basicView.TextPrintCenter("**** Liquid BASIC 2025 ****");
                basicView.TextPrintLine();
                basicView.TextPrintLine();

                // Combines total physical memory, formatted by Util.FormatMemory, with a fixed
                // line-capacity text; " Copilot" is appended only when OpenAI support is on.
                string s = Util.FormatMemory((long)memory) + " RAM system  65536 BASIC lines available";
                if (Program.HasOpenAI)
                {
                    s += "  Copilot";
                }

                basicView.TextInk(TEXT_COLOR);
                basicView.TextPrintCenter(s);
                basicView.TextPrintLine();
                basicView.TextPrintLine();

                s = "Enter HELP for help or press  CTRL  and  F12  keys together for Menu";
                // s is built to match the pieces printed below character for character, 68
                // characters in all; with 100 columns the start would be (100 - 68) / 2 = 16,
                // which centers the mixed-color line.
                int s_length = s.Length;
                int start_x = (basicView.Columns - s_length) / 2;
                // A negative start is possible if Columns is under 68, because the subtraction is
                // not clamped.
                basicView.TextLocateX(start_x);

                basicView.TextInk(TEXT_COLOR);
                basicView.TextPrint("Enter ", false);
                basicView.TextInk(0xff00ffff);
                basicView.TextPrint("HELP", false);
                basicView.TextInk(TEXT_COLOR);
                basicView.TextPrint(" for help or press ", false);
                basicView.TextHighlight(0xff000000);
                basicView.TextPrint(" CTRL ", false);
                basicView.TextHighlight(0x00000000);
                basicView.TextPrint(" and ", false);
                basicView.TextHighlight(0xff000000);
                basicView.TextPrint(" F12 ", false);
                basicView.TextHighlight(0x00000000);
                basicView.TextPrintLine(" keys together for Menu", false);

                basicView.TextInk(0xff0080ff);
                // Fills one full row, Columns characters wide, with character code 141 in this ink
                // as a divider before "Ready.".
                basicView.TextPrint("".PadLeft(basicView.Columns, (char)141), false);
                basicView.TextInk(TEXT_COLOR);

                basicView.TextPrintLine("Ready.", false);
            }
        }

        /// <summary>
        /// Keeps the program text and variables but stops execution and clears nested programs,
        /// input state, key and wheel buffers, timers, pagination, sprites, sounds and voice before
        /// printing "Ready." again.
        /// </summary>
        private void softReset()
        {
            // Hide debugger if showing
            basicView.HideDebugger();

            // Stop program execution if its running
            if (isRunning)
            {
                // Runs before the buffers and timers are cleared, so the program has stopped
                // before its inputs are taken away.
                stopProgram(true);
            }

            // Clear the nested programs stack
            nestedPrograms.Clear();

            // Clear input state
            basicView.TextResetInputState();

            // Clear keyboard buffer
            ClearKeyboardBuffer();

            // Clear mouse wheel buffer
            ClearMouseWheelBuffer();

            // Clear timers, if any
            ClearTimers();

            // Clear monitor mode
            monitorMode = false;

            // Clear program import setting
            autoIncrement = 0;

            // Clear pagination
            moreText = false;
            // Clearing these along with moreText drops any paginated output still waiting to be
            // shown.
            textToOutput.Clear();

            // Clear LINEFEED/ENTER line count
            lineCount = 0;

            // Both nested key-wait flags are cleared so Next() does not keep the process Waiting
            // after the reset.
            nestWaitKey = false;
            nestClearKeyboardBuffer = false;

            // Clear screen
            basicView.ClearScreen();

            // Hide sprites
            basicView.HideSprites();

            // Stop sounds
            basicView.StopSounds();

            // Clear voice
            basicView.ClearVoice();

            // Same three-step color reset as hardReset: border and background, saved defaults,
            // then the applied defaults.
            resetBorderBackgroundColors();
            defaultColors();
            resetColors();

            basicView.TextResetTileset();

            // Clear the text area
            basicView.TextCls();

            // Reset the cursor position
            basicView.TextResetCursor();

            // Print ready
            basicView.TextPrintLine();
            basicView.TextPrintLine("Ready.", false);
        }

        // ************************************************************
        // Context switch
        // ************************************************************

        public override void Next()
        {
            // ************************************************************
            // If user closed BASIC window then terminate the process
            // ************************************************************

            if (window.IsClosed)
            {
                // Do not stall any briefly opened dialogs
                RunMessagePump();

                // Terminate the interpreter process
                stack[0] = 0;
                // Writes 0 into slot 0 of the process stack and advances SP before marking the
                // process Finished; the return skips mainLoop and base.Next for this turn.
                PCB.SP++;
                SetState(ProcessState.Finished);

                return;
            }

            // Ensure correct focus
            if (belongsTo())
            {
                // If the editor is visible, edit mode is active
                if (basicView.EditMode && basicView.CodeEditor.IsVisible)
                {
                    sandbox.Focus = basicView.CodeEditor;
                }

                // If the focus is wrong (e.g. exited the IDE using alt-tab)
                // set the right focus
                else
                {
                    // c is null when the focus is not a Control; in that case, or when the focus
                    // is the view itself, focus returns to the text map.
                    Control c = sandbox.Focus as Control;

                    // Both sides are cast to object so the test compares references rather than
                    // any overloaded equality.
                    if ((object)sandbox.Focus == (object)basicView || c is null)
                    {
                        sandbox.Focus = basicView.Textmap;
                    }
                }
            }

            // Main program loop
            mainLoop();

            // Adjust running state
            if (!isRunning || isSleeping || isInputWaiting || waitKey || nestWaitKey)
            {
                // Runs after mainLoop: the process waits when the program is not running or is
                // blocked on sleep, input or a key wait. IsRunning is the process state, isRunning
                // the BASIC program flag.
                if (IsRunning)
                {
                    SetState(ProcessState.Waiting);
                }
            }
            else
            {
                // Changes state only when it differs, so no redundant SetState calls happen on
                // every turn.
                if (!IsRunning)
                {
                    SetState(ProcessState.Running);
                }
            }

            // Call superclass' method
            base.Next();
        }

        // ************************************************************
        // Keyboard
        // ************************************************************

        public void ClearKeyboardBuffer()
        {
            // Resets the last-key value as well as the queue, so GetLastKey returns 0 afterwards.
            kbd = 0;
            keyboardBuffer.Clear();
        }

        /// <summary>
        /// Returns 0 for an empty buffer, so 0 means "no key" to callers; otherwise it removes and
        /// returns the oldest key.
        /// </summary>
        public int GetKey()
        {
            if (keyboardBuffer.Count == 0)
            {
                return 0;
            }

            return keyboardBuffer.Dequeue();

        }

        /// <summary>
        /// Same empty-buffer result of 0 as GetKey, but the key is left in the queue.
        /// </summary>
        public int PeekKey()
        {
            if (keyboardBuffer.Count == 0)
            {
                return 0;
            }

            return keyboardBuffer.Peek();
        }

        /// <summary>
        /// Reads kbd, which is separate from the queue; GetKey and PeekKey never change it.
        /// </summary>
        public int GetLastKey()
        {
            // Get last key pressed
            return kbd;
        }

        // ************************************************************
        // Mouse Wheel
        // ************************************************************

        public void ClearMouseWheelBuffer()
        {
            mouseWheelBuffer.Clear();
        }

        /// <summary>
        /// Returns 0 when no wheel event is queued; otherwise it removes and returns the oldest
        /// one.
        /// </summary>
        public int GetMouseWheel()
        {
            if (mouseWheelBuffer.Count == 0)
            {
                return 0;
            }

            return mouseWheelBuffer.Dequeue();
        }

        // ************************************************************
        // Timers
        // ************************************************************

        public void ClearTimers()
        {
            // Starts at 1 because slot 0 is never used; each slot gets a new TimerInfo marked
            // undefined, unlocked and done, with zero PC, delay and iterations.
            for (int i = 1; i <= MAX_TIMERS; i++)
            {
                timers[i] = new TimerInfo
                {
                    IsDefined = false,
                    IsLocked = false,
                    IsDone = true,
                    PC = 0,
                    Delay = 0,
                    Iterations = 0
                };
            }
            // The scheduling queue is emptied as well, so no pending timer can fire into a slot
            // that was just reset.
            timerQueue.Clear();
        }

        // ************************************************************
        // Mode switching
        // ************************************************************

        private void switchToLegacy()
        {
            // Legacy mode drops every declaration requirement and puts zone back to LVAR_TYPE
            // (15).
            modernMode = false;
            declareAll = false;
            declareArrays = false;
            zone = LVAR_TYPE;
        }

        /// <summary>
        /// Modern mode requires arrays to be declared but not all variables, and moves zone to
        /// LVAR_TYPE + 1 (16).
        /// </summary>
        private void switchToModern()
        {
            modernMode = true;
            declareAll = false;
            declareArrays = true;
            zone = LVAR_TYPE + 1;
        }

        // ************************************************************
        // Fade-in and fade-out editor
        // ************************************************************

        private void fadeIn()
        {
            // fadeIn and fadeOut act only in edit mode; otherwise the editor's visibility is left
            // alone.
            if (basicView.EditMode)
            {
                basicView.ShowEditor();
            }
        }

        private void fadeOut()
        {
            if (basicView.EditMode)
            {
                basicView.HideEditor();
            }
        }

        // ************************************************************
        // Screen, border, and background color related
        // ************************************************************

        private void resetBorderBackgroundColors()
        {
            basicView.ResetBorderBackgroundColors();
        }

        /// <summary>
        /// Changes only the saved attributes (and turns auto scroll on), not what is currently
        /// drawn, so a later restoreColors applies the defaults.
        /// </summary>
        private void defaultColors()
        {
            // Text color
            savedInk = TEXT_COLOR;
            savedHighlight = 0x00000000;
            savedBlink = false;
            savedBold = false;
            savedUnderline = false;

            // Auto scroll
            basicView.TextAutoScroll(true);
        }

        /// <summary>
        /// Applies the default attributes to the view immediately without touching the saved
        /// copies.
        /// </summary>
        private void resetColors()
        {
            // Text color
            basicView.TextInk(TEXT_COLOR);
            basicView.TextHighlight(0x00000000);
            basicView.TextBlink(false);
            basicView.TextBold(false);
            basicView.TextUnderline(false);
        }

        /// <summary>
        /// Captures all five current view attributes so restoreColors can put them back exactly.
        /// </summary>
        private void saveColors()
        {
            savedInk = basicView.TextmapInk;
            savedHighlight = basicView.TextmapHighlight;
            savedBlink = basicView.IsBlink;
            savedBold = basicView.IsBold;
            savedUnderline = basicView.IsUnderline;
        }

        /// <summary>
        /// Applies whatever the saved fields hold: either the last saveColors snapshot or the
        /// defaults from defaultColors.
        /// </summary>
        private void restoreColors()
        {
            basicView.TextInk(savedInk);
            basicView.TextHighlight(savedHighlight);
            basicView.TextBlink(savedBlink);
            basicView.TextBold(savedBold);
            basicView.TextUnderline(savedUnderline);
        }

        // ************************************************************
        // Print warning, print error, print fatal error
        // ************************************************************

        private void printWarning(string text)
        {
            // Colors are snapshotted only while a program runs; otherwise restoreColors reapplies
            // the previous snapshot or the defaults, so a stopped session returns to those.
            if (isRunning)
            {
                // Save text color at call time
                saveColors();
            }

            // White back error message using yellow
            resetColors();
            basicView.TextNewLine();
            basicView.TextInk(0xff00ffff);
            basicView.TextPrintLine(text, false);

            // Restore text color at call time
            restoreColors();
        }

        /// <summary>
        /// Same save, reset, print and restore pattern as printWarning, with a different ink for
        /// the message.
        /// </summary>
        private void printError(string text)
        {
            if (isRunning)
            {
                // Save text color at call time
                saveColors();
            }

            // White back error message using red
            resetColors();
            basicView.TextNewLine();
            basicView.TextInk(0xff0000ff);
            basicView.TextPrintLine(text, false);

            // Restore text color at call time
            restoreColors();
        }

        /// <summary>
        /// The offending line is printed with the error highlight starting at a one-based position.
        /// linePosition must not exceed line.Length + 1, or Substring throws.
        /// </summary>
        private void printError(int lineNumber, string line, int linePosition)
        {
            if (isRunning)
            {
                // Save text color at call time
                saveColors();
            }

            resetColors();

            // Show error message and code that triggered the error
            basicView.TextNewLine();
            basicView.TextInk(0xff288cdc);
            basicView.TextPrint($"{lineNumber:D5} ", false);
            basicView.TextInk(TEXT_COLOR);

            // Sometimes the error position is not at word boundary, in that case show whole line highlighted
            if (linePosition > 0)
            {
                // For "PRINT X+" with position 7, pre is "PRINT " and post is "X+", so
                // highlighting starts at the seventh character.
                string pre = line.Substring(0, linePosition - 1);
                string post = line.Substring(linePosition - 1);

                basicView.TextPrint(pre, true);

                basicView.TextHighlight(0xff0000ff);
                basicView.TextPrintLine(post, true);
            }
            else
            {
                // A position of 0 or less highlights the whole line, covering errors that do not
                // fall on a word boundary.
                basicView.TextHighlight(0xff0000ff);
                basicView.TextPrintLine(line, true);
            }

            // Restore text color at call time
            restoreColors();
        }

        /// <summary>
        /// Used for unexpected exceptions: prints a blinking centered title, then the exception
        /// message and stack trace, with the same color save and restore as the other print
        /// helpers.
        /// </summary>
        private void printFatalError(Exception ex)
        {
            if (isRunning)
            {
                // Save text color at call time
                saveColors();
            }

            // White back error message using red
            resetColors();
            basicView.TextNewLine();
            basicView.TextBlink(true);
            basicView.TextPrintLine();
            basicView.TextPrintCenter("Guru Meditation Error!", 0xff0000ee);
            basicView.TextPrintLine();
            basicView.TextBlink(false);
            basicView.TextPrintLine();
            basicView.TextPrintLine(ex.Message, false);
            basicView.TextPrintLine(ex.StackTrace, false);
            basicView.TextPrintLine();

            // Restore text color at call time
            restoreColors();
        }

        // ************************************************************
        // Program file methods
        // ************************************************************

        private void printSyntaxHighlightLine(SyntaxHighlighter syntaxHighlighter, int lineNumber, string statement, int startHighlight = -1, int endHighlight = -1)
        {
            // A line number of -1 skips printing the optional line number
            if (lineNumber != -1)
            {
                // Line numbers print zero-padded to five digits, matching printError's format.
                basicView.TextInk(0xff288cdc);
                basicView.TextPrint($"{lineNumber:D5} ", false);
            }

            // An empty statement skips highlighting, so only the optional number prints; Highlight
            // is called with an inclusive end index of length - 1.
            int statement_length = statement.Length;
            if (statement_length > 0)
            {
                syntaxHighlighter.Highlight(statement, 0, statement_length - 1, out bool[] uppers, out uint[] inks);
                for (int i = 0; i < statement_length; i++)
                {
                    char c = statement[i];
                    // The highlighter decides per character whether to uppercase, which shows
                    // keywords in capitals without changing the stored text.
                    if (uppers[i])
                    {
                        c = char.ToUpper(c);
                    }

                    basicView.TextInk(inks[i]);
                    // The range is inclusive at both ends; with the default -1 and -1, i <= -1
                    // never holds for any index, so nothing is highlighted.
                    if (i >= startHighlight && i <= endHighlight)
                    {
                        basicView.TextHighlight(0xc0000000);
                    }
                    else
                    {
                        basicView.TextHighlight(0x00000000);
                    }
                    basicView.TextPrint(c, true);
                }
            }
        }

        /// <summary>
        /// Same per-character coloring as printSyntaxHighlightLine, but it writes through ViewInk,
        /// ViewHighlight and TPrint instead of the Text* calls.
        /// </summary>
        private void printSyntaxHighlightLineTilemap(SyntaxHighlighter syntaxHighlighter, int lineNumber, string statement, int startHighlight = -1, int endHighlight = -1)
        {
            // A line number of -1 skips printing the optional line number
            if (lineNumber != -1)
            {
                basicView.ViewInk(0xff288cdc);
                basicView.TPrint($"{lineNumber:D5} ");
            }

            int statement_length = statement.Length;
            if (statement_length > 0)
            {
                syntaxHighlighter.Highlight(statement, 0, statement_length - 1, out bool[] uppers, out uint[] inks);
                for (int i = 0; i < statement_length; i++)
                {
                    char c = statement[i];
                    if (uppers[i])
                    {
                        c = char.ToUpper(c);
                    }

                    basicView.ViewInk(inks[i]);
                    if (i >= startHighlight && i <= endHighlight)
                    {
                        basicView.ViewHighlight(0xc0000000);
                    }
                    else
                    {
                        basicView.ViewHighlight(0x00000000);
                    }
                    basicView.TPrint(c);
                }
            }
        }

        /// <summary>
        /// Path resolution is handed to fileManager.
        /// </summary>
        private string getFullPath(string path)
        {
            return fileManager.GetFullPath(path);
        }

        private string findMedia(string path)
        {
            return fileManager.FindMedia(path);
        }

        /// <summary>
        /// Rejects any name containing a separator, drive colon, wildcard, quote, angle bracket or
        /// pipe, then resolves the full path and appends extension if missing. It always returns
        /// true; failures surface as BasicException.
        /// </summary>
        private bool parseFileSpec(string filename, out string path, string extension)
        {
            path = "";

            char[] illegalChars = "\\/:*?\"<>|".ToCharArray();
            for (int i = 0; i < illegalChars.Length; i++)
            {
                char illegalChar = illegalChars[i];
                // Each illegal character is counted separately, and the first one found throws
                // ValidFilenameExpected.
                if (filename.Count(ch => ch == illegalChar) > 0)
                {
                    throw new BasicException(BasicError.ValidFilenameExpected);
                }
            }

            path = getFullPath(filename);

            // For extension ".bas", "game" becomes the full path of "game" plus ".bas", while
            // "game.bas" is left as is.
            if (!path.EndsWith(extension))
            {
                path += extension;
            }

            return true;
        }

        /// <summary>
        /// The first line chooses the format: a leading digit means numbered legacy lines; anything
        /// else means modern text, numbered 10, 20, 30 in file order.
        /// </summary>
        private void loadProgram(string path, bool chdir, bool print = true)
        {
            // Checked before the program is cleared, so a missing file leaves the current program
            // untouched.
            if (!File.Exists(path))
            {
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }

            // Recorded before parsing, so programPath names this file even if parsing then fails.
            programPath = path;

            program.Clear();

            try
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    string t = reader.ReadLine() ?? "";
                    string tt = t.TrimStart();
                    char first = tt.Length > 0 ? tt[0] : '\0';
                    // In legacy files, blank lines are skipped and every other line must start
                    // with a digit and contain a space; "  20 PRINT X" becomes key 20 with text
                    // "PRINT X".
                    if (first >= '0' && first <= '9')
                    {
                        switchToLegacy();
                        while (true)
                        {
                            if (tt.Length > 0)
                            {
                                first = tt[0];
                                if (first >= '0' && first <= '9')
                                {
                                    t = tt;
                                    int pos = t.IndexOf(' ');
                                    if (pos == -1)
                                    {
                                        throw new BasicException(BasicError.FileCorrupted);
                                    }

                                    // Only the text after the first space is kept, so extra
                                    // indentation after the number survives as part of the
                                    // statement.
                                    int number = Util.Int(t.Substring(0, pos));
                                    t = t.Substring(pos + 1);

                                    // Add to the program
                                    program.Add(number, t);
                                }
                                else
                                {
                                    throw new BasicException(BasicError.FileCorrupted);
                                }
                            }

                            // End of stream is tested after the current line is handled, so the
                            // last line of the file is not lost.
                            if (reader.EndOfStream)
                            {
                                break;
                            }

                            t = reader.ReadLine() ?? "";
                            tt = t.TrimStart();
                        }
                    }
                    else
                    {
                        switchToModern();
                        // LINEFEED (10) is the starting number and the step, so lines get keys 10,
                        // 20, 30 and so on; blank and indented lines are kept as read, untrimmed.
                        int number = LINEFEED;
                        while (true)
                        {
                            // Add to the program
                            program.Add(number, t);
                            if (reader.EndOfStream)
                            {
                                break;
                            }

                            number += LINEFEED;
                            t = reader.ReadLine() ?? "";
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Every failure, including a duplicate legacy line number rejected by
                // SortedList.Add or an I/O error, is reported as FileCorrupted. The program was
                // already cleared and may hold the lines read so far.
                throw new BasicException(BasicError.FileCorrupted);
            }

            // Notify interested subscribes, e.g. Debugger
            BroadcastEvent("programChanged", "");

            // Listeners are notified only after a successful parse, because any exception leaves
            // the method before the broadcast.
            if (print)
            {
                resetColors();
                basicView.TextNewLine();
                basicView.TextPrintLine("Loaded \"" + Path.GetFileName(path) + "\"", false);
            }

            // When chdir is set, relative paths used later resolve against the folder of the
            // loaded program.
            if (chdir)
            {
                // Also change the current directory
                string dir = Path.GetDirectoryName(path);
                process.SetCurrentDirectory(dir);
            }
        }

        /// <summary>
        /// Legacy mode writes "number statement" per line; modern mode writes only the text, so
        /// reloading a modern file assigns fresh numbers 10, 20 and so on. Trailing spaces are
        /// trimmed in both modes.
        /// </summary>
        private void saveProgram(string path, bool print = true)
        {
            programPath = path;

            try
            {
                if (!modernMode)
                {
                    using (StreamWriter writer = new StreamWriter(path))
                    {
                        foreach (var (n, t) in program)
                        {
                            int number = n;
                            string s = t.TrimEnd();

                            writer.WriteLine($"{number} {s}");
                        }
                    }
                }
                else
                {
                    using (StreamWriter writer = new StreamWriter(path))
                    {
                        foreach (var (n, t) in program)
                        {
                            string s = t.TrimEnd();

                            writer.WriteLine($"{s}");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // As in loadProgram, any write failure becomes FileCorrupted; programPath has
                // already been updated by then.
                throw new BasicException(BasicError.FileCorrupted);
            }

            if (print)
            {
                resetColors();
                basicView.TextNewLine();
                basicView.TextPrintLine("Saved \"" + Path.GetFileName(path) + "\"", false);
            }
        }

        // ************************************************************
        // Look ahead parsing of program line numbers and line ranges
        // ************************************************************

        private bool parseLineNumber(out int number)
        {
            // Accepts only an integer value token in 0..65535 and consumes it; errors are thrown,
            // so the true result never varies.
            number = 0;

            if (currToken == Token.Value)
            {
                FatToken fattok = scanner.GetFatToken();
                if (!fattok.IsInt)
                {
                    throw new BasicException(BasicError.ValidLineNumberExpected);
                }
                number = (int)fattok.Value.Real;
                GetNextToken();
            }
            else
            {
                throw new BasicException(BasicError.ValidLineNumberExpected);
            }

            if (number < 0 || number > 65535)
            {
                throw new BasicException(BasicError.ValidLineNumberExpected);
            }

            return true;
        }

        /// <summary>
        /// Accepted forms are none (0-65535), "N" (N-N), "N-M", "N-" (N-65535) and "-M" (0-M). An
        /// If token may follow instead of end of line.
        /// </summary>
        private bool parseLineRange(out int startLine, out int endLine)
        {
            startLine = 0;
            endLine = 65535;

            if (currToken == Token.If)
            {
                // A leading If returns the full range at once, before the bounds checks and
                // without requiring end of line.
                return true;
            }

            if (currToken != Token.EOL)
            {
                if (currToken == Token.Value)
                {
                    FatToken fattok = scanner.GetFatToken();
                    if (!fattok.IsInt)
                    {
                        throw new BasicException(BasicError.ValidLineRangeExpected);
                    }
                    startLine = (int)fattok.Value.Real;
                    GetNextToken();
                }

                // With "-M", no start value was read, so startLine keeps 0 and only the end is
                // parsed.
                if (currToken == Token.Subtract)
                {
                    GetNextToken();
                    if (currToken == Token.Value)
                    {
                        FatToken fattok = scanner.GetFatToken();
                        if (!fattok.IsInt)
                        {
                            throw new BasicException(BasicError.ValidLineRangeExpected);
                        }
                        endLine = (int)fattok.Value.Real;
                        GetNextToken();
                    }
                    else
                    {
                        if (currToken == Token.If)
                        {
                            // "N-" followed by If returns here before the bounds checks, with
                            // endLine still 65535.
                            return true;
                        }

                        if (currToken != Token.EOL)
                        {
                            throw new BasicException(BasicError.ValidLineRangeExpected);
                        }
                    }
                }
                else
                {
                    // A lone number means a one-line range, for example 40 gives 40-40.
                    endLine = startLine;
                }
            }

            if (startLine < 0 || startLine > 65535 || endLine < 0 || endLine > 65535)
            {
                throw new BasicException(BasicError.ValidLineNumberExpected);
            }

            // Reversed ranges such as "50-10" are rejected rather than swapped.
            if (startLine > endLine)
            {
                throw new BasicException(BasicError.ValidLineRangeExpected);
            }

            if (currToken != Token.If)
            {
                // Unless an If follows, nothing may remain after the range, so trailing tokens
                // raise Match's error.
                Match(Token.EOL);
            }

            return true;
        }

        // ************************************************************
        // Line edit support
        // ************************************************************

        private void syntaxHighlightLine(int lineNumber, string statement)
        {
            // Save cursor
            int x = basicView.CursorX;
            int y = basicView.CursorY;

            // Find number of lines below that belong to multi-line physical line or are unoccupied
            int lines = 1;
            int c = 0;
            // Starts one row above the cursor and moves up while the previous row is flagged in
            // LogicalLine, stopping at row 0, so r ends on the first row of a wrapped line.
            int r = basicView.CursorY - 1;
            while (r > 0 && basicView.LogicalLine[r - 1] == true)
            {
                lines++;
                r--;
            }

            // Skip to first word character
            while (basicView.TextGetChar(c, r) == ' ')
            {
                if (++c == basicView.Columns)
                {
                    c = 0;
                    ++r;
                }
            }
            basicView.TextCursor(c, r);

            // Syntax highlight the line
            printSyntaxHighlightLine(syntaxHighlighter, lineNumber, statement);

            // Restore cursor
            basicView.TextCursor(x, y);

            restoreColors();
        }

        private void lineEdit(string code)
        {
            int i = code.IndexOf(' ');
            string number = "";
            string statement = "";
            if (i == -1)
            {
                number = code;
            }
            else
            {
                number = code.Substring(0, i);
                statement = code.Substring(i + 1);
            }

            // The number text must parse as an int and fall within 0..65535, or
            // ValidLineNumberExpected is thrown and the program is not changed.
            if (!int.TryParse(number, out int line_number))
            {
                throw new BasicException(BasicError.ValidLineNumberExpected);
            }

            if (line_number < 0 || line_number > 65535)
            {
                throw new BasicException(BasicError.ValidLineNumberExpected);
            }

            if (statement == "")
            {
                // Removing a missing line is harmless; deletion also ends auto-increment
                // prompting.
                program.Remove(line_number);

                // Clear program import setting
                autoIncrement = 0;
            }
            else
            {
                // The indexer inserts or replaces, so retyping an existing line overwrites it
                // instead of throwing as Add would.
                program[line_number] = statement;
            }

            // Notify interested subscribes, e.g. Debugger
            BroadcastEvent("programChanged", "");

            // Syntax highlight line
            syntaxHighlightLine(line_number, statement);

            // Auto increment program lines imported
            if (autoIncrement > 0)
            {
                basicView.TextInk(0xff288cdc);
                basicView.TextHighlight(0x00000000);
                basicView.TextBlink(false);
                basicView.TextBold(false);
                basicView.TextUnderline(false);

                // Keep same indentation
                int lNumber_cStatement_indent = 0;
                // Counts the statement's leading spaces so the next prompt keeps the same indent.
                for (int i2 = 0; i2 < statement.Length; i2++)
                {
                    if (statement[i2] != ' ')
                    {
                        break;
                    }

                    lNumber_cStatement_indent++;
                }

                if (lNumber_cStatement_indent == 0)
                {
                    basicView.TextPrint($"{line_number + autoIncrement:D5} ", false);
                }
                else
                {
                    basicView.TextPrint($"{line_number + autoIncrement:D5} {"".PadRight(lNumber_cStatement_indent)}", false);
                }
            }
        }

        // ************************************************************
        // Renumber
        // ************************************************************

        private Tuple<int, int, int, int> renumberOperation(string label, Dictionary<int, int> newLineNumbers, SortedList<int, string> oldProgram)
        {
            // Lookup label in the line references
            int oldLineNumber = Util.Int(label);
            if (newLineNumbers.ContainsKey(oldLineNumber))
            {
                // Get it's corresponding new line number
                int newLineNumber = newLineNumbers[oldLineNumber];

                // NOTE: GetLinePosition returns the position after the first word on the line, so back track

                // NOTE: start should be at the start of the label without optional quotes
                int p1 = (scanner.GetLinePosition(scanner.TokenMarker) - 1);

                // NOTE: end should be at the end of the label, including optional quotes
                int p2 = (p1 + label.Length);

                // NOTE: Renumber program is readonly a.k.a. immutable and so we cannot change the statement being parsed inplace

                // Return data needed to update the new program later after we exit the foreach enumeration
                // * line number
                // * start position
                // * end position
                // * new line number
                return new Tuple<int, int, int, int>(currLineNumber, p1, p2, newLineNumber);
            }
            else
            {
                // A label that is not a known old line number stops renumbering with
                // LabelNotFound, naming the label.
                throw new BasicException(BasicError.LabelNotFound, label);
            }
        }
    }
}
