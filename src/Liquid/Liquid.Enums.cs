using System;

namespace BrivoZo.Liquid;

/// <summary>
/// Basic errors
/// </summary>
public enum BasicError
{
    // General errors
    None
,	Unknown
,	User
,	AssertionFailed
,	InputStatementNotAllowed
,	PrintStatementNotAllowed
,	EndOfLineExpected
,	UnexpectedEndOfProgram
,	ClosingQuoteExpected
,	InvalidBinData
,	InvalidHexData
,	InvalidDelimiter
,	InvalidOperator
,	BadValue
,	SyntaxError
,	ValidLineNumberExpected
,	ValidLineRangeExpected
,	ValidLineIncrementExpected
,	DuplicateLabel
,	LabelNotFound
,	CannotEdit
,	IllegalDirect
,	IllegalQuantity

    // Variable errors
,	DuplicateIdentifier
,	UndeclaredVariable
,	VariableIsConstant
,	VariableIsArray
,	VariableIsNotArray
,	UndeclaredArray
,	ArrayDimensioned
,	ArrayNotDimensioned
,	ArrayNotVector
,	ArrayNotMatrix
,	ArrayNotSquareMatrix
,	BadSubscript
,	BadType
,	TypeMismatch
,	DivisionByZero
,	StringTooLong
,	KeyNotFound
,	OutOfData
,	OutOfMemory
,	BadExit
,	BadTrap
,	StackOverflow

    // Block errors
,	ReturnWithoutGosub
,	IfWithoutEndIf
,	ExitIfWithoutIf
,	SelectWithoutEndSelect
,	ExitSelectWithoutSelect
,	WhileWithoutWend
,	ExitWhileWithoutWhile
,	DoWithoutLoop
,	ExitDoWithoutDo
,	ForWithoutNext
,	ExitForWithoutFor
,	NextWithoutFor
,	UndeclaredType
,	CannotNestTypes
,	TypeWithoutEndType
,	EndTypeWithoutType
,	UndeclaredFunction
,	CannotNestFunctions
,	FunctionWithoutEndFunction
,	ExitFunctionWithoutFunction
,	EndFunctionWithoutFunction
,	InvalidNumberOfArguments
,	MustPassRef
,	MustNotPassRef
,	ReturnWithoutFunction
,	UndeclaredFiber
,	NoFiber
,	BadYield
,   FiberSuspended
,	FiberRunning
,	FiberFinished
,	CannotNestWhens
,	WhenWithoutEndWhen
,	ExitWhenWithoutWhen
,	EndWhenWithoutWhen
,	NoTimer
,	ValidModifierExpected

    // I/O Errors
,	ValidFilenameExpected
,	FileCorrupted
,	FileNotFound
,	FileOpen
,	FileNotOpen
,	AccessDenied
,	UnableToComplete
,	DirectoryNotFound
,	DirectoryAlreadyExists
,	DatabaseOpen
,	DatabaseNotOpen

    // Resource errors
,	NoTask
,	BadTaskState
,	NoPalette
,	NoBrush
,	NoBitmap
,	NoFont
,	NoTileset
,	NoTilemap
,	NoShader
,	NoSound
,	NoVoice
,	NoScreen
,	NoSprite

    // Sprockets errors
,	TooSmall
,	TooBig
,	SingleBuffer
,	DuplicateSubtexture
,	SubtextureNotFound
,	ModifierNotForSubtextures

    // CoPilot errors
,	NoCopilot
,	IllegalOperation
,	ValidPromptExpected
,	UnableToGenerateImage
};

/// <summary>
/// Basic warnings
/// </summary>
public enum BasicWarning
{
	/// <summary>
	/// None is 0, so a default-initialized field already means no warning.
	/// </summary>
	None
,	Unknown
,	RedoFromStart
,	ExtraIgnored
};

/// <summary>
/// Data types for memento
/// </summary>
public enum DataType
{
	/// <summary>
	/// None is 0, so a memento that never had its type set reads as None and not as Text.
	/// </summary>
	None
,	Text
,	RichText
,	Code
,	BasicCode
,	SqlCode
,	Palette
,	Image
,	Tileset
,	Tilemap
,	Textmap
,	Font
,	Sound
,	Widget
,	Other
};

