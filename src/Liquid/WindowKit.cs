/*
 * Serves as the base for compositor-managed windows, driven by a WindowState state machine. Open,
 * Close, Minimize and Restore only move the state to a transitional value through changeState,
 * which broadcasts windowStateChanged with the state's int. interrupt then carries out the
 * transition on later ticks, either at once or, when the EFX flag is set, by starting alpha, move
 * and scale animations and finishing once the tint transition has ended. Mouse down and up on the
 * window itself drive dragging through the Moving state. The constructor registers the window with
 * the compositor, and dispose removes it.
 */
using System;
using BrivoZo;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class WindowKit : GraphicElement
    {
        /// <summary>
        /// The length passed to every AlphaTo, MoveTo and ScaleTo animation.
        /// </summary>
        private const int DURATION = 250;
        private const int PRIORITY = 5000000;

        protected WindowState state;
        protected string title;
        protected WindowKitBitFlag windowKitFlags;
        protected int actionValue;
        protected int returnValue;
        /// <summary>
        /// The window position saved at the start of a drag or before minimizing; it is the base
        /// for drag moves and the target for Restore.
        /// </summary>
        protected int X;
        protected int Y;
        /// <summary>
        /// The mouse screen position when a drag started, used to measure how far the mouse has
        /// moved.
        /// </summary>
        protected int clickedX;
        protected int clickedY;

        public bool IsOpen
        {
            // True for every state except Closing and Closed, which includes None and Minimized.
            get => state != WindowState.Closing && state != WindowState.Closed;
        }

        public bool IsOpened
        {
            get => state == WindowState.Opened;
        }

        public bool IsMinimized
        {
            get => state == WindowState.Minimized;
        }

        public bool IsRestored
        {
            // True for every state except Minimizing and Minimized, so a Closed window also counts
            // as restored.
            get => state != WindowState.Minimizing && state != WindowState.Minimized;
        }

        public bool IsClosing
        {
            get => state == WindowState.Closing;
        }

        public bool IsClosed
        {
            get => state == WindowState.Closed;
        }

        public bool IsActive
        {
            get => sandbox.Compositor.ActiveWindowKit == this;
        }

        public WindowState State
        {
            get => state;
        }

        public string Title
        {
            get => title;
        }

        public WindowKitBitFlag WindowKitFlags
        {
            get => windowKitFlags;
        }

        public int ActionValue
        {
            get => actionValue;
            set => actionValue = value;
        }

        public int ReturnValue
        {
            get => returnValue;
            set => returnValue = value;
        }

        public WindowKit(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect() => "WindowKit";

        public void Constructor(string title, WindowKitBitFlag windowKitFlags)
        {
            Constructor();

            // Default expands to the switcher, effects, centered and movable flags together.
            if (windowKitFlags == WindowKitBitFlag.Default)
            {
                windowKitFlags = WindowKitBitFlag.Switcher | WindowKitBitFlag.EFX | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
            }

            state = WindowState.None;
            this.title = title;
            this.windowKitFlags = windowKitFlags;
            actionValue = 0;
            returnValue = 0;
            X = 0;
            Y = 0;
            clickedX = 0;
            clickedY = 0;

            // The window starts fully transparent; the Opening step in interrupt makes it visible.
            Alpha(0);

            RegisterEvent("windowStateChanged");
            RegisterEvent("windowActivate");
            RegisterEvent("windowDeactivate");

            sandbox.Compositor.AddWindow(this);
            // Priority rises with the size of the compositor's window list, read after this window
            // is added. For example, a list of 3 gives 5000003.
            Priority = PRIORITY + sandbox.Compositor.WindowKits.Count;
        }

        /// <summary>
        /// Every state change is broadcast, and reaching Closed also echoes a windowClosed message.
        /// </summary>
        protected void changeState(WindowState windowState)
        {
            state = windowState;
            BroadcastEvent("windowStateChanged", $"{(int)state}");

            if (state == WindowState.Closed)
            {
                EchoMessage("windowClosed", "");
            }
        }

        /// <summary>
        /// Does nothing once the window is Closed. It raises the window and broadcasts only when
        /// the window is not already active, so repeat calls send nothing.
        /// </summary>
        public void Activate()
        {
            if (state == WindowState.Closed)
            {
                return;
            }

            if (!IsActive)
            {
                sandbox.Compositor.MoveToTop(this);

                BroadcastEvent("windowActivate", "");
            }
        }

        /// <summary>
        /// Stores the return value and enters Closing. Calls made while the window is already
        /// Closing or Closed are ignored, so the first return value is the one kept.
        /// </summary>
        public void Close(int returnValue = 0)
        {
            if (state == WindowState.Closing || state == WindowState.Closed)
            {
                return;
            }

            this.returnValue = returnValue;
            changeState(WindowState.Closing);
        }

        /// <summary>
        /// Without checking state, hands activation to the compositor's top window and broadcasts
        /// windowDeactivate.
        /// </summary>
        public void Deactivate()
        {
            sandbox.Compositor.ActivateTopWindow();

            BroadcastEvent("windowDeactivate", "");
        }

        public virtual void Minimize()
        {
            if (state == WindowState.Minimizing || state == WindowState.Closed)
            {
                return;
            }

            changeState(WindowState.Minimizing);
        }

        /// <summary>
        /// A Closed window stays closed: Open ignores it, just as it ignores windows that are
        /// already Opening or Opened.
        /// </summary>
        public void Open()
        {
            if (state == WindowState.Opening || state == WindowState.Opened || state == WindowState.Closed)
            {
                return;
            }

            changeState(WindowState.Opening);
        }

        public void Rename(string title)
        {
            this.title = title;
        }

        public virtual void Restore()
        {
            if (state == WindowState.Restoring || state == WindowState.Closed)
            {
                return;
            }

            changeState(WindowState.Restoring);
        }

        /// <summary>
        /// A press on the frame itself activates the window and, if it is movable and not closing,
        /// starts a drag by recording the window position and the mouse position. A press on a
        /// child activates the window and then falls through to base. A press on a Closed window
        /// goes straight to base.
        /// </summary>
        public override void onMouseDown(Object from, Object to, int region)
        {
            if (state != WindowState.Closed)
            {
                if (to == this)
                {
                    Activate();

                    if ((windowKitFlags & WindowKitBitFlag.Movable) != 0 && state != WindowState.Closing)
                    {
                        changeState(WindowState.Moving);
                        X = GetAttribute("x-position").CastToInt();
                        Y = GetAttribute("y-position").CastToInt();
                        clickedX = Input.MouseXPosition;
                        clickedY = Input.MouseYPosition;
                    }

                    return;
                }
                else
                {
                    Activate();
                }
            }

            base.onMouseDown(from, to, region);
        }

        public override void onMouseUp(Object from, Object to, int region)
        {
            // Releasing on the frame ends a drag by returning the window to Opened; in any other
            // state it changes nothing. Releases elsewhere go to base.
            if (state != WindowState.Closed && to == this)
            {
                if (state == WindowState.Moving)
                {
                    changeState(WindowState.Opened);
                }
            }
            else
            {
                base.onMouseUp(from, to, region);
            }
        }

        /// <summary>
        /// A double-click on the frame itself closes the window with return value 0.
        /// </summary>
        public override void onDoubleClicked(Object from, Object to, int region)
        {
            if (state != WindowState.Closed && to == this)
            {
                Close(); // always unconditional
            }
            else
            {
                base.onDoubleClicked(from, to, region);
            }
        }

        /// <summary>
        /// Runs each tick after the base step and advances the transitional states. With EFX set,
        /// each step waits until the tint transition ends, then uses the tint's top byte to decide
        /// whether to start the animation or finish the state change.
        /// </summary>
        protected override void interrupt(int deltaTime)
        {
            base.interrupt(deltaTime);

            bool useEFX = (windowKitFlags & WindowKitBitFlag.EFX) != 0;
            Attribute tint = GetAttribute("tint");

            switch (state)
            {
                case WindowState.None:
                    {
                        break;
                    }

                case WindowState.Opening:
                    {
                        if (!useEFX)
                        {
                            Show();
                            Alpha(255);
                            Activate();
                            changeState(WindowState.Opened);
                        }
                        else if (!tint.IsInTransition)
                        {
                            uint color = tint.CastToColor();

                            // Trace: on the first pass the top byte is below 0xff, so the fade-in
                            // starts. Later passes are skipped while the transition runs. Once it
                            // ends, the byte equals 0xff and the state becomes Opened.
                            if ((color & 0xff000000) != 0xff000000)
                            {
                                Show();
                                AlphaTo(255, DURATION);
                                Activate();
                            }
                            else
                            {
                                changeState(WindowState.Opened);
                            }
                        }
                        break;
                    }

                case WindowState.Opened:
                    {
                        break;
                    }

                case WindowState.Moving:
                    {
                        // Clamps the mouse to the game window and keeps it vertically at or below
                        // minPosY, then moves the window by the mouse's offset from the click.
                        // Example: a window at (100,200) clicked at (150,210), with the mouse now
                        // at (180,190) and minPosY 20, moves to (130,180).
                        int minPosY = 0;

                        if (process is AppletKit)
                        {
                            minPosY = Program.Header;
                        }
                        else
                        {
                            // For processes other than applets, the floor also takes in the menu
                            // bar height and, for an AppKit, the vertical position of its screen.
                            minPosY = Program.Header + Program.MenuBarHeight;

                            if (process is AppKit appKit)
                            {
                                int vsbPos = appKit.Screen.GetAttribute("y-position").CastToInt();
                                minPosY += vsbPos;
                            }
                        }

                        int currentMouseX = Math.Max(Math.Min(Input.MouseXPosition, Program.GameWindow.Width), 0);
                        int currentMouseY = Math.Max(Math.Min(Input.MouseYPosition, Program.GameWindow.Height), minPosY);

                        int deltaX = currentMouseX - clickedX;
                        int deltaY = currentMouseY - clickedY;

                        Move(X + deltaX, Y + deltaY);
                        break;
                    }

                case WindowState.Minimizing:
                    {
                        if (!useEFX)
                        {
                            // Saves the current position for Restore before snapping the window to
                            // (0,0) at scale 0.
                            X = GetAttribute("x-position").CastToInt();
                            Y = GetAttribute("y-position").CastToInt();
                            Alpha(0);
                            Move(0, 0);
                            Scale(0);
                            changeState(WindowState.Minimized);
                            Deactivate();
                            Hide();
                        }
                        else if (!tint.IsInTransition)
                        {
                            uint color = tint.CastToColor();

                            // While the top byte is non-zero, the window is still shown, so it
                            // shrinks toward the corner. Once the byte reaches zero, minimizing
                            // completes.
                            if ((color & 0xff000000) != 0)
                            {
                                X = GetAttribute("x-position").CastToInt();
                                Y = GetAttribute("y-position").CastToInt();
                                AlphaTo(0, DURATION);
                                MoveTo(0, 0, DURATION);
                                ScaleTo(0, DURATION);
                            }
                            else
                            {
                                changeState(WindowState.Minimized);
                                Deactivate();
                                Hide();
                            }
                        }
                        break;
                    }

                case WindowState.Minimized:
                    {
                        break;
                    }

                case WindowState.Restoring:
                    {
                        if (!useEFX)
                        {
                            Show();
                            Alpha(255);
                            // Returns the window to the position saved when it was minimized.
                            Move(X, Y);
                            Scale(1);
                            Activate();
                            changeState(WindowState.Restored);
                        }
                        else if (!tint.IsInTransition)
                        {
                            uint color = tint.CastToColor();

                            if ((color & 0xff000000) != 0xff000000)
                            {
                                Show();
                                AlphaTo(255, DURATION);
                                MoveTo(X, Y, DURATION);
                                ScaleTo(1, DURATION);
                                Activate();
                            }
                            else
                            {
                                changeState(WindowState.Restored);
                            }
                        }
                        break;
                    }

                case WindowState.Restored:
                    {
                        // Restored lasts a single tick and then becomes Opened, so listeners
                        // receive both broadcasts.
                        changeState(WindowState.Opened);
                        break;
                    }

                case WindowState.Closing:
                    {
                        if (!useEFX)
                        {
                            Alpha(0);
                            changeState(WindowState.Closed);
                            Deactivate();
                            Hide();
                        }
                        else if (!tint.IsInTransition)
                        {
                            uint color = tint.CastToColor();

                            // Fades out while the top byte is non-zero; once it reaches zero, the
                            // window is marked Closed, deactivated and hidden.
                            if ((color & 0xff000000) != 0)
                            {
                                AlphaTo(0, DURATION);
                            }
                            else
                            {
                                changeState(WindowState.Closed);
                                Deactivate();
                                Hide();
                            }
                        }
                        break;
                    }

                case WindowState.Closed:
                    {
                        break;
                    }
            }
        }

        public virtual void DrawToBackingStore()
        {
            // implemented by derived classes
        }

        /// <summary>
        /// Draws only while the owning process is Running, Waiting or Yielding.
        /// </summary>
        public void RefreshBackingStore()
        {
            if (process.IsRunning || process.IsWaiting || process.IsYielding)
            {
                DrawToBackingStore();
            }
        }

        protected override void dispose()
        {
            // Skips the removal when the sandbox or the compositor is null.
            sandbox?.Compositor?.RemoveWindow(this);
            base.dispose();
        }
    }
}
