/*
 * Provides the base for windowed applet processes. The constructor runs init, which sets the
 * scheduling quantum and flags and then calls the view, window and menu bar hooks in that order,
 * so a subclass's initView must set view before initWindow hands it to NewWindow. Each Next pass
 * either stops the process once the window has closed, or pumps messages, updates the child GUI
 * objects and parks the process in Waiting. Open and Close work in two phases: the first call acts
 * on the window and waits, and later calls return until the alarm clock passes, then resume
 * Running. Mouse messages are routed to virtual hooks for subclasses, and shutdown frees the three
 * GUI objects.
 */
using BrivoZo;
using BrivoZo.Exec;
using BrivoZo.Liquid;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class AppletKit : Process
    {
        /// <summary>
        /// When false, Open leaves the window unopened. init sets it to true before initView runs,
        /// so a subclass's initView can clear it, as Applet does for the autoopen property.
        /// </summary>
        protected bool autoOpen;
        /// <summary>
        /// Raised at the end of each Next and Wait pass; init starts it false.
        /// </summary>
        protected bool timeToRender;
        protected MenuBar menuBar;
        protected Window window;
        protected View view;

        public MenuBar MenuBar => menuBar;

        public Window Window => window;

        public View View => view;

        public AppletKit(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect() => "AppletKit " + name;

        public void Constructor(string arguments)
        {
            base.Constructor(arguments);
            init();
        }

        protected override void setLiquidClass()
        {
            name = "AppletKit";
        }

        private void init()
        {
            PCB.Quantum = 2000;
            timeToRender = false;
            autoOpen = true;

            // Order matters: initWindow passes view to NewWindow and gives it focus, so the view
            // has to exist first. The initView in this class does nothing, which leaves view null
            // unless a subclass sets it.
            initView();
            initWindow(); //! not checking for initialization errors
            initMenuBar();
        }

        protected virtual void initView()
        {
        }

        /// <summary>
        /// Creates the window around view, owned by this process, and turns its min/max setting on.
        /// Focus then moves to the view so input goes to the applet content.
        /// </summary>
        protected virtual void initWindow()
        {
            window = sandbox.ObjectFactory.NewWindow(name, view, thisId);
            window.MinMax(true);
            // This subscription is what lets eventHandler see the window reach Closed and
            // broadcast processRemoving.
            SubscribeEvent(window, "windowStateChanged");
            sandbox.Focus = view;
        }

        protected virtual void initMenuBar()
        {
            menuBar = sandbox.ObjectFactory.NewMenuBar(thisId);
            // The menu bar is kept out of the render tree and is shown directly.
            menuBar.IncludeInRenderTree = false;
            menuBar.Show();
        }

        public override void Next()
        {
            // When autoClosed is false and the window has reached Closed, the process stops
            // without pumping any more messages.
            if (!autoClosed && window.IsClosed)
            {
                Stop();
                return;
            }

            RunMessagePump();

            sandbox.ObjectTrees.UpdateChildren(thisId); // dispatches our guis

            timeToRender = true;

            // interpreter stays running until user terminates...
            if (!IsA(LiquidClass.BasicInterpreter) && IsRunning)
            {
                // Unless the process is a basic interpreter, it parks after a single pass; Wait
                // below keeps pumping messages while it is parked.
                SetState(ProcessState.Waiting);
            }
        }

        /// <summary>
        /// While parked, the base wait logic runs first, then pending messages are still handled so
        /// the GUI stays responsive.
        /// </summary>
        public override void Wait()
        {
            base.Wait();
            RunMessagePump(); // keep running
            timeToRender = true;
        }

        /// <summary>
        /// This only starts closing the window. WindowKit.Close ignores repeat calls once the
        /// window is Closing or Closed.
        /// </summary>
        protected void close()
        {
            window.Close(); // unconditional - call only this method for window close
        }

        /// <summary>
        /// WindowKit.Open does nothing when the window is already Opening, Opened or Closed, so a
        /// closed window cannot be reopened through this method.
        /// </summary>
        protected void open()
        {
            window.IncludeInRenderTree = false; // window and its children inserted at top level - they're freed automatcially
            window.Open();
        }

        /// <summary>
        /// This is a two-phase call. Called while Running, it closes the window, sets alarmClock
        /// 500000 ahead of clock and waits. Later calls return while clock is below alarmClock,
        /// then reset it and resume. Example: at clock 1000 the alarm is set to 501000; a call at
        /// 200000 returns, and a call at 501000 sets Running.
        /// </summary>
        public override void Close()
        {
            base.Close();

            if (IsRunning)
            {
                close();
                alarmClock = clock + 500000;
                SetState(ProcessState.Waiting);
            }
            else
            {
                if (clock < alarmClock)
                {
                    return;
                }

                alarmClock = 0;
                SetState(ProcessState.Running);
            }
        }

        /// <summary>
        /// Follows the same two-phase pattern as Close. When autoOpen is false, the first phase
        /// does nothing beyond base.Open, and the process keeps running with the window unopened.
        /// </summary>
        public override void Open()
        {
            base.Open();

            if (IsRunning)
            {
                if (autoOpen)
                {
                    open(); // dispatchable = window, applet should be running before opening window...
                    alarmClock = clock + 500000;
                    SetState(ProcessState.Waiting);
                }
            }
            else
            {
                if (clock < alarmClock)
                {
                    return;
                }

                alarmClock = 0;
                SetState(ProcessState.Running);
            }
        }

        /// <summary>
        /// Returns true if the process, its window, its view or either of the view's scroll bars
        /// holds focus. A null window or view is skipped.
        /// </summary>
        protected bool hasFocus()
        {
            if (HasFocus)
            {
                return true;
            }

            if (window != null && window.HasFocus)
            {
                return true;
            }

            if (view != null)
            {
                if (view.HasFocus)
                {
                    return true;
                }

                if (view.HSB != null && view.HSB.HasFocus)
                {
                    return true;
                }

                if (view.VSB != null && view.VSB.HasFocus)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Asks the object pool whether the currently focused object belongs to this process.
        /// </summary>
        protected bool belongsTo()
        {
            return sandbox.ObjectPool.BelongsTo(sandbox.Focus, this);
        }

        public void Background(uint color)
        {
            // Alpha is forced to 255, so a color given with any alpha value is applied fully
            // opaque.
            color = Color.WithAlpha(color, 255);
            window.Background(color); // window background overwrites view background
        }

        public uint GetBackground()
        {
            return window.BackgroundColor;
        }

        /// <summary>
        /// Converts the screen mouse X into view coordinates by taking away the window's left edge
        /// and adding the view's scroll offset. Example: mouse at 300, window x at 100 and offset
        /// 40 give 300 - (100 - 40) = 240.
        /// </summary>
        public override int GetMouseX()
        {
            int currentMouseX = Input.MouseXPosition;
            int winX = window.GetAttribute("x-position").CastToInt();
            int winXOffset = window.View.XOffset;
            int xPos = currentMouseX - (winX - winXOffset);
            return xPos;
        }

        /// <summary>
        /// Does the same for Y. Example: mouse at 250, window y at 50 and offset 0 give 200.
        /// </summary>
        public override int GetMouseY()
        {
            int currentMouseY = Input.MouseYPosition;
            int winY = window.GetAttribute("y-position").CastToInt();
            int winYOffset = window.View.YOffset;
            int yPos = currentMouseY - (winY - winYOffset);
            return yPos;
        }

        public void ResizeWindow(int width, int height)
        {
            // The 17 pixels make room for each scrollbar present, and Window.HEADER adds the title
            // bar, so the numbers describe content size. Example: 400x300 with a vertical bar
            // gives 417 x (300 + HEADER).
            int resizeWindowWidth = width + (window.View.HasVSB ? 17 : 0);
            int resizeWindowHeight = height + (window.View.HasHSB ? 17 : 0) + Window.HEADER;

            window.ResizeWindow(resizeWindowWidth, resizeWindowHeight, true);
        }

        /// <summary>
        /// Uses the same padding as ResizeWindow, so the limit is given as a content size.
        /// </summary>
        public void SetWindowMaxSize(int width, int height)
        {
            int maxWindowWidth = width + (window.View.HasVSB ? 17 : 0);
            int maxWindowHeight = height + (window.View.HasHSB ? 17 : 0) + Window.HEADER;

            window.SetMaxSize(maxWindowWidth, maxWindowHeight);
        }

        /// <summary>
        /// Pads the minimum in the same way, so content size stays the unit for all three size
        /// calls.
        /// </summary>
        public void SetWindowMinSize(int width, int height)
        {
            int minWindowWidth = width + (window.View.HasVSB ? 17 : 0);
            int minWindowHeight = height + (window.View.HasHSB ? 17 : 0) + Window.HEADER;

            window.SetMinSize(minWindowWidth, minWindowHeight);
        }

        public void UnlimitedMaxSize()
        {
            window.UnlimitedMaxSize();
        }

        /// <summary>
        /// These virtual hooks are called by messageHandler for the matching mouse message and do
        /// nothing here.
        /// </summary>
        public virtual void onMouseMove(Object from, Object to, int x, int y)
        {
            // implemented by derived classes
        }

        public virtual void onMouseDown(Object from, Object to, int region)
        {
            // implemented by derived classes
        }

        public virtual void onMouseUp(Object from, Object to, int region)
        {
            // implemented by derived classes
        }

        public virtual void onClicked(Object from, Object to, int region)
        {
            // implemented by derived classes
        }

        public virtual void onDoubleClicked(Object from, Object to, int region)
        {
            // implemented by derived classes
        }

        public virtual void onMouseWheel(Object from, Object to, int delta)
        {
            // implemented by derived classes
        }

        /// <summary>
        /// Mouse messages become hook calls, with the parameter string parsed as an int region or
        /// wheel delta. Any other message addressed to this process is checked for process
        /// commands, and everything left over goes to the base handler.
        /// </summary>
        protected override void messageHandler(Message message)
        {
            Object from = message.From;
            Object to = message.To;
            string type = message.Type;
            string parameters = message.Parameters;

            switch (type)
            {
                case "mouseMove": // mouse moved inside view
                    {
                        int x = 0;
                        int y = 0;
                        onMouseMove(from, to, x, y);
                        break;
                    }

                case "mouseDown":
                    {
                        int region = Util.Int(parameters);

                        // Any mouseDown outside regions 2, 3 and 4 brings the window to the front
                        // before the hook runs. For example, region 1 activates the window and
                        // region 3 does not.
                        if (region != 2 && region != 3 && region != 4)
                        {
                            window.Activate();
                        }

                        onMouseDown(from, to, region);
                        break;
                    }

                case "mouseUp":
                    {
                        int region = Util.Int(parameters);
                        onMouseUp(from, to, region);
                        break;
                    }

                case "clicked":
                    {
                        int region = Util.Int(parameters);
                        onClicked(from, to, region);
                        break;
                    }

                case "doubleClicked":
                    {
                        int region = Util.Int(parameters);
                        onDoubleClicked(from, to, region);
                        break;
                    }

                case "mouseWheel":
                    {
                        int delta = Util.Int(parameters);
                        onMouseWheel(from, to, delta);
                        break;
                    }

                default:
                    {
                        // Only messages addressed to the process itself are treated as process
                        // commands; messages for other objects pass to base unchanged.
                        if (message.To == this)
                        {
                            switch (message.Type)
                            {
                                case "about":
                                    {
                                        // override this method to do something - otherwise, ignore the message...
                                        break;
                                    }

                                case "processCloseRequest":
                                    {
                                        // A close request ends the whole process, processClose
                                        // only closes the window, and forceProcessExit stops at
                                        // once through StopNow.
                                        Exit();
                                        break;
                                    }

                                case "processClose":
                                    {
                                        close();
                                        break;
                                    }

                                case "forceProcessExit":
                                    {
                                        StopNow();
                                        break;
                                    }

                                default:
                                    base.messageHandler(message);
                                    break;
                            }
                        }
                        else
                        {
                            base.messageHandler(message);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// The base handler runs first. A windowStateChanged from this process's own window
        /// carrying Closed's int value, which is the format WindowKit.changeState uses, then tells
        /// the root to broadcast processRemoving with this process's id.
        /// </summary>
        protected override void eventHandler(Event evt)
        {
            base.eventHandler(evt);

            if (evt.From == window && evt.Type == "windowStateChanged" && Util.Int(evt.Parameters) == (int)WindowState.Closed)
            {
                sandbox.Root.BroadcastEvent("processRemoving", $"{thisId}");
            }
        }

        /// <summary>
        /// The window close is requested before base disposal runs.
        /// </summary>
        protected override void dispose()
        {
            close();
            base.dispose();
        }

        /// <summary>
        /// Frees the menu bar, window and view through the pool and clears each field, then lets
        /// the base class finish.
        /// </summary>
        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(menuBar);
            menuBar = null;

            sandbox.ObjectPool.Free(window);
            window = null;

            sandbox.ObjectPool.Free(view);
            view = null;

            base.shutdown();
        }
    }
}