/// <summary>
/// Choices for menu item
/// </summary>
public enum MenuState
{
    /// <summary>
    /// Disabled and Grayed differ: a Grayed item is still drawn, while a Disabled item cannot be
    /// touched at all.
    /// </summary>
    None
,   Disabled     // Cannot be touched
,   Grayed       // Not selectable, but shown
,   Enabled      // Selectable
,   Checked
,   Unchecked
,   Separator
};

/// <summary>
/// Choices for MessageBox buttons
/// </summary>
public enum MessageBoxButtons
{
    /// <summary>
    /// None is kept apart from Ok so callers can ask for the default, which shows an Ok button
    /// only.
    /// </summary>
    None                        // Default is Ok only
,   Ok
,   OkCancel
,   AbortRetryIgnore
,   YesNoCancel
,   YesNo
,   RetryCancel
,   CancelTryContinue
,   YesYesAllNoNoAll
};

/// <summary>
/// Choices for MessageBox icon
/// </summary>
public enum MessageBoxIcon
{
    /// <summary>
    /// None is 0, so the default is no icon.
    /// </summary>
    None                         // No Icon
,   Error                        // Error icon
,   Info                         // Informational icon
,   Question                     // Question icon
,   Warning                      // Warning icon
};

/// <summary>
/// Valid process states
/// </summary>
public enum ProcessState
{
    /// <summary>
    /// The numeric order follows position, so a new state should go at the end if any code compares
    /// these states by value.
    /// </summary>
    None                         // No process state
,   Ready                        // Process is ready to run
,   Running                      // Process is currently runing
,   Yielding                     // Process is about to give up timesilce
,   Waiting                      // Process is waiting on an event
,   Suspended                    // Process is suspended and off of the ready queue
,   Crashed                      // Process is crashed
,   Stopped                      // Process was stopped by user
,   Finished                     // Process finished on its own
};

/// <summary>
/// Rendering components
/// </summary>
public enum RenderComponent
{
    /// <summary>
    /// None is 0, so an unset component means no drawing target is active.
    /// </summary>
    None                         // No rendering component
,   RealTime                     // We are drawing to the real window
,   DisplayList                  // We are recording to display list
,   Bitmap                       // We are drawing to a bitmap
,   Framebuffer                 // We are drawing to a framebuffer
};

/// <summary>
/// Valid screen states
/// </summary>
public enum ScreenState
{
    /// <summary>
    /// Each transitional state such as Opening or Closing is followed by the settled state it leads
    /// to.
    /// </summary>
    None                         // No screen state
,   Opening                      // Screen is opening
,   Opened                       // Screen is fully opened
,   Moving                       // Screen is moving
,   Closing                      // Screen is closing
,   Closed                       // Screen is fully closed
};


/// <summary>
/// Tokens
/// </summary>
public enum Token
{
    /// <summary>
    /// Members before _FirstKeyword and _LastKeyword take their values from position, so None is 0
    /// and Help is 5. The two bounds are hard-coded, not computed. Adding, removing or moving any
    /// member above them shifts every later value, and then _FirstKeyword, _LastKeyword,
    /// _FirstOperator and _LastOperator must be rechecked by hand. Members after _LastKeyword
    /// continue counting from 248, so Comment is 249. _FirstOperator and _LastOperator do not reset
    /// that count. EOP is -1, outside every range, so a range test on keywords or operators never
    /// matches it.
    /// </summary>
    None                         // No token (invalid)

,	Unknown                      // Unknown text

,   EOL                          // New line

    // Identifier
,   Identifier                   // alpha{alpha|digit|underscore}

    // Value
,   Value                        // number|string

    // Help
,   Help                         // help|?
,	Credits                      // credits
    // Commands
,	New
,	Legacy                       // (uses package defaults)
,	Modern                       // (uses no defaults)
,	Run
,	Debug
,	Release
,   List
,	LVar
,	Dir
,   Load
,   Save
,   Auto
,   Delete
,   Renumber
,   Format
,   Edit
,   Hard
,   Reset
,   Quit
,   Monitor

