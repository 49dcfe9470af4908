/*
 * Wraps a code view in an editor that handles editing keys, adds a Run menu and toolbar buttons,
 * and forwards compile, run and debug requests to the owning process. The six-argument Constructor
 * stores canCompile and canDebug. AttachMenus reads them to choose which menu items and buttons to
 * add, and DetachMenus reads them to remove those buttons again, so both must keep their values
 * between attach and detach. Each menu item and button sends a message back to this object.
 * messageHandler relays "compile", "run" and "debug" to the process and answers "arguments" with
 * an input box, whose callback onRunArguments stores the typed text in codeArguments.
 */
using System;

namespace BrivoZo.Liquid
{
    public class CodeEditor : CodeView
    {
        /// <summary>
        /// Set by the six-argument Constructor; they decide both which Run items and buttons
        /// AttachMenus adds and which buttons DetachMenus removes.
        /// </summary>
        protected bool canCompile;
        protected bool canDebug;
        protected MenuBar menuBar;
        /// <summary>
        /// Built on the first AttachMenus and reused by later ones, because DetachMenus only takes
        /// it off the bar; shutdown frees it.
        /// </summary>
        protected Menu runMenu;
        protected ToolBar toolBar;
        /// <summary>
        /// Handles returned by the toolbar as each item is added, kept so DetachMenus can remove
        /// exactly those items; they are reset to 0 after removal.
        /// </summary>
        protected int toolBarCompileButton;
        protected int toolBarRunButton;
        protected int toolBarDebugButton;
        protected int toolBarSeparator;

        // Properties
        public bool CanCompile
        {
            get { return canCompile; }
        }

        public bool CanDebug
        {
            get { return canDebug; }
        }

        // Constructor
        public CodeEditor(Exec.Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return $"CodeEditor (Size: {documentWidth}x{documentHeight})";
        }

        /// <summary>
        /// A null code raises NullObject and returns before anything is set, leaving both flags
        /// false.
        /// </summary>
        public void Constructor(int width, int height, Code code, bool lineNumbers, bool canCompile, bool canDebug)
        {
            if (code == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            Constructor(width, height, code, lineNumbers);
            showCursor = true;
            this.canCompile = canCompile;
            this.canDebug = canDebug;
            ShowStatusBar();
        }

        /// <summary>
        /// The Run menu is built only while runMenu is null, so its items reflect the flags at the
        /// first attach. With canCompile true and canDebug false it reads Compile, separator, Run,
        /// separator, Arguments. Toolbar buttons, unlike the menu, are added anew on every attach.
        /// </summary>
        public override void AttachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            base.AttachMenus(menuBar, toolBar);
            this.menuBar = menuBar;

            if (menuBar != null)
            {
                if (runMenu == null)
                {
                    runMenu = menuBar.NewMenu("Run");

                    if (canCompile)
                    {
                        runMenu.AddMenuItem(MenuState.Enabled, 0, "Compile", this, "compile");
                        runMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
                    }

                    runMenu.AddMenuItem(MenuState.Enabled, 0, "Run", this, "run");

                    if (canDebug)
                    {
                        runMenu.AddMenuItem(MenuState.Enabled, 0, "Debug", this, "debug");
                    }

                    runMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
                    runMenu.AddMenuItem(MenuState.Enabled, 0, "Arguments", this, "arguments");
                }

                menuBar.AddMenu(runMenu);
            }

            this.toolBar = toolBar;

            if (toolBar != null)
            {
                if (canCompile)
                {
                    toolBarCompileButton = toolBar.AddButton("Compile", 200, "Compile", this, "compile");
                }

                toolBarRunButton = toolBar.AddButton("Play", 201, "Run", this, "run");

                if (canDebug)
                {
                    toolBarDebugButton = toolBar.AddButton("Bug", 202, "Debug", this, "debug");
                }

                toolBarSeparator = toolBar.AddSeparator();
            }
        }

        /// <summary>
        /// Items are removed in reverse order of addition, and the same flags guard each removal as
        /// guarded its addition; the base class is detached last.
        /// </summary>
        public override void DetachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            if (menuBar != null)
            {
                menuBar.RemoveMenu(runMenu);
            }

