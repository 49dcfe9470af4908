/*
 * Composites the sandbox display into the sandbox framebuffer's ortho context and keeps the
 * stacking order of screens, windows and error reports. Screens are kept back to front in screens,
 * so the last entry is the active one, and windowKits likewise, with reprioritize turning list
 * position into priority. Each Composite call first refreshes: drawThisNotThat marks which screens
 * are visible, then window backing stores and marked screens are refreshed while the sandbox is
 * not paused, and finally the basic interpreter view is drawn. The compositeBegin and compositeEnd
 * helpers push and pop one shared matrix, so each must be paired with the other. Adding, inserting
 * and removing screens or windows broadcast the events registered in Constructor.
 */
using System;
using System.Collections.Generic;
using OpenTK;
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;
using Color = BrivoZo.Sprockets.Color;

namespace BrivoZo.Liquid;

/// <summary>
/// Background process that owns the sandbox framebuffer, sand bar, switcher and error reports, and
/// decides what is drawn into the framebuffer each frame.
/// </summary>
public class Compositor : BackgroundProcess {
    protected SandboxFramebuffer sandboxFramebuffer;
    /// <summary>
    /// Back-to-front order: index 0 is the rearmost screen and the last index is the active one.
    /// InsertScreen relies on index 0 staying at the back.
    /// </summary>
    protected List<Screen>       screens;
    /// <summary>
    /// Back-to-front order; reprioritize gives each window PRIORITY plus its index.
    /// </summary>
    protected List<WindowKit>    windowKits;
    /// <summary>
    /// Null when no window is active. It is cleared by Remove, DeactivateWindow,
    /// DeactivateGlobalWindow, and by ActivateTopWindow when no opened window remains.
    /// </summary>
    protected WindowKit          activeWindowKit;
    protected SandBar            sandBar;
    protected Switcher           switcher;
    /// <summary>
    /// Drawn in list order by compositeErrorReports, so the last report appears on top.
    /// </summary>
    protected List<ErrorReport>  errorReports;
    protected bool               signalLost;

    /// <summary>
    /// Base priority for windows; the window at index i gets PRIORITY + i.
    /// </summary>
    public  int PRIORITY = 10000000;

    /// <summary>
    /// Side in pixels of each cell in the object pool bitmap; 256 / 8 gives a 32 by 32 grid of 1024
    /// cells.
    /// </summary>
    protected int  slotSize = 8;
    protected bool drawBackground;
    /// <summary>
    /// Parallel to screens and rebuilt by drawThisNotThat on every refresh, so it only describes
    /// the screen list as it stood at that call.
    /// </summary>
    protected bool[] draw;

    /// <summary>
    /// 256 by 256 bitmap filled by RefreshObjectPoolBitmap with one cell per object pool slot.
    /// </summary>
    protected Bitmap objectPoolBitmap;
    protected int    objectPoolHoverId;

    public SandboxFramebuffer SandboxFramebuffer => sandboxFramebuffer;

    public List<Screen> Screens => screens;

    public WindowKit ActiveWindowKit => activeWindowKit;

    public List<WindowKit> WindowKits => windowKits;

    public SandBar SandBar => sandBar;

    public Switcher Switcher => switcher;

    public List<ErrorReport> ErrorReports => errorReports;

    public bool SignalLost
    {
        get => signalLost;
        set => signalLost = value;
    }

    public int SlotSize
    {
        get => slotSize;
        set => slotSize = value;
    }

    public int ObjectPoolHoverId => objectPoolHoverId;

    public Compositor(Sandbox sandbox, int id) : base(sandbox, id)
    {
    }

    public override string Inspect()
    {
        return "Compositor";
    }

