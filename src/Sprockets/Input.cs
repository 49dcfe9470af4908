/*
 * Holds global keyboard, mouse and clipboard state for the game window in static members. Host
 * event handlers push changes in through KeyDown, KeyUp, KeyPressed, the mouse button methods and
 * MouseLink, while MouseUpdate pulls the cursor position from the operating system each time it is
 * called. Readers then poll the properties or WasKeyPressed. TranslateKey turns an OpenTK key,
 * together with the current Shift, CapsLock and NumLock state, into a single character or control
 * code.
 */
using System.Windows.Forms;
using OpenTK.Input;


/// <summary>
/// Input Handling
/// </summary>
namespace BrivoZo.Sprockets;


public static class Input
{
    public static bool IsClipboardBufferEmpty
    {
        get
        {
            // GetText returns an empty string rather than null when there is no text, so Length
            // needs no null check; like the other Clipboard calls here, it must run on a
            // single-threaded-apartment thread.
            return Clipboard.GetText().Length == 0;
        }
    }

    public static string ClipboardBuffer
    {
        get
        {
            return Clipboard.GetText();
        }
    }

    /// <summary>
    /// Button values are 1 while held and 0 otherwise.
    /// </summary>
    public static int MouseButton { get; private set; }

    public static int MouseRightButton { get; private set; }

    public static int MouseXPosition { get; private set; }

    public static int MouseYPosition { get; private set; }

    public static int MouseZ { get; private set; }

    /// <summary>
    /// keyState holds which keys are down now, keyLastState latches a press until WasKeyPressed
    /// consumes it, and keyPressed is set by KeyPressed and cleared on release; indices outside
    /// 0–255 are ignored on every path.
    /// </summary>
    private static bool[] keyPressed = new bool[256];
    private static bool[] keyState = new bool[256];
    private static bool[] keyLastState = new bool[256];

    /// <summary>
    /// This returns the live array, not a copy, so callers see later changes, and writes by callers
    /// change the stored state.
    /// </summary>
    public static bool[] KeyState { get { return keyState; } }

    public static bool ShiftKey
    {
        get
        {
            return (Control.ModifierKeys & Keys.Shift) == Keys.Shift || isKeyDown(Key.ShiftLeft, Key.ShiftRight);
        }
    }

    public static bool ControlKey
    {
        get
        {
            return (Control.ModifierKeys & Keys.Control) == Keys.Control || isKeyDown(Key.ControlLeft, Key.ControlRight);
        }
    }

    public static bool AltKey
    {
        get
        {
            return (Control.ModifierKeys & Keys.Alt) == Keys.Alt || isKeyDown(Key.AltLeft, Key.AltRight);
        }
    }

    // WinForms' ModifierKeys sees only keys sent to WinForms windows under Mono, not those sent to
    // the game window, so the keyboard's own state is read as well.
    private static bool isKeyDown(Key left, Key right)
    {
        KeyboardState state = Keyboard.GetState();
        return state.IsKeyDown(left) || state.IsKeyDown(right);
    }

    public static void ClearClipboardContents()
    {
        Clipboard.Clear();
    }

    public static void SetClipboardText(string text)
    {
        Clipboard.SetText(text);
    }

    public static void MouseDown(bool isPressed)
    {
        // The down and up handlers both take the new state from the argument, so MouseUp(false)
        // releases the button and MouseUp(true) would mark it held.
        MouseButton = isPressed ? 1 : 0;
    }

    public static void MouseUp(bool isPressed)
    {
        MouseButton = isPressed ? 1 : 0;
    }

    public static void MouseRightDown(bool isPressed)
    {
        MouseRightButton = isPressed ? 1 : 0;
    }

    public static void MouseRightUp(bool isPressed)
    {
        MouseRightButton = isPressed ? 1 : 0;
    }

    public static void MouseMove(int x, int y)
    {

    }