    // Types
,	Byte
,   Int
,   Long
,   Single
,   Double
,   String

    // Misc keywords
,   Rem                          // Remark
,   Assert
,   Trace                        // For assert and exception backtracing
,   Track                        // Same as trace
,	On
,	Off
,	Breakpoint                   // Monitor breakpoint key
,   Break
,   Const
,   Clr
,   Let
,   Dim
,	ReDim
,	Preserve
,   Local
,   Share
,   Global
,	Goto
,	Gosub
,   Return
,   If
,   Then
,   Else
,   Select
,   Case
,   While
,   Wend
,   Do
,   Loop
,   Until
,   For
,   To
,   Step
,   Next
,	Continue
,   Exit
,	Restore
,	Data
,   Beep
,   Sleep
,	Randomize
,   Chain
,	Nest
,   Stop
,   End

    // Text keywords
,   Cls
,	Locate
,	Get
,	GetKey
,   Input
,   Print
,   Tab
,   Spc
,   Zone
,   Border
,   Background
,   Ink
,   Highlight
,   Blink
,   Bold
,   Underline
,	Cursor
,   Type
,   Field

    // Array related keywords
,   Array
,   Slice                        // Array piece, e.g. Slice All In X
,   Fill
,   Copy
,   Find
,   Insert
,   Reverse
,   Shuffle
,   Sort

    // Matrix/Vector keywords
,   Mat
,	Zer
,	Con
,	Idn
,	Inv
,	Trn

    // Function related keywords
,   Def
,	Function
,	Ref
,	Call

    // Fiber related keywords
,   Fiber
,   Start
,   Yield

    // Error related keywords
,	Error
,	Trap
,   Resume

    // Event related keywords
,	When
,	Timer
,	Every

    // File related keywords
,   Open
,   Stream
,   Append
,	As
,	Seek
,	Read
,	Write
,	Close
,   File
,   Rename
,   Move
,   ChDir
,   MkDir
,   RmDir

    // Database related keywords
,   Db
,   Query

    // AI and Llama related keywords
,    Model
,    Chat
,    Chatbot
,    Instruct
,    Example
,    Output
,    Response
,    Code

    // Draw related keywords
,    Draw
,    Clear
,    Screen
,    Swap
,    Buffer
,    Buffers
,	Palette
,	Custom
,	Put
,	Shift
,	Roll
,	Scroll
,   Window

    // Text map keywords
,    TBackground
,    TMirror
,    TFlip
,    TRotate
,    TCls
,    TLocate
,    TInput
,	 TPrint
,	TPoke
,	TPaste
,	Clip

    // Draw modifiers
,	Pixel
,	Operator
,	Mask
,	Pixels
,	Poke

    // Shape Drawing
,	Plot
,	HLine
,	VLine
,	Line
,	Stipple
,	Radial
,	Brush
,	Strip
,	Rect
,	Area
,	Circle
,	Ellipse
,	Arc
,	Bezier
,	Curve
,	Flood
,	Text

    // Bitmap blitting
,    Paste
,    Blit
,    Align

    // Transformations
,    Smooth
,    Cel
,    Translate
,    Scale
,    Rotate
,    Shear
,    View
,    Frustum
,    Filter

    // Resource keywords
,    Tile
,    Tiles
,    Bitmap
,    Font
,    Tileset
,    Tilemap
,    Shader
,    Sound
,    Voice
,    Sprite

    // Sprite keywords
,    All
,    Target
,    Set
,    Map
,    Bind
,    Texture
,    Sheet
,    Rescale
,    Show
,    Hide
,    Priority
,    Tag
,    Fit
,    Stretch
,    Anchor
,    XYStep
,    XYSize
,    Center
,    Relative
,    Tint
,    Mirror
,    Flip
,    Up
,    Down
,    Left
,    Right

    // Sound keywords
,    Play
,    Pause
,	Volume
,	Say
,	Async
,   Free

,   _FirstKeyword = 5
,   _LastKeyword = 248