    /// <summary>
    /// Creation order matters here: events are registered before the sandboxFramebufferAdd
    /// broadcast, so the broadcast refers to a registered event.
    /// </summary>
    public void Constructor(string arguments)
    {
        base.Constructor(arguments);

        sandboxFramebuffer = sandbox.ObjectFactory.NewSandboxFramebuffer(thisId);

        screens         = new List<Screen>();
        windowKits      = new List<WindowKit>();
        activeWindowKit = null;

        sandBar = sandbox.ObjectFactory.NewSandBar(thisId);
        // The sand bar is kept out of the render tree and placed directly below the title bar.
        sandBar.IncludeInRenderTree = false;
        sandBar.Show();
        sandBar.Move(0, Program.TitleBarHeight);
        RegisterEvent("sandboxFramebufferAdd");
        RegisterEvent("sandboxFramebufferRemove");
        RegisterEvent("screenAdd");
        RegisterEvent("screenInsert");
        RegisterEvent("screenRemove");
        RegisterEvent("windowAdd");
        RegisterEvent("windowRemove");

        switcher = sandbox.ObjectFactory.NewSwitcher(thisId);
        // Placed one switcher width left of x = 0 so it starts fully off screen, below the title
        // bar and sand bar.
        switcher.Move(-switcher.Width, Program.TitleBarHeight + Program.SandBarHeight);

        errorReports = new List<ErrorReport>();
        BroadcastEvent("sandboxFramebufferAdd", $"{sandboxFramebuffer.ThisId}");

        // 256 by 256 matches the loop bounds in RefreshObjectPoolBitmap.
        objectPoolBitmap    = sandbox.ObjectFactory.NewBitmap(256, 256, thisId);
    }
    
    protected override void setLiquidClass()
    {
        name = "Compositor";
    }

    /// <summary>
    /// Determine which screens are to be drawn.
    /// </summary>
    private void drawThisNotThat()
    {
        // Walks screens from the front (last index) back, keeping b as the smallest y position
        // seen so far, starting at the screen height. A screen is drawn only if its y is smaller
        // than that of every screen in front of it. Example with height 768: the front screen at y
        // 300 is drawn and b becomes 300; a screen behind it at y 0 is drawn and b becomes 0; any
        // screen further back is skipped.
        drawBackground = true;

        int i, y;

        int n = screens.Count;

        draw = new bool[n];

        // The frame bottom
        int b = Program.ScreenHeight;
        
        for (i = n - 1; i >= 0; i--)
        {
            Screen screen = screens[i];

            // y position of bottom of screen
            y = screen.GetAttribute("y-position").CastToInt();

            // A screen at y 0 turns the background off for this frame.
            if (y == 0)
            {
               drawBackground = false;
            }

            if (y < b)
            {
                draw[i] = true;
                b       = y;
            }
            else
            {
                // A screen skipped by position is still drawn while the switcher is visible and
                // the screen's node sits under an expanded parent in the switcher view.
                if (switcher.IsVisible)
                {
                    SwitcherView.SwitcherNode switcherNode = switcher.SwitcherView.FindUsing(screen, null);
                    if (switcherNode != null && switcherNode.Parent.Expanded)
                    {
                        draw[i] = true;
                    }
                }
            }
        }
    }
    
    private void refreshScreens()
    {
        // Skipped entirely while the sandbox is paused.
        if (!sandbox.IsPaused)
        {
            int n = screens.Count;
            for (int i = 0; i < n; i++)
            {
                // Only screens marked by drawThisNotThat are refreshed, so drawThisNotThat must
                // run first.
                if (draw[i])
                {
                    screens[i].Refresh(false);
                }
            }
        }
    }

    private void refreshWindows()
    {
        if (!sandbox.IsPaused)
        {
            foreach (WindowKit windowKit in windowKits)
            {
                windowKit.RefreshBackingStore();
            }
        }
    }
    
    /// <summary>
    /// Order matters: draw must be rebuilt before refreshScreens reads it, and windows are
    /// refreshed before screens.
    /// </summary>
    private void refresh()
    {
         drawThisNotThat();
         refreshWindows();
         refreshScreens();
    }


    /// <summary>
    /// Angle passed to ortho.Rotate by compositeBackground and advanced by compositeBegin. It is
    /// static, so it is shared by every Compositor.
    /// </summary>
    private static float rotate;

    /// <summary>
    /// Clock value at the previous compositeBegin; 0 means no frame has begun yet.
    /// </summary>
    private static long lastTime;

