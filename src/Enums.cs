namespace BrivoZo
{
    /// <summary>
    /// Class of every pooled object. Value types come before BASE_CLASS and are not counted by
    /// Program.ClassCounters; the system classes run from BASE_CLASS to Process (Compositor
    /// colours them apart in the object pool view); every class after Process is a user class.
    /// </summary>
    public enum LiquidClass : int
    {
        None,
        Bool,
        Double,
        String,
        Color,
        BASE_CLASS,
        Message,
        Event,
        Attribute,
        Root,
        Router,
        Compositor,
        BackgroundProcess,
        Process,
        AppKit,
        AppletKit,
        AppletView,
        AppView,
        BasicCode,
        BasicDebuggerView,
        BasicInterpreter,
        BasicResourceTreeView,
        BasicView,
        Bench,
        Bitmap,
        Button,
        Chat,
        Checkbox,
        Code,
        CodeEditor,
        CodeView,
        Dashboard,
        DashboardItem,
        DashboardView,
        Database,
        DefaultFramebuffer,
        DisplayList,
        DisplayList3D,
        Document,
        Element,
        ErrorReport,
        FileManager,
        Font,
        FontFamily,
        Form,
        Framebuffer,
        GraphicElement,
        HorizontalDivider,
        HSB,
        Icon,
        Image,
        ImageFilter,
        ImageGenerator,
        ImageView,
        InputBox,
        Label,
        ListView,
        Menu,
        MenuBar,
        MessageBox,
        Ortho,
        Perspective,
        RadioButton,
        RichText,
        RichTextEditor,
        RichTextView,
        SandBar,
        SandboxFramebuffer,
        Screen,
        Shader,
        Sound,
        Sprite,
        Switcher,
        SwitcherView,
        SyntaxHighlighter,
        Text,
        TextEditor,
        TextField,
        Textmap,
        TextmapSprite,
        TextSprite,
        Texture,
        TextView,
        Tilemap,
        TilemapSprite,
        Tileset,
        ToolBar,
        Transition,
        TreeView,
        UndoManager,
        Validator,
        VerticalDivider,
        View,
        Voice,
        VSB,
        Window,
        WindowKit,
        Workbench
    }

    /// <summary>
    /// What Program starts: the BASIC interpreter, or a program with or without the GUI.
    /// </summary>
    public enum BootMode
    {
        BASIC,
        RUN,
        RUN_WITH_GUI
    }

    /// <summary>
    /// Process types in the order of the .ldx header's type field (read as an int).
    /// </summary>
    public enum ProcessType
    {
        None,
        Library,
        Process,
        Widget,
        App,
        RetroApp,
        Applet,
        RetroApplet,
        GLApp,
        Console
    }

    public enum DebugLogMode
    {
        None
    }

    /// <summary>
    /// How the render engine blits a sandbox to the window; Fill is the default.
    /// </summary>
    public enum RenderMode
    {
        Fill,
        Fit,
        Center,
        Stretch
    }

    /// <summary>
    /// Left and Top are 0, so an unset alignment (-1 from TEXT without ALIGN) matches no case and
    /// draws as Left/Top.
    /// </summary>
    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom
    }

    public enum ScrollDirection
    {
        Up,
        Down,
        Left,
        Right
    }

    /// <summary>
    /// Values as the BASIC pxo_* constants.
    /// </summary>
    public enum PixelOperator
    {
        Write = 1,
        Blend,
        Min,
        Max,
        And,
        Or,
        Xor,
        Add,
        Sub,
        Avg,
        Mult,
        Zero,
        Replace,
        AlphaTest,
        Mask,
        Collision
    }

    /// <summary>
    /// Key codes as Sprockets.Input.TranslateKey returns them (and the BASIC vk_* constants);
    /// the letters are the codes for the unshifted keys, as read with Ctrl held.
    /// </summary>
    public enum LiquidKey
    {
        Insert = 2,
        Delete = 3,
        Home = 4,
        End = 5,
        PageUp = 6,
        PageDown = 7,
        Backspace = 8,
        Tab = 9,
        ShiftTab = 11,
        Enter = 13,
        Left = 14,
        Right = 15,
        Up = 16,
        Down = 17,
        V = 'v',
        X = 'x',
        Y = 'y',
        Z = 'z'
    }

    /// <summary>
    /// Bit flags of a textmap cell.
    /// </summary>
    [System.Flags]
    public enum TextmapAttribute
    {
        None = 0,
        Bold = 1,
        Underline = 2,
        Blink = 4
    }

    /// <summary>
    /// Bit flags of a tilemap cell; Rotate is bit 2, which Tilemap clears for non-square tiles.
    /// </summary>
    [System.Flags]
    public enum TilemapAttribute
    {
        None = 0,
        Mirror = 1,
        Flip = 2,
        Rotate = 4,
        All = Mirror | Flip | Rotate
    }

    public enum TextState
    {
        Outside,
        Input,
        Submit
    }

    /// <summary>
    /// Off is 0: Textmap draws the cursor only when the setting is above 0.
    /// </summary>
    public enum TextmapCursor
    {
        Off,
        On,
        State
    }
}

namespace BrivoZo.Liquid
{
    public enum ErrorCode
    {
        None,
        Denied,
        FileNotFound,
        DirectoryNotFound,
        FileInUse,
        BadFileFormat,
        IllegalQuantity,
        IllegalType,
        NullObject,
        KeyNotFound,
        DuplicateKey,
        ItemNotFound,
        InUse,
        InternalError,
        StackOverflow,
        EventNotRegistered,
        EventNotSubscribed,
        EventAlreadyRegistered,
        EventAlreadySubscribed,
        NoCopilot,
        BadSQL,
        BadSubscript,
        NotDimensioned
    }
}
