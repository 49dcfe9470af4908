/*
 * Base for on-screen processes. It builds a screen, a menu bar with a process menu and an optional
 * view, registers the screen with the compositor and renders them. Draw re-renders only when Next
 * or Wait has set timeToRender, and otherwise restores the depth value saved after the last full
 * render. One modal window at a time is tracked; Wait checks it each pass, runs its handlers when
 * it closes and reactivates the menu bar. messageHandler turns mouse messages into overridable
 * callbacks and handles process commands such as about, quit and close.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using System;

namespace BrivoZo.Liquid;

public class AppKit: Process
{
    /// <summary>
    /// Set by Next and Wait, cleared by Draw after a full render.
    /// </summary>
    protected bool					timeToRender;
	/// <summary>
	/// True when this screen was created while the compositor had no screens; a backdrop app stops
	/// instead of closing its screen.
	/// </summary>
	protected bool					isBackdrop; 
    protected MenuBar				menuBar;
    protected Menu					processMenu;
    protected Screen				screen;
	protected float					clearDepth;
	/// <summary>
	/// Ortho depth value recorded after a full render and restored on frames that skip rendering.
	/// </summary>
	protected int					endDepthValue;
	protected View					view;
	/// <summary>
	/// At most one modal window; every show method ignores requests while this is non-null.
	/// </summary>
	protected Window				modalWindow;
    protected bool					dimScreen;
	/// <summary>
	/// windowHandler runs on each non-zero ActionValue of the modal window and once when it closes.
	/// windowPostHandler receives the return value after the window is freed.
	/// </summary>
	protected WindowHandler			windowHandler;
	protected WindowPostHandler		windowPostHandler;
    protected int					X;
	protected int					Y;
	protected int					clickedX;
	protected int					clickedY;
	protected bool					beep;
	/// <summary>
	/// A non-empty closeCaption makes Quit ask for confirmation instead of exiting; ExitBox sets it
	/// together with beep.
	/// </summary>
	protected string				closeCaption;
	protected bool					aboutBox;
	protected string				aboutLine1;
	protected string				aboutLine2;
	protected string				aboutLine3;

    public bool IsBackdrop
    {
        get { return isBackdrop; }
    }

    public MenuBar MenuBar
    {
        get { return menuBar; }
    }

    public Screen Screen
    {
        get { return screen; }
    }

    public View View
    {
        get { return view; }
    }

    public Window ModalWindow
    {
        get { return modalWindow; }
    }

    public AppKit(Sandbox sandbox, int id) : base(sandbox, id)
    {
    }

    public override string Inspect()
    {
        return "AppKit " + name;
    }

    public void Constructor(string arguments)
    {
        base.Constructor(arguments);
        init();
    }

    protected override void setLiquidClass()
    {
        name = "AppKit";
    }

    private void init()
    {
        // initScreen must run before initView, because App.initView reads screen.Width and
        // screen.Height.
        this.PCB.Quantum = 4000;

        timeToRender = true;
        beep = false;
        closeCaption = "";
        aboutBox = false;

        initScreen();
        initMenuBar();
        initView();

        screen.Refresh(true);
        sandbox.Compositor.AddScreen(screen);
    }

    protected virtual void initScreen()
    {
		int width = Program.ScreenWidth;
		int height = Program.ScreenHeight;

		// The width and height properties, converted with Util.Int, override the program's screen
		// size.
		if (properties.ContainsKey("width"))
			width = Util.Int(properties["width"]);

		if (properties.ContainsKey("height"))
			height = Util.Int(properties["height"]);

		// Evaluated before init adds this screen to the compositor, so only an app created when no
		// screens exist becomes the backdrop.
		isBackdrop = sandbox.Compositor.Screens.Count == 0;
		screen = sandbox.ObjectFactory.NewScreen(width, height, thisId);
		screen.IncludeInRenderTree = false;
		screen.Show();
		clearDepth = 1.0f;
		endDepthValue = 0;

        SubscribeEvent(screen, "screenStateChanged");
    }

    protected virtual void initMenuBar()
    {
		menuBar = sandbox.ObjectFactory.NewMenuBar(thisId);
		processMenu = menuBar.NewMenu(process.Name);
		// Only Quit starts enabled, and AboutBox later activates About. The "about" and
		// "processCloseRequest" command strings match message types handled in messageHandler.
		processMenu.AddMenuItem(MenuState.Grayed, 0, "About", "about", "");
		processMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
		processMenu.AddMenuItem(MenuState.Grayed, 0, "Settings", "settings", "");
		processMenu.AddMenuItem(MenuState.Grayed, 0, "Check for Updates", "checkForUpdates", "");
		processMenu.AddMenuItem(MenuState.Separator, 0, "", "", "");
		processMenu.AddMenuItem(MenuState.Enabled, 0, "Quit", "processCloseRequest", "");
		menuBar.AddMenu(processMenu);
		menuBar.IncludeInRenderTree = false;
		menuBar.Show();
    }

    protected virtual void initView()
    {
    }

    public virtual void Draw()
    {
		Framebuffer buffer = screen.BackingStore;
		Ortho ortho = buffer.Ortho;
		Perspective perspective = buffer.Perspective;

		if (timeToRender)
		{
			screen.Clear();

			if (view != null)
				view.VRender(view.LiquidClass, ortho);

			// The dimming rectangle covers the whole buffer, 0..Width-1 by 0..Height-1. It and the
			// modal window are drawn after the view, so they lie over it.
			if (modalWindow != null)
			{
				ortho.DepthLink(0, 0);

				if (dimScreen)
				{
					ortho.Ink = 0xA0000000;
					ortho.RectangleFill(0, 0, buffer.Width - 1, buffer.Height - 1);
				}

				if (modalWindow.IsVisible)
					modalWindow.VRender(modalWindow.LiquidClass, ortho);
			}

			// Saving the end depth lets frames without new rendering restore the same value.
			SaveEndDepthValue();
			timeToRender = false;
		}
		else
			RestoreEndDepthValue();
    }

    public override void Next()
    {
		// A screen closed without autoClosed stops the process. Otherwise the children are updated
		// and the next Draw re-renders.
		if (!autoClosed && screen.IsClosed)
		{
			Stop();
			return;
		}

		sandbox.ObjectTrees.UpdateChildren(thisId);
		timeToRender = true;
		if (IsRunning)
			SetState(ProcessState.Waiting);
    }

    public override void Wait()
    {
		base.Wait();

		if (modalWindow != null)
		{
			if (modalWindow.IsClosed)
			{
				// Handlers and the return value are copied to locals before the fields are cleared
				// and the window is freed. The post handler therefore runs with modalWindow
				// already null and may open a new modal window.
				WindowHandler windowHandlerTemp = windowHandler;
				WindowPostHandler W2 = windowPostHandler;
				int rv = modalWindow.ReturnValue;
				if (windowHandlerTemp != null)
				{
					windowHandlerTemp(modalWindow);
					windowHandlerTemp = null;
				}

				sandbox.ObjectPool.Free(modalWindow);
				modalWindow = null;
				windowHandler = null;
				windowPostHandler = null;
				menuBar.Active = true;
				if (W2 != null)
				{
					W2(rv);
					W2 = null;
				}
				// If the process finished during the handlers, returns before the message pump.
				if (IsFinished)
					return;
			}
			else if (modalWindow.ActionValue != 0)
			{
				WindowHandler W1 = windowHandler;
				if (W1 != null)
					W1(modalWindow);
				modalWindow.ActionValue = 0;
			}
		}

		RunMessagePump();
		timeToRender = true;
    }

    protected void close()
    {
		// A backdrop app never closes its screen; the process is stopped immediately instead.
		if (!isBackdrop)
			screen.Close();
		else
			StopNow();
    }

    protected void open()
    {
		if (!isBackdrop)
			screen.Open();
    }

    public override void Close()
    {
        base.Close();
        close();
    }

    public override void Open()
    {
        base.Open();
        open();
    }

    private Window createAboutBox()
    {
		// Returns null while another modal window is open. Labels are centred at x = 480/2 = 240
		// at heights 40, 100 and 130, and each label and the form are freed after use.
		if (modalWindow == null)
		{
			int width = 480;
			int height = 160;
			Form form = sandbox.ObjectFactory.NewForm(width, height, thisId);
			Font titleFont = sandbox.GetResourceFont("Sans", 40, FontFamily.Style.Bold);
			Font nameFont = sandbox.GetResourceFont("Sans", 20, FontFamily.Style.Regular);
			Font copyrightFont = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			Label label;

			label = form.AddLabel(aboutLine1, titleFont);
			label.Show();
			label.Move(width / 2, 40);
			sandbox.ObjectPool.Free(label);

			label = form.AddLabel(aboutLine2, nameFont);
			label.Show();
			label.Move(width / 2, 100);
			sandbox.ObjectPool.Free(label);

			label = form.AddLabel(aboutLine3, copyrightFont);
			label.Show();
			label.Move(width / 2, 130);
			sandbox.ObjectPool.Free(label);

			Window result = sandbox.ObjectFactory.NewWindow("About", form, thisId);
			sandbox.ObjectPool.Free(form);
			form = null;

			return result;
		}
		else
			return null;
    }

    protected bool hasFocus()
    {
		if (HasFocus)
			return true;

		if (screen != null && screen.HasFocus)
			return true;

		if (view != null)
		{
			if (view.HasFocus)
				return true;
			if (view.HSB != null && view.HSB.HasFocus)
				return true;
			if (view.VSB != null && view.VSB.HasFocus)
				return true;
		}

		return false;
    }

    protected bool belongsTo()
    {
		// Asks the object pool whether the sandbox's focused object belongs to this process.
		return sandbox.ObjectPool.BelongsTo(sandbox.Focus, this);
    }

    public void AboutBox(string line1, string line2 = "", string line3 = "")
    {
		// Activates the first item of the first menu, which is About in the process menu added
		// first by initMenuBar, and stores the lines for createAboutBox.
		menuBar.GetMenu(0).GetMenuItem(0).Activate();
		aboutBox = true;
		aboutLine1 = line1;
		aboutLine2 = line2;
		aboutLine3 = line3;
    }

    public void AddMenu(Menu menu)
    {
		menuBar.AddMenu(menu);
    }

    public void Background(uint color)
    {
		screen.Background(color);
    }

    public void Background(string path, bool smooth)
    {
		Image image = sandbox.ObjectFactory.NewImage(path, thisId);

		// Returns early when loading raised a process error; otherwise the image is stretched with
		// Fit.Fill and freed after being passed to the screen.
		if (process.IsErrorRaised)
			return;

		image.Smooth(smooth);
		Background(image, Fit.Fill);
		sandbox.ObjectPool.Free(image);
		image = null;
    }

    public void Background(Image image, Fit fit)
    {
		screen.Background(image, fit);
    }

    public void Background(Shader shader)
    {
		screen.Background(shader);
    }

    public void Border(uint color)
    {
		screen.Border(color);
    }

    public void ClearDepth(float depth)
    {
		clearDepth = depth;
    }

    public void ExitBox(string closeCaption)
    {
		beep = true;
		this.closeCaption = closeCaption;
    }

    public override int GetMouseX()
    {
		int xPosition = Input.MouseXPosition;
		Framebuffer backingStore = screen.BackingStore;
		int screenX = screen.GetAttribute("x-position").CastToInt();

		// Converts the global mouse x to screen-local by subtracting the centring offset and the
		// screen's x-position, then clamps it to 0..Width-1. Example: program width 1280, buffer
		// 800, x-position 0 and mouse 700 give 700 - 240 - 0 = 460.
		return Util.Clamp(xPosition - ((Program.ScreenWidth - backingStore.Width) / 2) - screenX, 0, backingStore.Width - 1);
    }

    public override int GetMouseY()
    {
		int yPosition = Input.MouseYPosition;
		Framebuffer backingStore = screen.BackingStore;
		int screenY = screen.GetAttribute("y-position").CastToInt();

		// Same conversion as GetMouseX, but it also subtracts the menu bar height.
		return Util.Clamp(yPosition - ((Program.ScreenHeight - backingStore.Height) / 2) - screenY - Program.MenuBarHeight, 0, backingStore.Height - 1);
    }

    public void InputBox(string caption, string title, string defaultText = "", WindowHandler windowHandler = null, WindowPostHandler windowPostHandler = null)
    {
		if (modalWindow == null)
		{
			InputBox inputBox = sandbox.ObjectFactory.NewInputBox(caption, title, defaultText, thisId);
			if (inputBox != null)
			{
				InternalShowModal(inputBox, true, windowHandler, windowPostHandler);
				// Focus goes to the box's input field, replacing the window focus set by
				// InternalShowModal.
				sandbox.Focus = inputBox.Input;
				sandbox.ObjectPool.Free(inputBox);
				inputBox = null;
			}
		}
    }

    public void InternalShowModal(Window window, bool dimScreen = true, WindowHandler windowHandler = null, WindowPostHandler windowPostHandler = null)
    {
		// Does nothing while a modal window is showing. It disables the menu bar, resets
		// ReturnValue to 0, opens the window and keeps a pooled copy in modalWindow, so callers
		// free their own reference right after, as InputBox and MessageBox do.
		if (modalWindow == null)
		{
			menuBar.Active = false;
			window.IncludeInRenderTree = false;
			window.ReturnValue = 0;
			window.Open();
			modalWindow = sandbox.ObjectPool.Copy(window) as Window;
			this.dimScreen = dimScreen;
			this.windowHandler = windowHandler;
			this.windowPostHandler = windowPostHandler;
			sandbox.Focus = window;
		}
    }

    public void MessageBox(string caption, string title, MessageBoxButtons messageBoxButtons = MessageBoxButtons.Ok, MessageBoxIcon messageBoxIcon = MessageBoxIcon.None, int defaultButton = 1, WindowHandler windowHandler = null, WindowPostHandler windowPostHandler = null)
    {
		if (modalWindow == null)
		{
			MessageBox messageBox = sandbox.ObjectFactory.NewMessageBox(caption, title, messageBoxButtons, messageBoxIcon, defaultButton, thisId);
			if (messageBox != null)
			{
				InternalShowModal(messageBox, true, windowHandler, windowPostHandler);
				sandbox.ObjectPool.Free(messageBox);
				messageBox = null;
			}
		}
    }

    public void ResizeScreen(int width, int height)
    {
		screen.ResizeScreen(width, height);
    }

	public void RestoreEndDepthValue()
	{
		screen.BackingStore.Ortho.DepthValue = endDepthValue;
	}

	public void SaveEndDepthValue()
	{
		Ortho ortho = screen.BackingStore.Ortho;
		endDepthValue = ortho.DepthValue;
	}

	public virtual void onMouseMove(Object from, Object to, int x, int y)
	{
	}

	public virtual void onMouseDown(Object from, Object to, int region)
	{
	}

	public virtual void onMouseUp(Object from, Object to, int region)
	{
	}

	public virtual void onClicked(Object from, Object to, int region)
	{
	}

	public virtual void onDoubleClicked(Object from, Object to, int region)
	{
	}

	public virtual void onMouseWheel(Object from, Object to, int delta)
	{
	}

	protected virtual void onExit(Window window)
	{
		// Exits only when the window's ReturnValue is 1; the confirmation box from
		// processCloseRequest passes this method as its handler.
		if (window.ReturnValue == 1)
		{
			process.PCB.State = ProcessState.Running;
			Exit();
		}
	}

    protected override void messageHandler(Message message)
    {
		Object from = message.From;
		Object to = message.To;
		string type = message.Type;
		string parameters = message.Parameters;

		switch (type)
		{
			case "mouseMove":
				{
					int x = 0;
					int y = 0;

					onMouseMove(from, to, x, y);
					break;
				}
			case "mouseDown":
				{
					sandbox.Compositor.DeactivateGlobalWindow();
					onMouseDown(from, to, Util.Int(parameters));
					break;
				}
			case "mouseUp":
				onMouseUp(from, to, Util.Int(parameters));
				break;
			case "clicked":
				onClicked(from, to, Util.Int(parameters));
				break;
			case "doubleClicked":
				onDoubleClicked(from, to, Util.Int(parameters));
				break;
			case "mouseWheel":
				onMouseWheel(from, to, Util.Int(parameters));
				break;
			default:
				// Commands are handled here only when addressed to this process. Screen-related
				// ones are forwarded to the screen with the same type and parameters, and anything
				// else goes to the base handler.
				if (message.To == this)
				{
					switch (message.Type)
					{
						case "dragDown":
						case "dragUp":
						case "flipToBack":
						case "flipToFront":
						case "toggleFullScreen":
							SendMessage(screen, message.Type, message.Parameters);
							break;
						case "about":
							if (modalWindow == null && aboutBox)
							{
								Window window3 = createAboutBox();
								if (window3 != null)
								{
									InternalShowModal(window3, true, null, null);
									sandbox.ObjectPool.Free(window3);
									window3 = null;
								}
							}
							break;
						case "processCloseRequest":
							// When ExitBox has set a caption and no modal window is open, Quit
							// shows a Yes/No warning with default button 2 and onExit as the
							// handler. Without a caption it exits directly.
							if (closeCaption != "")
							{
								if (modalWindow == null)
								{
									if (beep)
										Audio.Beep();
									MessageBox(closeCaption, name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, 2, onExit, null);
								}
							}
							else
								Exit();
							break;
						case "processClose":
							close();
							break;
						case "forceProcessExit":
							StopNow();
							break;
						default:
                            base.messageHandler(message);
							break;
					}
				}
				else
	                base.messageHandler(message);
				break;
		}
    }

    protected override void eventHandler(Event evt)
    {
        base.eventHandler(evt);
		// When the screen reports the Closed state, the root broadcasts a processRemoving event
		// carrying this process id.
		if (evt.From == screen && evt.Type == "screenStateChanged" && Util.Int(evt.Parameters) == (int) WindowState.Closed)
			sandbox.Root.BroadcastEvent("processRemoving", $"{thisId}");
    }

    protected override void dispose()
    {
        close();
        base.dispose();
    }

    protected override void shutdown()
    {
		// Each owned pool object is freed and its field cleared; the handlers are cleared after
		// base shutdown.
		sandbox.ObjectPool.Free(processMenu);
		processMenu = null;
		sandbox.ObjectPool.Free(menuBar);
		menuBar = null;
		sandbox.ObjectPool.Free(screen);
		screen = null;
		sandbox.ObjectPool.Free(view);
		view = null;
		sandbox.ObjectPool.Free(modalWindow);
		modalWindow = null;
        base.shutdown();
		windowHandler = null;
		windowPostHandler = null;
    }
}