    public void compositeBasicInterpreter()
    {
        // Each call starts with a cleared ortho and a pushed header offset; the PopMatrix at the
        // end must match this PushMatrix.
        var ortho = sandboxFramebuffer.Ortho;
        ortho.DepthLink(0, 0);
        ortho.Clear(0xff000000);
        
        ortho.PushMatrix();
        ortho.Translate(0, Program.Header);
        ortho.Ink = 0xffffffff;
        
        var basicInterpreter = Program.Exec.BasicInterpreter;
        var basicView        = basicInterpreter.BasicView;
        // In full screen the view is scaled uniformly by the smaller of the width and height
        // ratios so it fits both, then centred with the spare space split evenly. Example: a 640
        // by 400 view in 1280 by 1000 pixels below the header gives ratios 2.0 and 2.5, so the
        // scale is 2.0, the left offset is 0 and the top offset is (1000 - 800) / 2 = 100.
        if (Program.IsFullScreen)
        {
            // You need to adjust the basicInterpreter to some specific 
            // Ratio.
            int    w         = basicView.Width;
            int    h         = basicView.Height;
            double normWidth = ((NativeWindow)(Program.GameWindow)).Width / (double)w;
            double normHeight = (((NativeWindow)(Program.GameWindow)).Height - Program.Header) / (double)h;
            
            double maxRatio = Math.Max(normWidth, normHeight);
            double minRatio = Math.Min(normWidth, normHeight);

            double r1 = minRatio;
            double r2 = minRatio;
            double l  = (((NativeWindow)(Program.GameWindow)).Width - w * minRatio) / 2.0 ;
            double m  = (((NativeWindow)(Program.GameWindow)).Height - Program.Header - h * minRatio) / 2.0;
            // Clears the margins around the scaled view.
            ortho.ClearColorBuffer(4280295456 /*0xFF202020*/);
            
            basicView.Move((int)l, (int)m);
            basicView.Scale(r1, r2);
        }

        basicView.VRender(basicView.LiquidClass, ortho);
        // For a crashed interpreter, the error report is created after its view is drawn for this
        // frame.
        if (basicInterpreter.IsCrashed)
        {
            basicInterpreter.CreateErrorReport();
        }
        ortho.PopMatrix();
        ortho.Ink = 0xffffffff;
    }

    private void compositeBegin(uint color)
    {
        var ortho = sandboxFramebuffer.Ortho;
        ortho.DepthLink(0, 0);
        ortho.Clear(color);
        
        ortho.PushMatrix();
        ortho.Translate(0, Program.Header);
        ortho.Ink = 0xffffffff;

        // On the first call lastTime is seeded from the clock and the background is drawn once.
        if (lastTime == 0)
        {
            lastTime = clock;
            compositeBackground();
        }
        // The difference lastTime minus clock is divided by 180000 and accumulated into rotate,
        // which is brought back under 360 once it reaches 360.
        long delta = lastTime - clock;
        rotate += delta / 180000f;
        if (rotate >= 360)
        {
            rotate -= 360;
        }
         
        lastTime = clock;
    }
    
    private void compositeSignalLost()
    {
        // The texture is stretched independently on each axis to cover the framebuffer below the
        // header, and drawn at the centre after the translate.
        var ortho = sandboxFramebuffer.Ortho;
        GLTexture signalLost = Program.RenderEngine.SignalLost;
        int w = sandboxFramebuffer.Width;
        int h = sandboxFramebuffer.Height - Program.Header;
        
        ortho.DepthLink(0, 0);
        ortho.PushMatrix();

        ortho.Translate(w / 2, h / 2);
        ortho.Scale((float)w / (float)signalLost.Width, ((float)h) / ((float)signalLost.Height));

        ortho.Put(0, 0, signalLost.Handle, signalLost.Width, signalLost.Height, false, true);
        ortho.PopMatrix();
    }

    public void compositeBackground()
    {
        var ortho = sandboxFramebuffer.Ortho;
        GLTexture background = Program.RenderEngine.Background;
        int w = sandboxFramebuffer.Width;
        int h = sandboxFramebuffer.Height - Program.Header;
        
        ortho.DepthLink(0, 0);
        ortho.PushMatrix();
        // Scaled by width only, so the texture keeps its aspect ratio and its height may over- or
        // underfill the area.
        var scale = w / (float)background.Width;

        ortho.Translate(w / 2, h / 2);
        ortho.Scale(scale);
        // Rotation is applied after the translate, so the texture turns about the centre of the
        // area.
        ortho.Rotate(rotate);
        ortho.Put(0, 0, background.Handle, background.Width, background.Height, false, true);
        ortho.PopMatrix();

        var twenties = sandbox.GetResourceFont("Twenties");
        ortho.SetFont(twenties);

        // The message alternates with the day of the month: odd days get the first line, even days
        // the second.
        string message = Util.IsOdd(DateTime.Now.Day) ? "Let's build something beautiful..." : "...Because we can.";
        // Centred horizontally, with its bottom two menu bar heights above the bottom of the area.
        ortho.Print(w / 2, h - Program.MenuBarHeight * 2, message, HorizontalAlignment.Center, VerticalAlignment.Bottom);
    }