            if (toolBar != null)
            {
                toolBar.RemoveItem(toolBarSeparator);

                if (canDebug)
                {
                    toolBar.RemoveItem(toolBarDebugButton);
                }

                toolBar.RemoveItem(toolBarRunButton);

                if (canCompile)
                {
                    toolBar.RemoveItem(toolBarCompileButton);
                }

                this.toolBar = null;
                toolBarCompileButton = 0;
                toolBarRunButton = 0;
                toolBarDebugButton = 0;
                toolBarSeparator = 0;
            }

            base.DetachMenus(menuBar, toolBar);
        }

        /// <summary>
        /// Called when the input box closes; only a return value of 1 replaces codeArguments, and
        /// any other value keeps the previous arguments.
        /// </summary>
        protected virtual void onRunArguments(Window window)
        {
            InputBox inputBox = window as InputBox;

            if (window.ReturnValue == 1)
            {
                string codeArguments = inputBox.GetInput();
                this.codeArguments = codeArguments;
            }
        }

        // Events

        public override void onKeyDown(Object from, Object to, int key)
        {
            // Keys aimed at another object, and keys not handled below, fall through to the base
            // view.
            if (to == this)
            {
                bool shiftPressed = Sprockets.Input.ShiftKey;

                // With Control held only Z, Y, X and V are handled here; every other Control
                // combination goes to the base view.
                if (Sprockets.Input.ControlKey)
                {
                    switch (key)
                    {
                        case (int)LiquidKey.Z:
                            code.Undo();
                            return;
                        case (int)LiquidKey.Y:
                            code.Redo();
                            return;
                        case (int)LiquidKey.X:
                            code.Cut();
                            return;
                        case (int)LiquidKey.V:
                            code.Paste();
                            return;
                    }
                }
                else
                {
                    switch ((LiquidKey)key)
                    {
                        case LiquidKey.Insert:
                            code.ToggleInsertMode();
                            return;
                        case LiquidKey.Delete:
                            // Plain Delete removes the character to the right; Shift+Delete
                            // removes the whole line.
                            if (!shiftPressed)
                            {
                                code.DeleteToRight(true);
                            }
                            else
                            {
                                code.DeleteLine();
                            }
                            return;
                        case LiquidKey.Backspace:
                            code.DeleteToLeft();
                            return;
                        case LiquidKey.Enter:
                            // The new line is padded with spaces equal to the smaller of the
                            // cursor column and the gap between the two start indexes. With a gap
                            // of 8 and the cursor at column 4, four spaces follow the newline.
                            int cl = code.CursorIndex;
                            int cs = code.GetStartIndex(cl);
                            int ce = code.GetStartIndex(cl, true);
                            int cw = ce - cs;
                            int indent = Math.Min(code.GetCursorX(), cw);
                            code.Print('\n');

                            for (int i = 0; i < indent; i++)
                            {
                                code.Print(' ', true);
                            }
                            return;
                        case LiquidKey.Tab:
                            code.Indent();
                            return;
                        case LiquidKey.ShiftTab:
                            code.Unindent();
                            return;
                    }

                    // Printable ASCII, codes 32 to 126, is inserted as text; other unhandled keys
                    // reach the base view.
                    if (key >= 32 && key <= 126)
                    {
                        code.Print((char)key);
                        return;
                    }
                }
            }

            base.onKeyDown(from, to, key);
        }

        protected override void messageHandler(Message message)
        {
            // Only messages addressed to this editor are handled; others, and unknown types, go to
            // the base handler.
            if (message.To == this)
            {
                switch (message.Type)
                {
                    case "compile":
                        SendMessage(process, "compile", "");
                        return;
                    case "run":
                        SendMessage(process, "run", message.Parameters);
                        return;
                    case "debug":
                        SendMessage(process, "debug", message.Parameters);
                        return;
                    case "arguments":
                        // Nothing happens when the process is not an AppKit or a modal window is
                        // already open, so a second Arguments request cannot stack a dialog on top
                        // of the first.
                        AppKit appKit = process as AppKit;

                        if (appKit != null)
                        {
                            if (appKit.ModalWindow == null)
                            {
                                appKit.InputBox("Enter the arguments to pass.", appKit.Name, codeArguments, onRunArguments);
                            }
                        }

                        return;
                }
            }

            base.messageHandler(message);
        }

        // Virtual

        protected override void shutdown()
        {
            // The Run menu is freed before the base shutdown; the menu bar and toolbar references
            // are dropped only afterwards.
            sandbox.ObjectPool.Free(runMenu);
            runMenu = null;
            base.shutdown();
            menuBar = null;
            toolBar = null;
        }
    }
}