    public static void MouseUpdate()
    {
        System.Drawing.Point screenPos = Cursor.Position;
        // Cursor.Position is in screen pixels; PointToClient makes it relative to the game
        // window's client area, so values go negative or past the window size when the cursor is
        // outside.
        System.Drawing.Point localPos = Program.GameWindow.PointToClient(screenPos);
        MouseXPosition = localPos.X;
        MouseYPosition = localPos.Y;
    }


    public static void MouseLink(int z)
    {
        MouseZ = z;
    }

    public static bool IsMouseInBounds()
    {
        int mouseX = MouseXPosition;
        int mouseY = MouseYPosition;

        // Bounds are inclusive from 0 to size minus 1: with a width of 640, x = 639 is inside and
        // x = 640 is not. The check reads the values cached by MouseUpdate, so it is only as
        // current as the last call to that method.
        return mouseX >= 0 && mouseX <= Program.GameWindow.Width - 1 &&
               mouseY >= 0 && mouseY <= Program.GameWindow.Height - 1;
    }

    public static void KeyDown(int key)
    {
        if (key >= 0 && key <= 255)
        {
            keyState[key] = true;
            keyLastState[key] = true;
        }
    }

    /// <summary>
    /// Release clears the pressed and held flags but keeps any latch that WasKeyPressed has not yet
    /// read, so a press and release inside one poll interval is still reported.
    /// </summary>
    public static void KeyUp(int key)
    {
        if (key >= 0 && key <= 255)
        {
            keyPressed[key] = false;
            keyState[key] = false;
        }
    }

    public static void KeyPressed(int key)
    {
        if (key >= 0 && key <= 255)
        {
            keyPressed[key] = true;
        }
    }

    public static bool WasKeyPressed(int key)
    {
        bool result = false;
        if (key >= 0 && key <= 255)
        {
            // Reading and clearing in one step reports each press once: after KeyDown(65), two
            // WasKeyPressed(65) calls return true and then false until the next KeyDown.
            result = keyLastState[key];
            keyLastState[key] = false;
        }
        return result;
    }