    private void compositeScreens()
    {
        var ortho = sandboxFramebuffer.Ortho;
        // drawBackground comes from drawThisNotThat, so refresh must have run this frame.
        if (drawBackground)
        {
            compositeBackground();
        }
        int n = screens.Count;
        for (int i = 0; i < n; i++)
        {
            if (draw[i])
            {
                Screen screen = screens[i];
                screen.VRender(screen.LiquidClass, ortho);
                Process process = screen.Process;
                // Crash reporting happens after the screen is drawn, as in
                // compositeBasicInterpreter.
                if (process != null && process.IsCrashed)
                {
                    process.CreateErrorReport();
                }
            }
        }
    }

    private void compositeWindows()
    {
        var ortho = sandboxFramebuffer.Ortho;
        
        foreach (WindowKit windowKit in windowKits)
        {
            // Only visible windows whose process is an AppletKit are drawn; all others are
            // skipped.
            if(windowKit.Process is AppletKit && windowKit.IsVisible)
            {
                windowKit.VRender(windowKit.LiquidClass, ortho);
                AppletKit appletKit = windowKit.Process as AppletKit;
                if (appletKit.IsCrashed)
                {
                    appletKit.CreateErrorReport();
                }
            }
        }
    }

    private void compositeErrorReports()
    {
        // Later list entries draw over earlier ones; MoveToTop(ErrorReport) relies on this.
        foreach (var errorReport in errorReports)
        {
            errorReport.VRender(errorReport.LiquidClass, sandboxFramebuffer.Ortho);
        }
    }

    public void RefreshObjectPoolBitmap()
    {
        // Does nothing once shutdown has freed the bitmap.
        if (objectPoolBitmap != null)
        {
            objectPoolBitmap.Clear(0xff000000);

            objectPoolBitmap.Write();

            var objectPool = sandbox.ObjectPool;

            // count is the object pool slot shown by the current cell, running row by row: side1
            // is the row's y and side2 the column's x.
            int count    = 0;
            int capacity = objectPool.Capacity;


            for (int side1 = 0; side1 < 256; side1 += slotSize)
            {
                for (int side2 = 0; side2 < 256; side2 += slotSize)
                {
                    // Slot 0 always gets its own colour and is never read from the pool.
                    if (count == 0)
                    {
                        objectPoolBitmap.Ink = Color.Negative(Color.Plasma);
                        objectPoolBitmap.RectangleFill(side2, side1, side2 + slotSize - 2, side1 + slotSize - 2);
                    }
                    else if (count < capacity)
                    {
                        // Slots at or beyond capacity are left in the clear colour. With slotSize
                        // 8 only the first 1024 slots have a cell, so slots past that are not
                        // shown.
                        Object sandboxObject = sandbox.ObjectPool[count];

                        // Colour precedence: empty slot first, then marked objects by kind
                        // (process, graphic element, other), then messages, events and attributes,
                        // then classes up to Process, then everything else.
                        if (sandboxObject == null)
                        {
                            objectPoolBitmap.Ink = 0xff303030;
                        }
                        else if (sandboxObject.IsMarked)
                        {
                            if (sandboxObject.IsA(LiquidClass.Process))
                            {
                                objectPoolBitmap.Ink = 0xff00ffff;
                            }
                            else if (sandboxObject.IsA(LiquidClass.GraphicElement))
                            {
                                objectPoolBitmap.Ink = 0xff0080ff;
                            }
                            else
                            {
                                objectPoolBitmap.Ink = 0xff00ff00;
                            }
                        }
                        else if (sandboxObject.IsA(LiquidClass.Message) || sandboxObject.IsA(LiquidClass.Event) ||
                                 sandboxObject.IsA(LiquidClass.Attribute))
                        {
                            objectPoolBitmap.Ink = 0xff800000;
                        }
                        else if (sandboxObject.LiquidClass <= LiquidClass.Process)
                        {
                            objectPoolBitmap.Ink = 0xffff8000;
                        }
                        else
                        {
                            objectPoolBitmap.Ink = 0xff0000ff;
                        }

                        // The fill ends slotSize - 2 past the cell origin so neighbouring cells do
                        // not touch.
                        objectPoolBitmap.RectangleFill(side2, side1, side2 + slotSize - 2, side1 + slotSize - 2);
                    }

                    // Incremented for every cell, drawn or not, so cells map one to one onto
                    // slots.
                    count++;
                }
            }
        }
    }

