/*
 * Starts the environment and hosts it. Main resolves paths, starts logging and the timer, checks
 * for an optional OpenAI key, opens an OpenTK window, creates the Exec and RenderEngine, loads the
 * admin and the BASIC interpreter, and then blocks in the window's run loop. Window events go to
 * static handlers that pass keys, mouse buttons and the wheel to exec. Each update frame calls
 * exec.Epoch, and each render frame drives the render engine's four steps. All state is static and
 * exposed through read-only properties, so other code reads paths, clocks, window size and the
 * OpenAI key from here.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using FreeImageAPI;

using OpenAI_API;

using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;

using static BrivoZo.Sprockets.Audio;
using static BrivoZo.Sprockets.Color;
using static BrivoZo.Sprockets.Graphics;
using static BrivoZo.Sprockets.Input;

namespace BrivoZo
{
    /// <summary>
    /// Holds process-wide state in static members. The Liquid paths, timer, window, exec and render
    /// engine stay empty or null until Main fills them, so the properties that read them only work
    /// after startup.
    /// </summary>
    public class Program
    {
        #region CONSTANTS
        public const OpenTK.VSyncMode VSYNC = OpenTK.VSyncMode.Off;
        public const BootMode BOOT_MODE = BootMode.BASIC;
        public const string TITLE = "Liquid BASIC 2025";
        public const int BUILD = 23395;
        public const double VERSION = 3.0d;
        public const double BASIC_VERSION = 3.14;
        public const bool BETA = true;
        public const string RELEASED = "November 21, 2025";
        /// <summary>
        /// Read relative to the current directory, which Main sets to the executable's folder
        /// before reading this file.
        /// </summary>
        public const string OPENAI_API_KEY_FILENAME = "OpenAI API Key.txt";
        public const bool IS_REGISTERED = true;
        public const int MAX_SANDBOXES = 16;

        public const int WIDTH = 1920;
        public const int HEIGHT = 1080;
        public const bool IS_FULLSCREEN = false;
        public const bool IS_HIRES = false;
        public const bool IS_MULTISAMPLED = false;
        public const int SAMPLES = 4;
        public const bool SPLASH_SCREEN = false;
        public const bool USE_PREEMPTIVE_MULTITASKING = true;
        public const int QUANTUM_PROCESS = 1000;
        public const int QUANTUM_APP = 4000;
        public const int QUANTUM_APPLET = 2000;
        public const int QUANTUM_BASIC = 2333;
        public const int QUANTUM_ACTIVE_SANDBOX = 8000;
        public const int QUANTUM_INACTIVE_SANDBOX = 2000;
        public const int EPOCH = 13333;
        public const int VM_STACK_SIZE = 4096;
        public const int VM_CALL_STACK_SIZE = 64;
        public const int GUI_DELAY = 80;
        public const int GUI_FONT_SIZE = 15;
        public const int GUI_CODE_SIZE = 15;
        public const uint DEFAULT_BORDER = 0xff000000;
        public const uint DEFAULT_BACKGROUND = 0xff101010;
        public const char ENTER = '\r';
        public const string TIMESTAMP = "HH:mm:ss";
        public const string DATESTAMP = "yyyy-MM-dd";
        /// <summary>
        /// Equals the 8-character TIMESTAMP output plus the two spaces WriteLog writes after it;
        /// DATESTAMP_LENGTH is likewise the 10-character date plus 2.
        /// </summary>
        public const int TIMESTAMP_LENGTH = 10;
        public const int DATESTAMP_LENGTH = 12;
        #endregion
        #region DATA
        static public int UpdateFrameCount = 0;
        static public int RenderFrameCount = 0;

        /// <summary>
        /// basePath and assetsPath come from the application base directory, so they are valid
        /// before Main runs, unlike the Liquid paths that stay empty until Main builds them.
        /// </summary>
        static private string basePath = AppDomain.CurrentDomain.BaseDirectory;
        static private string liquidBasicPath = "";
        static private string liquidPath = "";
        static private string liquidLogsPath = "";
        static private string assetsPath = AppDomain.CurrentDomain.BaseDirectory + "Assets/";
        static private long startTime = 0;
        static private bool isFullScreen = false;
        static private bool hasTitleBar = false;
        static private bool hasSandBar = false;
        static private bool hasMenuBar = false;
        static private GameWindow gameWindow;
        static private HiResTimer hiResTimer;
        static private Random random;
        static private bool hasOpenAi;
        static private string openAiApiKey; 
        static private Exec.Exec exec;
        static private Exec.RenderEngine renderEngine;

        static public string TracerL = "";
        static public string TracerR = "";
        /// <summary>
        /// Sized as the number of LiquidClass names minus BASE_CLASS's value plus one: with 10
        /// names and BASE_CLASS equal to 2, the length is 10 - 3 = 7.
        /// </summary>
        static public int[] ClassCounters =
#region CLASS_COUNTERS
                new int[Enum.GetNames(typeof(LiquidClass)).Length - ((int)LiquidClass.BASE_CLASS + 1)];
#endregion
        #endregion
        #region PROPERTIES
        static public string AssetsPath { get { return assetsPath; } }
        static public string LiquidBasicPath { get { return liquidBasicPath; } }
        static public string LiquidPath { get { return liquidPath; } }
        static public string LiquidLogsPath { get { return liquidLogsPath; } }
        /// <summary>
        /// Each bar adds 32 when it is on, so this is 0, 32 or 64; the menu bar is not counted.
        /// </summary>
        static public int Header { get { return TitleBarHeight + SandBarHeight; } }
        static public bool IsFullScreen { get { return isFullScreen; } }
        static public GameWindow GameWindow { get { return gameWindow; } }
        static public int ScreenWidth { get { return gameWindow.Width; } }
        /// <summary>
        /// With an 800-pixel window and only the title bar on, this is 800 - 32 = 768; the width is
        /// not reduced.
        /// </summary>
        static public int ScreenHeight { get { return gameWindow.Height - Header; } }
        static public bool HasTitleBar { get { return hasTitleBar; } }
        static public int TitleBarHeight { get { return (!hasTitleBar) ? 0 : 32; } }
        static public bool HasSandBar { get { return hasSandBar; } }
        static public int SandBarHeight { get { return (!hasSandBar) ? 0 : 32; } }
        static public bool HasMenuBar { get { return hasMenuBar; } }
        static public int MenuBarHeight { get { return (!hasMenuBar) ? 0 : 32; } }
        static public int ToolBarHeight { get { return 32; } }
        /// <summary>
        /// Divides the counter difference since startTime by Frequency/1000. With a Frequency of
        /// 10,000,000 and a difference of 25,000,000, this gives 25,000,000 / 10,000 = 2500.
        /// </summary>
        static public int SystemClock { get { long elapsed = hiResTimer.Value - startTime; double freq = hiResTimer.Frequency / 1000.0; return (int)(elapsed / freq); } }
        /// <summary>
        /// Same difference divided by Frequency/1,000,000, so the 25,000,000 example gives
        /// 2,500,000; the result is long, so it does not wrap like the int SystemClock.
        /// </summary>
        static public long AtomicClock { get { long elapsed = hiResTimer.Value - startTime; double freq = hiResTimer.Frequency / 1000000.0; return (long)(elapsed / freq); } }
        static public long StartTime { get { return startTime; } }
        static public Random Random { get { return random; } }
        /// <summary>
        /// True only after Main has read a key file whose text passed the prefix check and the
        /// client constructor.
        /// </summary>
        static public bool HasOpenAI { get { return hasOpenAi; } }
        static public string OpenAIAPIKey { get { return openAiApiKey; } }
        /// <summary>
        /// The OpenAI service address the clients use; OPENAI_API_URL_FORMAT names another one, such
        /// as the stand-in server stubs/openai_server.py (http://127.0.0.1:PORT/{0}/{1}).
        /// </summary>
        static public string OpenAIApiUrlFormat => Environment.GetEnvironmentVariable("OPENAI_API_URL_FORMAT") ?? "https://api.openai.com/{0}/{1}";
        static public Exec.Exec Exec { get { return exec; } }
        static public Exec.RenderEngine RenderEngine { get { return renderEngine; } }
        #endregion
        #region FIELDS
        // For debugging
        static public double BumpCount = 0.0d;
        static public int BreakWhenFreedId = 0;
        #endregion
        #region ENTRY_POINT

        [STAThread]
        public static void Main(string[] args)
        {
            // Registered first, so failures during the rest of startup are logged and shown.
            Application.ThreadException += new ThreadExceptionEventHandler(OnThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // Relative names used later, such as the key file and the window icon, resolve against
            // the executable's folder.
            Directory.SetCurrentDirectory(basePath);

            string loadFile = "";

            // Zero arguments start an empty interpreter and one names a file to load; any other
            // count stops the program.
            if (args.Length == 1)
            {
                loadFile = args[0];
            }
            else if (args.Length != 0)
            {
                MessageBox.Show("Unable to parse the command line", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Find the user's "My Documents" folder
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/";
            if (documents == "")
            {
                MessageBox.Show("Unable to find the " + documents + " folder", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Both paths keep a trailing slash, so later code appends file or folder names
            // directly.
            liquidPath = documents + "Liquid/";
            liquidBasicPath = documents + "Liquid/BASIC/";
            // The BASIC folder is required and is never created here; without it the program stops
            // before writing any log.
            if (!Directory.Exists(liquidBasicPath))
            {
                MessageBox.Show("Unable to find the " + liquidBasicPath + " folder", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            liquidLogsPath = liquidPath + "Logs/";
            // CreateDirectory does nothing if the folder exists. It must come before the first
            // WriteLog, which appends into this folder.
            Directory.CreateDirectory(liquidLogsPath);

            // Separator lines are GUI_DELAY (80) characters long.
            WriteLog(new string('=', GUI_DELAY));
            WriteLog("BrivoZo has started");
            WriteLog(new string('-', GUI_DELAY));

            hiResTimer = new HiResTimer();
            // Zero point for SystemClock and AtomicClock; both properties need hiResTimer set
            // here.
            startTime = hiResTimer.Value;

            random = new Random();

            hasOpenAi = false;
            openAiApiKey = "";
            // Without the file, or if the checks fail, hasOpenAi stays false and the key stays
            // empty.
            if (File.Exists(OPENAI_API_KEY_FILENAME))
            {
                string key = File.ReadAllText(OPENAI_API_KEY_FILENAME);
                // Compared ordinally, with no culture rules; text without the exact prefix is
                // ignored silently.
                if (key.StartsWith("sk-", StringComparison.Ordinal))
                {
                    try
                    {
                        // The client is built only to test the key and is then discarded. If the
                        // constructor throws, a warning is shown and the program continues without
                        // OpenAI.
                        OpenAIAPI api = new OpenAIAPI(key);
                        hasOpenAi = true;
                        openAiApiKey = key;
                    }
                    catch
                    {
                        MessageBox.Show("Unable to initialize OpenAI with the OpenAI API Key provided.", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }

            // Configure OpenTK to not do anything crazy
            var options = new ToolkitOptions();
            options.EnableHighResolution = false;

            // The toolkit handle is disposed when this block ends, after the run loop, GL cleanup
            // and end logging.
            using (OpenTK.Toolkit.Init(options))
            {
                // BOOT_MODE is BASIC, so this branch runs: fullscreen follows IS_FULLSCREEN, the
                // title bar follows fullscreen, and the sand and menu bars are off.
                if (!(BOOT_MODE == BootMode.RUN || BOOT_MODE == BootMode.RUN_WITH_GUI))
                {
                    isFullScreen = IS_FULLSCREEN;
                    hasTitleBar = isFullScreen;
                    hasSandBar = false;
                    hasMenuBar = false;
                }

                // NewGameWindow has already shown its own message when it returns null, so Main
                // just returns.
                gameWindow = NewGameWindow(isFullScreen, 1280, 800);
                if (gameWindow == null)
                {
                    return;
                }

                // Runs after the window exists, because the GL context comes with the OpenTK
                // GameWindow.
                Sprockets.Color.Init();

                // Initialize the runtime environment
                Sprockets.Graphics.InitGL();

                // Create the resource vectors
                exec = new Exec.Exec();
                renderEngine = new Exec.RenderEngine();

                // The admin is loaded before the interpreter, so it is in place when the
                // interpreter starts.
                exec.LoadAdmin("");

                // Load the file based on the command line
                if (loadFile == "")
                {
                    exec.LoadBasicInterpreter("");
                }
                else
                {
                    exec.LoadBasicInterpreter(loadFile, "");
                }

                using (gameWindow)
                {
                    // Blocks until the window closes, asking for 60 updates and 60 renders per
                    // second; the using block disposes the window when Run returns.
                    gameWindow.Run(60.0d, 60.0d);
                }

                Sprockets.Graphics.FreeGL();

                WriteLog(new string('-', GUI_DELAY));
                WriteLog("BrivoZo has ended");
                WriteLog(new string('=', GUI_DELAY));


            }
        }

        /// <summary>
        /// Catches exceptions that would otherwise end the process; it logs the full exception
        /// text, then shows it.
        /// </summary>
        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string msg = "CurrentDomain_UnhandledException: " + e.ExceptionObject.ToString();
            WriteLog(msg);
            MessageBox.Show(msg, "Guru Meditation Error");
        }

        /// <summary>
        /// Handles exceptions raised on the Windows Forms UI thread, with the same logging and
        /// message as the domain handler.
        /// </summary>
        public static void OnThreadException(object sender, ThreadExceptionEventArgs t)
        {
            string msg = "OnThreadException: " + t.Exception.ToString();
            WriteLog(msg);
            MessageBox.Show(msg, "Guru Meditation Error");
        }

        #endregion
        #region FILE_DIALOG
        /// <summary>
        /// Create and run an Open File dialog
        /// </summary>
        /// <param name="filter">the list of filters separated by "|"</param>
        /// <param name="checkFileExists">whether the file must exist</param>
        /// <returns></returns>
        public static string OpenFileDialog(string filter, bool checkFileExists, string defaultExt = "", int filterIndex = 1, string initialDirectory = "")
        {
            // Stays empty if the user cancels, so callers test for "" rather than null.
            string name = "";
            OpenFileDialog dlg;

            // Without a starting folder, RestoreDirectory puts back the current directory that
            // Main set after the dialog closes.
            if (initialDirectory == "")
            {
                dlg = new OpenFileDialog
                {
                    Filter = filter,
                    DefaultExt = defaultExt,
                    FilterIndex = filterIndex,
                    Multiselect = false,
                    CheckFileExists = checkFileExists,
                    RestoreDirectory = true
                };
            }
            else
            {
                dlg = new OpenFileDialog
                {
                    Filter = filter,
                    DefaultExt = defaultExt,
                    FilterIndex = filterIndex,
                    Multiselect = false,
                    CheckFileExists = checkFileExists,
                    RestoreDirectory = false,
                    InitialDirectory = initialDirectory,
                };
            }

            // ShowDialog blocks until the user picks a file or cancels.
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                name = dlg.FileName;
            }

            return name;
        }

        /// <summary>
        /// Create a "pre-filtered" Open File dialog for any file
        /// </summary>
        /// <param name="checkFileExists">whether the file must exist</param>
        /// <returns></returns>
        public static string OpenFileDialog_All(bool checkFileExists, string initialDirectory = "")
        {
            // Filter strings alternate a label and a pattern, separated by "|"; filter index 1
            // selects the first pair.
            return OpenFileDialog("All files (*.*)|*.*", checkFileExists, "", 1, initialDirectory);
        }

        /// <summary>
        /// Create a "pre-filtered" Open File dialog for a BASIC file
        /// </summary>
        /// <param name="checkFileExists">whether the file must exist</param>
        /// <returns></returns>
        public static string OpenFileDialog_BASIC(bool checkFileExists, string initialDirectory = "")
        {
            return OpenFileDialog("BASIC files (*.bas)|*.bas|All files (*.*)|*.*", checkFileExists, "", 1, initialDirectory);
        }

        /// <summary>
        /// Create a "pre-filtered" Open File dialog for a CODE file
        /// </summary>
        /// <param name="checkFileExists">whether the file must exist</param>
        /// <returns></returns>
        public static string OpenFileDialog_Code(bool checkFileExists, string initialDirectory = "")
        {
            // One filter entry can match two extensions when they are separated by a semicolon.
            return OpenFileDialog("Code files (*.ldc;*.ldi)|*.ldc;*.ldi|All files (*.*)|*.*", checkFileExists, "", 1, initialDirectory);                                                    
        }

        /// <summary>
        /// Create a "pre-filtered" Open File dialog for an EXECUTABLE file
        /// </summary>
        /// <param name="checkFileExists">whether the file must exist</param>
        /// <returns></returns>
        public static string OpenFileDialog_Executable(bool checkFileExists, string initialDirectory = "")
        {
            return OpenFileDialog("Executable files (*.ldx)|*.ldx|All files (*.*)|*.*", checkFileExists, "", 1, initialDirectory); ;
        }

        /// <summary>
        /// Create a "pre-filtered" Open File dialog for a CODE or an EXECUTABLE file
        /// </summary>
        /// <param name="checkFileExists">whether the file must exist</param>
        /// <returns></returns>
        public static string OpenFileDialog_CodeOrExecutable(bool checkFileExists, string initialDirectory = "")
        {
            return OpenFileDialog("Code or executable files (*.ldc;*.ldx)|*.ldc;*.ldx|All files (*.*)|*.*", checkFileExists, "", 1, initialDirectory); ;
        }

        /// <summary>
        /// Create and run a Save File dialog
        /// </summary>
        /// <param name="filter">the list of filters separated by "|"</param>
        /// <param name="checkFileExists">whether the file must exist</param>
        /// <returns></returns>
        public static string SaveFileDialog(string filter, bool checkFileExists, string defaultExt = "", int filterIndex = 1, string initialDirectory = "")
        {
            // Follows the same two-branch setup as OpenFileDialog but allows no multiselect
            // option; it returns "" on cancel.
            string name = "";
            SaveFileDialog dlg;

            if (initialDirectory == "")
            {
                dlg = new SaveFileDialog
                {
                    Filter = filter,
                    DefaultExt = defaultExt,
                    FilterIndex = filterIndex,
                    CheckFileExists = checkFileExists,
                    RestoreDirectory = true
                };
            }
            else
            {
                dlg = new SaveFileDialog
                {
                    Filter = filter,
                    DefaultExt = defaultExt,
                    FilterIndex = filterIndex,
                    CheckFileExists = checkFileExists,
                    RestoreDirectory = false,
                    InitialDirectory = initialDirectory,
                };
            }

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                name = dlg.FileName;
            }

            return name;
        }

        /// <summary>
        /// Create a "pre-filtered" Save File dialog for a CODE file
        /// </summary>
        /// <returns></returns>
        public static string SaveFileDialog_Code()
        {
            // Passes false for checkFileExists, so the user may type a new file name to save to.
            return SaveFileDialog("Code files (*.ldc;*.ldi)|*.ldc;*.ldi|All files (*.*)|*.*", false, "", 1, "");
        }

        #endregion
        #region EXCEPTION_LOGGING
        /// <summary>
        /// Each line holds the date, two spaces, the time, two spaces and the message.
        /// AppendAllText creates the file when it is missing. Until Main sets liquidLogsPath, the
        /// path is only the file name.
        /// </summary>
        static public void WriteLog(string info)
        {
            DateTime now = DateTime.Now;
            File.AppendAllText(liquidLogsPath + "BrivoZo.log", $"{now.ToString(DATESTAMP)}  {now.ToString(TIMESTAMP)}  {info}{Environment.NewLine}");
        }
        #endregion
        #region GAMEWINDOW
        static public GameWindow NewGameWindow(bool isFullScreen, int width, int height)
        {
            // Read before the window is built; it is used only to center a windowed window.
            int screenWidth = Screen.PrimaryScreen.Bounds.Width;
            int screenHeight = Screen.PrimaryScreen.Bounds.Height;

            // Choose the best option
            var mode = new GraphicsMode(32, 24, 8, 0);

            GameWindow window;
            if (isFullScreen)
            {
                window = new GameWindow(width, height, mode)
                {
                    WindowState = WindowState.Fullscreen,
                    WindowBorder = WindowBorder.Hidden,
                    Icon = new System.Drawing.Icon("LiquidBasic.ico"),
                    Title = TITLE,
                    VSync = VSYNC
                };
            }
            else
            {
                window = new GameWindow(width, height, mode)
                {
                    WindowState = WindowState.Normal,
                    WindowBorder = WindowBorder.Hidden,
                    Icon = new System.Drawing.Icon("LiquidBasic.ico"),
                    Title = TITLE,
                    Width = width,
                    Height = height,
                    VSync = VSYNC
                };
            }

            if (window == null)
            {
                MessageBox.Show("Unable to initialize the OpenTK GameWindow", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // Centering example: a 1280 x 800 window on a 1920 x 1080 screen gets left (1920 -
            // 1280) / 2 = 320 and top (1080 - 800) / 2 = 140.
            if (!isFullScreen)
            {
                if (screenWidth != 0 && screenHeight != 0)
                {
                    int left = (screenWidth - width) / 2;
                    int top = (screenHeight - height) / 2;
                    window.Location = new System.Drawing.Point(left, top);
                }
            }

            // Every handler is static and reads the static exec and renderEngine, which Main
            // creates before Run starts raising these events.
            window.Closed += gameWindow_Closed;
            window.KeyDown += gameWindow_KeyDown;
            window.KeyUp += gameWindow_KeyUp;
            window.KeyPress += gameWindow_KeyPress;
            window.MouseMove += gameWindow_MouseMove;
            window.MouseDown += gameWindow_MouseDown;
            window.MouseUp += gameWindow_MouseUp;
            window.MouseWheel += gameWindow_MouseWheel;
            window.Move += gameWindow_Move;
            window.Resize += gameWindow_Resize;
            window.WindowStateChanged += gameWindow_WindowStateChanged;
            window.UpdateFrame += gameWindow_UpdateFrame;
            window.RenderFrame += gameWindow_RenderFrame;

            return window;
        }
        #endregion
        #region EVENT_HANDLERS
        /// <summary>
        /// Closing raises the Closed event, which kills exec and the render engine, and makes Run
        /// return in Main.
        /// </summary>
        static public void Close()
        {
            gameWindow.Close();
        }

        #region GAMEWINDOW_EVENT_HANDLERS
        /// <summary>
        /// Stops exec and the render engine when the window goes away, whether the close came from
        /// the user, Close or Epoch.
        /// </summary>
        static private void gameWindow_Closed(object sender, EventArgs e)
        {
            exec.Kill();
            renderEngine.Kill();
        }

        static private void gameWindow_KeyDown(object sender, KeyboardKeyEventArgs e)
        {
            // TranslateKey returns 0 for keys it does not map, and those keys never reach exec.
            int translatedKeyCode = TranslateKey(e.Key);

            // Filter out keys we don't yet translate
            if (translatedKeyCode != 0)
            {
                exec.KeyDown(translatedKeyCode);
            }
        }

        static private void gameWindow_KeyUp(object sender, KeyboardKeyEventArgs e)
        {
            int translatedKeyCode = TranslateKey(e.Key);

            // Filter out keys we don't yet translate
            if (translatedKeyCode != 0)
            {
                exec.KeyUp(translatedKeyCode);
            }
        }

        static private void gameWindow_KeyPress(object sender, OpenTK.KeyPressEventArgs e)
        {
            // KeyPress carries the shifted character for text input, while KeyDown and KeyUp carry
            // the raw codes, so exec receives both.
            char ch = e.KeyChar;

            // This event gives us the character taking shift modifiers into consideration,
            // but we don't get the key released event when shift is held,
            // therefore we need to handle the capture of the key code in the KeyDown/KeyUp events
            if (ch != '\0')
            {
                exec.KeyPress(ch);
            }
        }

        static private void gameWindow_MouseMove(object sender, MouseMoveEventArgs e)
        {
            exec.MouseMove(e.X, e.Y);
        }

        static private void gameWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Left maps to button 0 and right to button 1; middle and other buttons are dropped.
            if (e.Button == OpenTK.Input.MouseButton.Left)
            {
                exec.MouseDown(e.IsPressed, 0);
            }
            else if (e.Button == OpenTK.Input.MouseButton.Right)
            {
                exec.MouseDown(e.IsPressed, 1);
            }
        }

        static private void gameWindow_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.Button == OpenTK.Input.MouseButton.Left)
            {
                exec.MouseUp(e.IsPressed, 0);
            }
            else if (e.Button == OpenTK.Input.MouseButton.Right)
            {
                exec.MouseUp(e.IsPressed, 1);
            }
        }

        static private void gameWindow_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            exec.MouseWheel(e.Delta);
        }

        static private void gameWindow_Move(object sender, EventArgs e)
        {

        }

        static private void gameWindow_Resize(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Calls GetError on every window state change, such as minimize or restore.
        /// </summary>
        static private void gameWindow_WindowStateChanged(object sender, EventArgs e)
        {
            GetError();
        }

        /// <summary>
        /// Runs once per update tick: it advances the frame count and refreshes the plasma color
        /// and mouse state before exec runs its epoch.
        /// </summary>
        static private void gameWindow_UpdateFrame(object sender, FrameEventArgs e)
        {
            UpdateFrameCount++;
            UpdatePlasmaColor();
            MouseUpdate();

            // When Epoch returns true, the window closes and the rest of this tick is skipped.
            if (exec.Epoch()) {
                gameWindow.Close();
                return;
            }

            // Sleep(0) gives up the rest of the time slice to other ready threads without a fixed
            // delay.
            Thread.Sleep(0);

        }

        static private void gameWindow_RenderFrame(object sender, FrameEventArgs e)
        {
            RenderFrameCount++;

            // Nothing is drawn or read back while minimized; otherwise the steps run in order:
            // PreRender, Render, PostRender, then ReadPixel.
            if (GameWindow.WindowState != OpenTK.WindowState.Minimized)
            {
                // Pre-render the frame for display
                renderEngine.PreRender();

                renderEngine.Render();
            }

            if (GameWindow.WindowState != OpenTK.WindowState.Minimized)
            {
                renderEngine.PostRender();

                // Runs after PostRender, so it reads from the finished frame.
                renderEngine.ReadPixel();
            }

            Thread.Sleep(0);

        }
        #endregion
        #endregion
    }
}