    // ASCII Tokens

,   Comment     // '
,   Period
,	Comma
,   Bang
,	Hash
,   Pipe
,   Colon
,   Semicolon
,	OpenParen
,   CloseParen
,	OpenBrace
,	CloseBrace
,	OpenCurlyBrace
,	CloseCurlyBrace

    // Operators
,	Not
,	Xor
,	Or
,	And
,	Equal
,	NotEqual
,	Less
,	Greater
,	LessEqual
,	GreaterEqual
,	ShiftLeft
,	ShiftRight
,	Add
,	Subtract
,   Multiply
,   Divide
,   IntegerDivide
,   Modulus
,   Power

,   _FirstOperator = 263
,   _LastOperator = 281

,   EOP = -1 // End of program
};

/// <summary>
/// Toolbar types
/// </summary>
public enum ToolBarType
{
    /// <summary>
    /// None is 0, so a toolbar entry that was never set has no type.
    /// </summary>
    None                         // No type
,	Plasma
,	Button                       // A regular button
,	Text                         // An area of text
,	Separator
};

/// <summary>
/// Types of values
/// </summary>
public enum ValueType
{
	/// <summary>
	/// Real is 0, so a value that was never set defaults to a floating point number.
	/// </summary>
	Real                         // A floating point number
,	String                       // A character string
};

/// <summary>
/// Window bit flags
/// </summary>
[Flags]
public enum WindowBitFlag
{
    /// <summary>
    /// Default is -1, so all bits are set. Because of that, HasFlag on Default, or masking it with
    /// any flag, reports every flag as present. Test for Default by equality before looking at
    /// single bits. Several flags only make sense together with Caption, as noted on each one.
    /// </summary>
    None           = 0
,	Default        = -1                        //      Window default style
,	ThreeD         = 0b00000000001             //   1. Give the window a 3D look
,	Caption        = 0b00000000010             //   2. Window has a caption
,	HasMenuBar     = 0b00000000100             //   4. Window requires a menubar
,	MinMax         = 0b00000001000             //   8. Minimize and Maximize Buttons (Requires Caption)
,	Resizable      = 0b00000010000             //  16. Window is resizable (Requires Caption)
,	UnlimitedX     = 0b00000100000             //  32. Window doesn't have a horizontal scrollbar
,	UnlimitedY     = 0b00001000000             //  64. Window doesn't have a vertical scrollbar
,	NotClosable    = 0b00010000000             // 128. Do not have Close in sysmenu
,	NotCollapsable = 0b00100000000             // 256. Window is not collapsable (Requires Caption)
,	StartMaximized = 0b01000000000             // 512. Window is to be opened maximized (Requires Caption, MinMax, Resizable)
};

/// <summary>
/// WindowKit bit flags
/// </summary>
[Flags]
public enum WindowKitBitFlag
{
    /// <summary>
    /// Default is -1, so every bit is set and any bit test on it succeeds. Compare for Default by
    /// equality before checking single flags. None is 0, and HasFlag(None) is true for every value.
    /// </summary>
    None            = 0
,	Default         = -1              //       Default style
,	Switcher        = 0b0001          //    1. Stack switcher at the top
,	EFX             = 0b0010          //    2. Use window transition effects
,	Center          = 0b0100          //    4. Center this windowkit in its parent
,	Movable         = 0b1000          //    8. Allow dragging this windowkit around
};

/// <summary>
/// Valid window states
/// </summary>
public enum WindowState
{
    /// <summary>
    /// Resizing comes last, after Closed, so it is not grouped with the other transitional states.
    /// Any range comparison over these values has to allow for that.
    /// </summary>
    None                         // No window state
,   Opening                      // Window is opening
,   Opened                       // Window is fully opened
,   Moving                       // Window is moving
,   Minimizing                   // Window is collapsing
,   Minimized                    // Window is fully collapsed
,   Restoring                    // Window is restoring
,   Restored                     // Window is fully open
,   Closing                      // Window is closing
,   Closed                       // Window is fully closed
,	Resizing                     // Window is resizing
};