    private void compositeEnd()
    {
        var ortho = sandboxFramebuffer.Ortho;
        
        int w = sandboxFramebuffer.Width;
        int h = sandboxFramebuffer.Height;

        // Pops the matrix pushed by compositeBegin, so the overlays below draw without the header
        // offset.
        ortho.PopMatrix();

        if (!signalLost)
        {
            // Paused overlay: a translucent band 200 pixels tall across the vertical centre, with
            // the text drawn twice, the first offset by one pixel on each axis as a shadow.
            if (sandbox.IsPaused)
            {
                // Depth testing is off while the overlay draws over everything, and is turned back
                // on afterwards.
                ortho.DepthTest(false);
                int hw = w / 2;
                int hh = h / 2;
                ortho.Ink = 0x80000000;
                ortho.RectangleFill(0, hh - 100, w - 1, hh + 100);
                Font font = sandbox.GetResourceFont("Metropolis", 120, FontFamily.Style.Bold);
                ortho.SetFont(font);
                ortho.Ink = 0xff000000;
                ortho.Print(hw + 1, hh + 1, "PAUSED", HorizontalAlignment.Center, VerticalAlignment.Center);
                ortho.Ink = 0xff00ffff;
                ortho.Print(hw, hh, "PAUSED", HorizontalAlignment.Center, VerticalAlignment.Center);
                ortho.DepthTest(true);
            }
            // Neither the pause overlay nor the switcher is drawn while the signal is lost.
            if (switcher.IsVisible)
            {
                switcher.VRender(switcher.LiquidClass, ortho);
            }
        }

        ortho.DepthLink(0, 0);
        // With a title bar, the top strip is the title bar followed by the sand bar area;
        // otherwise it is just the sand bar area. Each band is filled up to two pixels above its
        // end and closed by a one-pixel line on its last row.
        if (Program.HasTitleBar)
        {
            int ty = 0;
            int by = ty + Program.TitleBarHeight;
            ortho.Ink = Color.LiquidRed;
            ortho.RectangleFill(0, ty, w, by - 2);
            ortho.Ink = 0xff000000;
            ortho.Line(0, by - 1, w, by - 1);

            int ty2 = by;
            int by2 = ty2  + Program.SandBarHeight;
            
            ortho.Ink = 0xffffffff;
            ortho.RectangleFill(0, ty2, w, by2 - 2);
            ortho.Ink = 0xff000000;
            ortho.Line(0, by2 - 1, w, by2 - 1);
        }
        else
        {
            int ty = 0;
            int by = ty + Program.SandBarHeight;
            
            ortho.Ink = 0xffffffff;
            ortho.RectangleFill(0, ty, w, by - 2);
            ortho.Ink = 0xff000000;
            ortho.Line(0, by - 1, w, by - 1);
        }

        ortho.Ink = 0xffffffff;
    }

    public void Composite()
    {
        // Refreshes first so draw and the backing stores are current, then draws the basic
        // interpreter view.
        refresh();

        compositeBasicInterpreter();
    }

    /// <summary>
    /// Adjust the priority of all the windows. Put the newest and highest priority in front.
    /// </summary>
    private void reprioritize()
    {
        // Index 0 gets PRIORITY and the last window gets PRIORITY + Count - 1.
        int i = 0;
        foreach (WindowKit windowKit in windowKits)
        {
            windowKit.Priority = PRIORITY + i;
            i++;
        }
    }

    public void ActivateTopWindow()
    {
        // Scans from the end of the list (frontmost) for the first opened window and activates it.
        // If no window is opened, the active window is cleared.
        var lastIndex = windowKits.Count;
        for (var i = lastIndex; i > 0; i--)
        {
            WindowKit windowKit = windowKits[i - 1];
            if (windowKit.IsOpened)
            {
                windowKit.Activate();
                return;
            }
        }
        activeWindowKit = null;
    }

    public void AddScreen(Screen screen)
    {
        // When the list is empty the new screen becomes the rearmost one, and its AppKit menu bar,
        // if it has one, is made non-draggable.
        if(screens.Count == 0)
        {
            AppKit appKit = screen.Process as AppKit;
            if (appKit != null)
            {
                appKit.MenuBar.Draggable = false;
            }
        }
        // Appending puts the screen in front and makes it the active one.
        screens.Add(screen);
        BroadcastEvent("screenAdd", $"{screen.ThisId}");
    }