    public static int TranslateKey(Key key)
    {
        // The lock and Shift states are read at call time, not taken from the event that produced
        // the key.
        bool capsLock  = Control.IsKeyLocked(Keys.CapsLock);
        bool numLock   = Control.IsKeyLocked(Keys.NumLock);
        bool shiftKey  = ShiftKey;

        switch (key)
        {
            // Function keys map to fixed codes below 32; between F9 and F10 the sequence skips 27,
            // which Escape returns.
            case Key.F1: return 18;
            case Key.F2: return 19;
            case Key.F3: return 20;
            case Key.F4: return 21;
            case Key.F5: return 22;
            case Key.F6: return 23;
            case Key.F7: return 24;
            case Key.F8: return 25;
            case Key.F9: return 26;
            case Key.F10: return 28;
            case Key.F11: return 29;
            case Key.F12: return 30;

            // With Shift, the digit row returns the ASCII code of the US-layout symbol above the
            // digit, for example Number1 gives 33 ('!') instead of 49 ('1').
            case Key.Number0: return shiftKey ? 41 : 48;
            case Key.Number1: return shiftKey ? 33 : 49;
            case Key.Number2: return shiftKey ? 64 : 50;
            case Key.Number3: return shiftKey ? 35 : 51;
            case Key.Number4: return shiftKey ? 36 : 52;
            case Key.Number5: return shiftKey ? 37 : 53;
            case Key.Number6: return shiftKey ? 94 : 54;
            case Key.Number7: return shiftKey ? 38 : 55;
            case Key.Number8: return shiftKey ? 42 : 56;
            case Key.Number9: return shiftKey ? 40 : 57;

            // Case flips when exactly one of Shift and CapsLock is active: Shift alone gives 65
            // ('A'), and Shift with CapsLock gives 97 ('a').
            case Key.A: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 65 : 97;
            case Key.B: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 66 : 98;
            case Key.C: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 67 : 99;
            case Key.D: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 68 : 100;
            case Key.E: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 69 : 101;
            case Key.F: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 70 : 102;
            case Key.G: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 71 : 103;
            case Key.H: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 72 : 104;
            case Key.I: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 73 : 105;
            case Key.J: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 74 : 106;
            case Key.K: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 75 : 107;
            case Key.L: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 76 : 108;
            case Key.M: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 77 : 109;
            case Key.N: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 78 : 110;
            case Key.O: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 79 : 111;
            case Key.P: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 80 : 112;
            case Key.Q: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 81 : 113;
            case Key.R: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 82 : 114;
            case Key.S: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 83 : 115;
            case Key.T: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 84 : 116;
            case Key.U: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 85 : 117;
            case Key.V: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 86 : 118;
            case Key.W: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 87 : 119;
            case Key.X: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 88 : 120;
            case Key.Y: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 89 : 121;
            case Key.Z: return (shiftKey && !capsLock) || (!shiftKey && capsLock) ? 90 : 122;
            case Key.Enter: return 13;
            case Key.Escape: return 27;
            case Key.Space: return 32;
            case Key.Tab: return shiftKey ? 11: 9;
            case Key.BackSpace: return 8;
            // Punctuation keys return the unshifted or shifted ASCII symbol of a US layout, for
            // example Slash gives 47 ('/') or 63 ('?').
            case Key.Tilde: return shiftKey ? 126 : 96;
            case Key.Minus: return shiftKey ? 95 : 45;
            case Key.Plus: return shiftKey ? 43 : 61;
            case Key.BracketLeft: return shiftKey ? 123 : 91;
            case Key.BracketRight: return shiftKey ? 125 : 93;
            case Key.BackSlash: return shiftKey ? 124 : 92;
            case Key.Semicolon: return shiftKey ? 58 : 59;
            case Key.Quote: return shiftKey ? 34 : 39;
            case Key.Comma: return shiftKey ? 60 : 44;
            case Key.Period: return shiftKey ? 62 : 46;
            case Key.Slash: return shiftKey ? 63 : 47;
            // Editing and arrow keys use the codes 2–7 and 14–17, which sit below 32, where
            // printable ASCII starts.
            case Key.Insert: return 2;
            case Key.Delete: return 3;
            case Key.Home: return 4;
            case Key.End: return 5;
            case Key.PageUp: return 6;
            case Key.PageDown: return 7;
            case Key.Left: return 14;
            case Key.Right: return 15;
            case Key.Up: return 16;
            case Key.Down: return 17;
            // Without NumLock, each keypad key returns the code of the navigation key printed on
            // it: Keypad7 gives 4 like Home, and Keypad2 gives 17 like Down. Keypad5 gives 0.
            case Key.Keypad0: return numLock ? 48 : 2;
            case Key.Keypad1: return numLock ? 49 : 5;
            case Key.Keypad2: return numLock ? 50 : 17;
            case Key.Keypad3: return numLock ? 51 : 7;
            case Key.Keypad4: return numLock ? 52 : 14;
            case Key.Keypad5: return numLock ? 53 : 0;
            case Key.Keypad6: return numLock ? 54 : 15;
            case Key.Keypad7: return numLock ? 55 : 4;
            case Key.Keypad8: return numLock ? 56 : 16;
            case Key.Keypad9: return numLock ? 57 : 6;
            // The operator keys and KeypadEnter return the codes of the matching main-keyboard
            // symbols whatever the NumLock state.
            case Key.KeypadDivide: return 47;
            case Key.KeypadMultiply: return 42;
            case Key.KeypadSubtract: return 45;
            case Key.KeypadAdd: return 43;
            case Key.KeypadDecimal: return numLock ? 46 : 3;
            case Key.KeypadEnter: return 13;
            // Any key not listed, such as a modifier pressed alone, returns 0, the same value as
            // Keypad5 without NumLock.
            default:    return 0;
        }
    }
}