    public void AddWindow(WindowKit windowKit)
    {
        windowKits.Add(windowKit);
        // The first window added becomes active; later ones do not change activeWindowKit.
        if (windowKits.Count == 1)
        {
            activeWindowKit = windowKit;
        }
        BroadcastEvent("windowAdd", $"{windowKit.ThisId}");
    }

    public void BlackOut(Process crashedProcess)
    {
        // The grayscale shader goes on an AppKit's screen or on an AppletKit's window, and BlitAlt
        // is switched off. Other process types are left alone.
        var shader = sandbox.GetResourceShader("grayscale");
        AppKit appKit = crashedProcess as AppKit;
        if (appKit != null)
        {
            Screen screen = appKit.Screen;
            
            if (screen != null)
            {
                screen.SetShader(shader);
                screen.BlitAlt = false;
            }
        }
        else
        {
            AppletKit appletKit = crashedProcess as AppletKit;
            if (appletKit != null)
            {
                Window window = appletKit.Window;
                if (window != null)
                {
                    window.SetShader(shader);
                    window.BlitAlt = false;
                }
            }
        }
    }

    public void ClearErrorReport(ErrorReport errorReport)
    {
        // Removed from the list first, then freed in the object pool.
        errorReports.Remove(errorReport);
        sandbox.ObjectPool.Free(errorReport);
        errorReport = null;
    }

    public void ClearErrorReports()
    {
        // Frees every report, then empties the list.
        foreach (ErrorReport errorReport in errorReports)
        {
            sandbox.ObjectPool.Free(errorReport);
        }
        errorReports.Clear();
    }

    public void CreateErrorReport(Process crashedProcess, ErrorCode errorCode, string errorData)
    {
        // The crashed process is grayed out before its report is created. The report is placed at
        // the framebuffer centre and appended, so it is drawn on top.
        BlackOut(crashedProcess);
        int w = sandboxFramebuffer.Width / 2;
        int h = sandboxFramebuffer.Height / 2;
        ErrorReport errorReport = sandbox.ObjectFactory.NewErrorReport(crashedProcess, errorCode, errorData, thisId);
        errorReport.Show();
        errorReport.Move(w, h);
        errorReports.Add(errorReport);
    }

    public void CreateErrorReport(Process crashedProcess, ErrorCode errorCode, string errorData, string filename, int lineNumber)
    {
        // Same as the overload above, but also passes the source filename and line number to the
        // report.
        BlackOut(crashedProcess);
        int w = sandboxFramebuffer.Width / 2;
        int h = sandboxFramebuffer.Height / 2;
        ErrorReport errorReport = sandbox.ObjectFactory.NewErrorReport(crashedProcess, errorCode, errorData, filename, lineNumber, thisId);
        errorReport.Show();
        errorReport.Move(w, h);
        errorReports.Add(errorReport);
    }

    public void DeactivateWindow()
    {
        activeWindowKit = null;
    }

    public void DeactivateGlobalWindow()
    {
        if (activeWindowKit != null)
        {
            // Only a non-local Window loses active status; local windows and kits that are not
            // Windows stay active.
            Window window = activeWindowKit as Window;
            if (window != null && !window.Local)
            {
                activeWindowKit = null;
            }
        }
    }

    /// <summary>
    /// Put the screen at the back of the frame
    /// If it's already at the back, do nothing.
    /// </summary>
    public void FlipToBack(Screen screen)
    {
        // Backdrop screens keep their place. Any other screen is removed and reinserted at index
        // 1, directly in front of the rearmost screen, with events suspended around the pair.
        if (!screen.IsBackdrop)
        {
            SuspendEvents();
            RemoveScreen(screen);
            InsertScreen(screen);
            ResumeEvents();
        }
    }

    /// <summary>
    /// Put the screen at the front of the frame
    /// If it's already at the front, do nothing.
    /// </summary>
    public void FlipToFront(Screen screen)
    {
        // Backdrop screens keep their place; any other screen is moved to the end of the list,
        // which makes it the active one.
        if (!screen.IsBackdrop)
        {
            SuspendEvents();
            RemoveScreen(screen);
            AddScreen(screen);
            ResumeEvents();
        }
    }

    public Process GetActiveProcess()
    {
        // The active process is the process of the frontmost screen, or null when there are no
        // screens.
        if (screens.Count == 0)
        {
            return null;
        }
        return screens[screens.Count - 1].Process;
    }

    public void InsertScreen(Screen screen)
    {
        // Inserting at index 1 keeps the rearmost screen at index 0. List.Insert throws
        // ArgumentOutOfRangeException when the list is empty.
        screens.Insert(1, screen);
        BroadcastEvent("screenInsert", $"{screen.ThisId}");
    }

    /// <summary>
    /// Determine if the screen is active
    /// </summary>
    public bool IsActive(Screen screen)
    {
        // With no screens, every screen counts as active.
        if (screens.Count == 0)
        {
            return true;
        }
        return screens[screens.Count - 1] == screen;
    }

    /// <summary>
    /// Determine if the process is active
    /// </summary>
    public bool IsActive(Process process)
    {
        // With no screens, every process counts as active.
        if (screens.Count == 0)
        {
            return true;
        }
        return screens[screens.Count - 1].Process == process;
    }

    public void MoveToTop(WindowKit windowKit)
    {
        SuspendEvents();
        // A window that is already active keeps its place. Otherwise the window is removed and
        // appended, priorities are rebuilt from list order, and it becomes the active window.
        if (!windowKit.IsActive)
        {
            RemoveWindow(windowKit);
            AddWindow(windowKit);
            reprioritize();
            activeWindowKit = windowKit;
        }
        ResumeEvents();
    }

    public void MoveToTop(ErrorReport errorReport)
    {
        // Moving the report to the end makes compositeErrorReports draw it last, on top; reports
        // not in the list are ignored.
        if (errorReports.Contains(errorReport))
        {
            errorReports.Remove(errorReport);
            errorReports.Add(errorReport);
        }
    }

    /// <summary>
    /// This is preformed by the sandbox. Whenever a process is killed, it's respective 
    /// screen and windows will be automatically removed.
    /// </summary>
    public void Remove(int id)
    {
        // The id is looked up as a screen, a window and an error report in turn. Only the matching
        // list changes, and no events are broadcast.
        var screen = sandbox.ObjectPool[id] as Screen;
        if (screen != null)
        {
            screens.Remove(screen);
        }

        var window = sandbox.ObjectPool[id] as Window;
        if (window != null)
        {
            windowKits.Remove(window);
            if (activeWindowKit == window)
            {
                activeWindowKit = null;
            }
        }

        // errorReports is null after shutdown.
        if (errorReports != null)
        {
            var errorReport = sandbox.ObjectPool[id] as ErrorReport;
            if (errorReport != null)
            {
                if (errorReports.Contains(errorReport))
                {
                    errorReports.Remove(errorReport);
                }
            }
        }
    }

    public void RemoveWindow(WindowKit windowKit)
    {
        windowKits.Remove(windowKit);

        // When the active window is removed, the frontmost opened window is activated, or the
        // active window is cleared if none is opened.
        if (activeWindowKit == windowKit)
        {
            ActivateTopWindow();
        }

        BroadcastEvent("windowRemove", $"{windowKit.ThisId}");
    }

    public void RemoveScreen(Screen screen)
    {
        screens.Remove(screen);
        BroadcastEvent("screenRemove", $"{screen.ThisId}");
    }

    public void TailAllScreens()
    {
        foreach (Screen screen in screens)
        {
            // Backdrop screens are skipped.
            if (!screen.IsBackdrop)
            {
                screen.Tail();
            }
        }
    }

    protected override void dispose()
    {
        // Broadcast before base.dispose runs, and skipped when the framebuffer field is null.
        if (sandboxFramebuffer != null)
        {
            BroadcastEvent("sandboxFramebufferRemove", $"{sandboxFramebuffer.ThisId}");
        }

        base.dispose();
    }

    protected override void shutdown()
    {
        // Frees each owned object, then clears its field. Error reports are freed before the list
        // is dropped, and the screen and window lists are cleared only after base.shutdown.
        sandbox.ObjectPool.Free(sandboxFramebuffer);
        sandboxFramebuffer = null;

        sandbox.ObjectPool.Free(sandBar);
        sandBar = null;

        sandbox.ObjectPool.Free(switcher);
        switcher = null;


        ClearErrorReports();
        errorReports = null;

        sandbox.ObjectPool.Free(objectPoolBitmap);
        objectPoolBitmap = null;

        base.shutdown();

        screens         = null;
        windowKits      = null;
        activeWindowKit = null;
    }

}
