/*
 * Presents a view inside a movable window with a title bar, close, minimize and maximize/restore
 * buttons, a resize grip and an optional menu bar, and draws it all into an offscreen framebuffer.
 * Constructor validates the view, fills in default flags and calls init, which works out the size
 * limits, allocates the framebuffer and sizes or maximizes the window. Each frame
 * DrawToBackingStore paints the chrome and the view into the backing store, tagging button and
 * grip areas with depth-link region ids. Mouse handlers read those same ids (1 title bar, 2 close,
 * 3 minimize, 4 maximize/restore, 5 grip) to move, resize, collapse or toggle the window. render
 * then copies the part of the backing store selected by tx1..ty2 to the screen.
 */
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;
namespace BrivoZo.Liquid
{
    public class Window : WindowKit
    {
        /// <summary>
        /// Smallest width in pixels; the minimum height is this plus HEADER.
        /// </summary>
        public const int MIN_SIZE = 128;
        /// <summary>
        /// Title bar height used for the collapsed strip and the title bar rectangle.
        /// </summary>
        public const int TITLEBAR = 32;
        public bool Local { get { return local; } }
        /// <summary>
        /// The window height always includes this header above the view, so the view gets the
        /// window height minus HEADER.
        /// </summary>
        public int HEADER { get { return Program.MenuBarHeight; } }
        /// <summary>
        /// Title bar colors: local windows use the LOCAL pair, applet windows the GLOBAL pair,
        /// chosen by getTitleBarColor from the active state.
        /// </summary>
        public const uint LOCAL_TITLEBAR_ACTIVE = 0xFF0000FF;
        public const uint LOCAL_TITLEBAR_INACTIVE = 0xFF000080;
        public const uint GLOBAL_TITLEBAR_ACTIVE = 0xFFFF0000;
        public const uint GLOBAL_TITLEBAR_INACTIVE = 0xFF800000;

        /// <summary>
        /// Window options (ThreeD, Resizable, MinMax, Unlimited, NotClosable, ...) read by init and
        /// checked again on each draw and mouse event, so changes take effect on the next frame.
        /// </summary>
        protected WindowBitFlag windowFlags;
        /// <summary>
        /// True when the owning process is not an AppletKit; this picks the title bar colors and
        /// whether the menu bar height is taken off the screen height.
        /// </summary>
        protected bool local;
        protected bool hasMenuBar;
        protected Framebuffer backingStore;
        protected Shader blitShader;
        protected bool blitAlt;
        protected uint backgroundColor;
        protected View view;
        protected int minWindowWidth;
        protected int minWindowHeight;
        protected int windowWidth;
        protected int windowHeight;
        protected int maxWindowWidth;
        protected int maxWindowHeight;
        /// <summary>
        /// Inclusive drawing bounds in backing-store space; x1 and y1 stay 0, and x2, y2 are size
        /// minus 1.
        /// </summary>
        protected int x1;
        protected int y1;
        protected int x2;
        protected int y2;
        /// <summary>
        /// Texture coordinates of the visible window area in the backing store; ty1 is 1 and ty2 is
        /// lower, so sampling runs from the top of the texture downward.
        /// </summary>
        protected float tx1;
        protected float ty1;
        protected float tx2;
        protected float ty2;
        protected bool collapsed;
        protected bool maximized;
        protected bool threeD;
        protected bool unlimitedX;
        protected bool unlimitedY;
        /// <summary>
        /// Saved window size, taken by Maximize (for RestoreDown) and by a resize drag (as the
        /// drag's starting size); the two uses overwrite each other.
        /// </summary>
        protected int W;
        protected int H;
        /// <summary>
        /// Last mouse position seen during a resize drag, so interrupt resizes only when the mouse
        /// has moved.
        /// </summary>
        protected int lastX;
        protected int lastY;
        /// <summary>
        /// Animated title bar color that DrawToBackingStore reads; syncAttributes moves it toward
        /// the state-specific titlebar-color attribute.
        /// </summary>
        protected Attribute aTitleBarColor;
        public Framebuffer BackingStore { get { return backingStore; } }
        public Shader BlitShader { get { return blitShader; } }
        public bool BlitAlt { get { return blitAlt; } set { blitAlt = value; } }
        public uint BackgroundColor { get { return backgroundColor; } }
        public View View { get { return view; } }
        public int WindowWidth { get { return windowWidth; } }
        public int WindowHeight { get { return windowHeight; } }
        public float TX1 { get { return tx1; } }
        public float TY1 { get { return ty1; } }
        public float TX2 { get { return tx2; } }
        public float TY2 { get { return ty2; } }
        public bool Collapsed { get { return collapsed; } }
        public bool CanMinMax { get { return (windowFlags & WindowBitFlag.MinMax) != 0; } }
        /// <summary>
        /// Frame thickness per side for ThreeD windows; every size sent to the framebuffer adds
        /// Border * 2.
        /// </summary>
        public int Border { get { if (threeD) { return 3; } else { return 0; } } }

        public Window(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            return $"Window (Size: {windowWidth}x{windowHeight})";
        }

        private bool BLENDING = false;

        /// <summary>
        /// Returns after raising NullObject or InUse without building anything, so the window stays
        /// uninitialised when the view is missing or already adopted.
        /// </summary>
        public void Constructor(string title, View view, WindowKitBitFlag windowKitFlags, WindowBitFlag windowFlags, bool unlimitedXY = false)
        {
            if (view == null)
            {
                RaiseError(ErrorCode.NullObject);
                return;
            }

            if (view.IsAdopted)
            {
                RaiseError(ErrorCode.InUse);
                return;
            }

            // Default kit flags: shown in the switcher, effects on, centred and movable.
            if (windowKitFlags == WindowKitBitFlag.Default)
            {
                windowKitFlags = WindowKitBitFlag.Switcher | WindowKitBitFlag.EFX
                               | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
            }

            // Default window flags give a 3D frame and a caption; only scroll views become
            // resizable by default.
            if (windowFlags == WindowBitFlag.Default)
            {
                windowFlags = WindowBitFlag.ThreeD | WindowBitFlag.Caption;
                if (view.IsScrollView) { windowFlags |= WindowBitFlag.Resizable; }
            }

            // unlimitedXY also turns on the min/max buttons, since only an unlimited window can
            // grow to fill the screen.
            if (unlimitedXY) { windowFlags |= WindowBitFlag.MinMax | WindowBitFlag.UnlimitedX | WindowBitFlag.UnlimitedY; }

            this.Constructor(title, windowKitFlags);
            // Needed for the title bar double click that collapses the window.
            this.acceptDoubleClick = true;
            this.windowFlags = windowFlags;
            this.backgroundColor = 0xFF000000;
            // The window keeps the pool's copy, which shutdown and SetView free later.
            this.view = this.sandbox.ObjectPool.Copy(view) as View;
            view.SetParent(this);
            view.Window = this;
            view.Show();
            // Left and top alignment make the later view.Move offsets count from the window's
            // top-left corner.
            view.HAlign(HorizontalAlignment.Left);
            view.VAlign(VerticalAlignment.Top);
            this.init();
        }

        /// <summary>
        /// Order matters here: flags are decoded before CalcMinMaxSize reads unlimitedX and
        /// unlimitedY, and the title bar attribute is created and subscribed before
        /// SetTitleBarColor assigns it.
        /// </summary>
        private void init()
        {
            // A window counts as local when its process is not an AppletKit.
            this.local = (this.process as AppletKit) == null;
            this.hasMenuBar = (windowFlags & WindowBitFlag.HasMenuBar) != 0;
            this.threeD = (windowFlags & WindowBitFlag.ThreeD) != 0;
            this.unlimitedX = (windowFlags & WindowBitFlag.UnlimitedX) != 0;
            this.unlimitedY = (windowFlags & WindowBitFlag.UnlimitedY) != 0;
            this.CalcMinMaxSize(this.view);
            this.collapsed = false;
            this.maximized = false;
            this.W = 0;
            this.H = 0;
            this.lastX = 0;
            this.lastY = 0;
            int _W = this.view.Width;
            // Starting size is the view size plus the header, e.g. a 400x300 view with a 32 pixel
            // HEADER gives a 400x332 window.
            int _H = this.view.Height + HEADER;
            uint titleBarColor = this.getTitleBarColor(false);
            this.aTitleBarColor = this.sandbox.ObjectFactory.NewAttribute(0x00u, this.thisId);
            this.SubscribeEvent(this.aTitleBarColor, "attributeChanged");
            this.SetTitleBarColor(titleBarColor);
            this.RegisterEvent("windowMaximized");
            this.RegisterEvent("windowRestoredDown");
            this.alloc(_W + Border * 2, _H + Border * 2);
            this.blitShader = null;
            this.blitAlt = true;

            if ((windowFlags & WindowBitFlag.StartMaximized) != 0)
            {
                this.Maximize();
            }
            else
            {
                this.ResizeWindow(_W, _H);
                // After Center, shifts back by half the window size, e.g. a 400x332 window moves
                // by (-200, -166).
                if ((this.windowKitFlags & WindowKitBitFlag.Center) != 0) { this.Center(); this.MoveRelative(-windowWidth / 2, -windowHeight / 2); }
            }

            // Refreshes the backing store once so the window has content before its first frame.
            this.RefreshBackingStore();
        }

        /// <summary>
        /// Rounds a requested size up to one of four framebuffer buckets, each dimension being half
        /// or all of the game window plus 2. With a 1280x720 game window the screen is 1282x722 and
        /// half is 641x361, so a 500x400 request gets 641x722.
        /// </summary>
        private void calcSize(int width, int height, out int framebufferWidth, out int framebufferHeight)
        {
            int screenWidth = Program.GameWindow.Width + 2;
            int screenHeight = Program.GameWindow.Height + 2;
            int halfWidth = screenWidth / 2;
            int halfHeight = screenHeight / 2;

            if (width <= halfWidth)
            {
                if (height <= halfHeight) { framebufferWidth = halfWidth; framebufferHeight = halfHeight; }
                else { framebufferWidth = halfWidth; framebufferHeight = screenHeight; }
            }
            else
            {
                if (height <= halfHeight) { framebufferWidth = screenWidth; framebufferHeight = halfHeight; }
                else { framebufferWidth = screenWidth; framebufferHeight = screenHeight; }
            }
        }

        /// <summary>
        /// Makes a new framebuffer only when the bucket from calcSize changes, so most resizes
        /// reuse the current one. A new framebuffer is reported to the switcher view, which would
        /// otherwise keep the freed one.
        /// </summary>
        private void alloc(int width, int height)
        {
            calcSize(width, height, out int _width, out int _height);

            if (this.backingStore == null || this.backingStore.Width != _width || this.backingStore.Height != _height)
            {
                this.sandbox.ObjectPool.Free(this.backingStore);
                this.backingStore = null;
                this.backingStore = this.sandbox.ObjectFactory.NewFramebuffer(_width, _height, this.thisId);
                this.sandbox.Compositor.Switcher.SwitcherView.UpdateWindowFramebuffer(this, this.BackingStore.GLFramebuffer);
            }
        }

        /// <summary>
        /// Coordinates are inclusive, so a 400 pixel wide window spans x1 = 0 to x2 = 399.
        /// </summary>
        private void calcCoordinates()
        {
            this.x1 = 0;
            this.y1 = 0;
            this.x2 = this.x1 + windowWidth - 1;
            this.y2 = this.y1 + windowHeight - 1;
        }

        private uint getTitleBarColor(bool isActive)
        {
            uint titleBarColor = 0;

            if (isActive)
            {
                titleBarColor = this.local ? LOCAL_TITLEBAR_ACTIVE : GLOBAL_TITLEBAR_ACTIVE;
            }
            else
            {
                titleBarColor = this.local ? LOCAL_TITLEBAR_INACTIVE : GLOBAL_TITLEBAR_INACTIVE;
            }

            return titleBarColor;
        }

        /// <summary>
        /// Picks the target key by mouse state: clicked and hovered uses "active:", hovered only
        /// uses "hover:", otherwise the plain key. When the attribute's color differs from the
        /// target, an 80 length transition toward it starts. Nothing happens while a transition is
        /// already running, so a transition isn't restarted each frame.
        /// </summary>
        protected void syncAttributes(Attribute attribute, string key)
        {
            if (!attribute.IsInTransition)
            {
                bool B = this.IsClicked;
                bool H = this.IsHover;

                if(B && H)
                {
                    key = "active:" + key;
                }
                else if (H)
                {
                    key = "hover:" + key;
                }

                uint value = attribute.CastToColor();
                uint value2 = this.GetAttribute(key).CastToColor();

                if (value != value2)
                {
                    Transition transition = sandbox.ObjectFactory.NewTransition(value2, 80, thisId);
                    attribute.SetTransition(transition);
                    sandbox.ObjectPool.Free(transition);
                }
            }
        }

        public void Background(uint color)
        {
            // The alpha is forced to 255, so the background is always opaque whatever color is
            // passed.
            this.backgroundColor = Sprockets.Color.WithAlpha(color, 255);
        }

        /// <summary>
        /// Limits for a plain view are its own size (plus HEADER in height). A scroll view may grow
        /// to the larger of its visible and document size plus 1, with 17 added per side a
        /// scrollbar takes. With unlimitedX or unlimitedY the limit becomes the screen size plus 1
        /// instead.
        /// </summary>
        public void CalcMinMaxSize(View view)
        {
            if (!view.IsScrollView)
            {
                this.minWindowWidth = MIN_SIZE;
                this.minWindowHeight = MIN_SIZE + HEADER;
                if (this.unlimitedX) { this.maxWindowWidth = Program.ScreenWidth + 1; } else { this.maxWindowWidth = view.Width; }
                if (this.unlimitedY) { this.maxWindowHeight = Program.ScreenHeight + HEADER + 1; } else { this.maxWindowHeight = view.Height + HEADER; }
            }
            else
            {
                this.minWindowWidth = MIN_SIZE;
                this.minWindowHeight = MIN_SIZE + HEADER;
                if (this.unlimitedX) { this.maxWindowWidth = Program.ScreenWidth + 1; } else { this.maxWindowWidth = System.Math.Max(view.ViewWidth, view.DocumentWidth) + 1; }
                if (this.unlimitedY) { this.maxWindowHeight = Program.ScreenHeight + HEADER + 1; } else { this.maxWindowHeight = System.Math.Max(view.ViewHeight, view.DocumentHeight) + HEADER + 1; }
                if (view.HasHSB) { this.maxWindowHeight += 17; }
                if (view.HasVSB) { this.maxWindowWidth += 17; }
            }
        }

        /// <summary>
        /// Saves position and size into X, Y, W and H for RestoreDown, and returns early when
        /// closed or already maximized. resetMax is false so the current limits stay, which means
        /// ResizeWindow still clamps to maxWindowWidth and maxWindowHeight and a limited window
        /// grows only up to its maximum.
        /// </summary>
        public virtual void Maximize()
        {
            if (this.state == WindowState.Closed) { return; }
            if (this.maximized) { return; }
            this.X = this.GetAttribute("x-position").CastToInt();
            this.Y = this.GetAttribute("y-position").CastToInt();
            this.W = this.windowWidth;
            this.H = this.windowHeight;
            if (this.local)
            {
                // Local windows lose the menu bar height and sit below the sand bar and menu bar;
                // applet windows use the full height and sit below Header and the menu bar.
                this.ResizeWindow(Program.ScreenWidth - Border * 2, Program.ScreenHeight - Program.MenuBarHeight - Border * 2, false);
                this.Move(Border, Border + Program.SandBarHeight + Program.MenuBarHeight);
            }
            else
            {
                this.ResizeWindow(Program.ScreenWidth - Border * 2, Program.ScreenHeight - Border * 2, false);
                this.Move(Border, Border + Program.Header + Program.MenuBarHeight);
            }
            this.maximized = true;
            this.BroadcastEvent("windowMaximized");
        }

        /// <summary>
        /// Changes only the flag bit; the minimize and maximize buttons appear or disappear on the
        /// next DrawToBackingStore.
        /// </summary>
        public void MinMax(bool state)
        {
            if ((windowFlags & WindowBitFlag.MinMax) != 0)
            {
                if (!state) { windowFlags &= ~WindowBitFlag.MinMax; }
            }
            else
            {
                if (state) { windowFlags |= WindowBitFlag.MinMax; }
            }
        }

        /// <summary>
        /// Called at the end of each ResizeWindow so subclasses can place their controls for the
        /// new size.
        /// </summary>
        public virtual void PositionControls()
        {
        }

        /// <summary>
        /// Changes only the flag bit, which decides whether the grip is drawn and whether a press
        /// on region 5 starts a resize.
        /// </summary>
        public void Resizable(bool state)
        {
            if ((windowFlags & WindowBitFlag.Resizable) != 0)
            {
                if (!state) { windowFlags &= ~WindowBitFlag.Resizable; }
            }
            else
            {
                if (state) { windowFlags |= WindowBitFlag.Resizable; }
            }
        }

        /// <summary>
        /// With resetMax true the requested size becomes the new maximum on each axis that isn't
        /// unlimited, so callers like Maximize, RestoreDown and a drag pass false to keep the
        /// limits.
        /// </summary>
        public void ResizeWindow(int width, int height, bool resetMax = true)
        {
            if (resetMax)
            {
                if (!this.unlimitedX) { this.maxWindowWidth = width; }
                if (!this.unlimitedY) { this.maxWindowHeight = height; }
            }
            // The screen check runs after clamping to the limits, so the screen size wins over
            // minWindowWidth on a small screen.
            width = Util.Clamp(width, this.minWindowWidth, this.maxWindowWidth);

            if (width + Border * 2 > Program.ScreenWidth) { width = Program.ScreenWidth - Border * 2; }
            height = Util.Clamp(height, this.minWindowHeight, this.maxWindowHeight);

            if (this.local)
            {
                // Local windows also give up the menu bar height, e.g. a 720 screen, a 32 menu bar
                // and Border 3 leave at most 682 pixels.
                if (height + Border * 2 > Program.ScreenHeight - Program.MenuBarHeight) { height = Program.ScreenHeight - Program.MenuBarHeight - Border * 2; }
            }
            else
            {
                if (height + Border * 2 > Program.ScreenHeight) { height = Program.ScreenHeight - Border * 2; }
            }

            this.windowWidth = width;
            this.windowHeight = height;
            this.alloc(windowWidth + Border * 2, windowHeight + Border * 2);
            this.tx1 = 0f;
            this.ty1 = 1f;
            // The visible area plus the frame and a 2 pixel margin as a fraction of the
            // framebuffer, e.g. windowWidth 400 with Border 3 gives 408 / 641, about 0.636.
            this.tx2 = (float)(this.windowWidth + Border * 2 + 2) / (float)this.backingStore.Width;
            // Measured from the top (1), so ty2 is 1 minus the used fraction of the height.
            this.ty2 = 1f - (float)(this.windowHeight + Border * 2 + 2) / (float)this.backingStore.Height;
            int w = width;
            // The view gets the window height minus the header and is placed just under it.
            int h = height - HEADER;
            this.view.Resize(w, h);
            this.calcCoordinates();
            this.view.Move(this.x1, this.y1 + HEADER);
            this.PositionControls();
        }

        /// <summary>
        /// Returns to the size and position saved by Maximize, without changing the limits.
        /// </summary>
        public virtual void RestoreDown()
        {
            if (this.state == WindowState.Closed) { return; }
            if (!this.maximized) { return; }
            this.ResizeWindow(this.W, this.H, false);
            this.Move(this.X, this.Y);
            this.maximized = false;
            this.BroadcastEvent("windowRestoredDown");
        }

        /// <summary>
        /// Frees the old framebuffer and keeps the pool's copy of the new one; passing the current
        /// one does nothing.
        /// </summary>
        public void SetFramebuffer(Framebuffer backingStore)
        {
            if (backingStore == null) { this.RaiseError(ErrorCode.NullObject); return; }

            if (this.backingStore != backingStore)
            {
                this.sandbox.ObjectPool.Free(this.backingStore);
                this.backingStore = null;
                this.backingStore = this.sandbox.ObjectPool.Copy(backingStore) as Framebuffer;
            }
        }

        /// <summary>
        /// The new maximum is capped at the screen and floored at the current minimum; the window
        /// then shrinks if it is now larger than the maximum.
        /// </summary>
        public void SetMaxSize(int width, int height)
        {
            if (width + Border * 2 > Program.ScreenWidth) { width = Program.ScreenWidth - Border * 2; }
            if (height + Border * 2 > Program.ScreenHeight) { height = Program.ScreenHeight - Border * 2; }
            if (width < this.minWindowWidth) { width = this.minWindowWidth; }
            if (height < this.minWindowHeight) { height = this.minWindowHeight; }
            this.maxWindowWidth = width;
            this.maxWindowHeight = height;
            int _width = this.windowWidth > this.maxWindowWidth ? this.maxWindowWidth : this.windowWidth;
            int _height = this.windowHeight > this.maxWindowHeight ? this.maxWindowHeight : this.windowHeight;
            this.ResizeWindow(_width, _height, false);
        }

        /// <summary>
        /// Floors at MIN_SIZE and MIN_SIZE + HEADER and caps at the current maximum; the current
        /// size is left unchanged until the next resize.
        /// </summary>
        public void SetMinSize(int width, int height)
        {
            if (width < MIN_SIZE) { width = MIN_SIZE; }
            if (height < MIN_SIZE + HEADER) { height = MIN_SIZE + HEADER; }
            if (width > this.maxWindowWidth) { width = this.maxWindowWidth; }
            if (height > this.maxWindowHeight) { height = this.maxWindowHeight; }
            this.minWindowWidth = width;
            this.minWindowHeight = height;
        }

        /// <summary>
        /// Frees the old shader and keeps the pool's copy; once set, render draws the window
        /// through this shader.
        /// </summary>
        public void SetShader(Shader shader)
        {
            if (shader == null) { this.RaiseError(ErrorCode.NullObject); return; }

            if (this.blitShader != shader)
            {
                this.sandbox.ObjectPool.Free(this.blitShader);
                this.blitShader = null;
                this.blitShader = this.sandbox.ObjectPool.Copy(shader) as Shader;
            }
        }

        /// <summary>
        /// Writes one color to the animated attribute and to all three state keys, so hovering or
        /// pressing doesn't change the title bar.
        /// </summary>
        public void SetTitleBarColor(uint color)
        {
            this.aTitleBarColor.Assign(color);
            this.SetAttribute("titlebar-color", color);
            this.SetAttribute("hover:titlebar-color", color);
            this.SetAttribute("active:titlebar-color", color);
        }

        public void SetTitleBarColor(uint color, uint hoverColor, uint activeColor)
        {
            this.aTitleBarColor.Assign(color);
            this.SetAttribute("titlebar-color", color);
            this.SetAttribute("hover:titlebar-color", hoverColor);
            this.SetAttribute("active:titlebar-color", activeColor);
        }

        /// <summary>
        /// Replaces the view only when it differs from the current one. The unlimited flags are
        /// reset from unlimitedXY, limits are recomputed and the window is sized to fit the new
        /// view.
        /// </summary>
        public void SetView(View view, bool unlimitedXY = false)
        {
            if (view == null) { this.RaiseError(ErrorCode.NullObject); return; }

            if (this.view != view)
            {
                this.sandbox.ObjectPool.Free(this.view);
                this.view = null;
                this.view = this.sandbox.ObjectPool.Copy(view) as View;
                view.SetParent(this);
                view.Window = this;
                view.Show();
                view.HAlign(HorizontalAlignment.Left);
                view.VAlign(VerticalAlignment.Top);
                this.unlimitedX = unlimitedXY;
                this.unlimitedY = unlimitedXY;
                if (unlimitedXY) { this.windowFlags |= WindowBitFlag.UnlimitedX; this.windowFlags |= WindowBitFlag.UnlimitedY; }
                else { this.windowFlags &= ~WindowBitFlag.UnlimitedX; this.windowFlags &= ~WindowBitFlag.UnlimitedY; }
                this.CalcMinMaxSize(view);
                int w = view.Width;
                int h = view.Height + HEADER;

                // Scrollbar space is added here before ResizeWindow. The horizontal bar heightens
                // and the vertical bar widens, as in CalcMinMaxSize.
                if (view.HasHSB) { h += 17; }
                // Example: a 400x300 view with both scrollbars and a 32 header asks ResizeWindow
                // for 417x349.
                if (view.HasVSB) { w += 17; }
                // Only scroll views stay resizable, and the Resizable flag is set or cleared to
                // match.
                if (view.IsScrollView) { windowFlags |= WindowBitFlag.Resizable; } else { windowFlags &= ~WindowBitFlag.Resizable; }
                // resetMax is true, so the requested size becomes the maximum on any axis that
                // isn't unlimited.
                this.ResizeWindow(w, h);
                if ((this.windowKitFlags & WindowKitBitFlag.Center) != 0) { this.Center(); this.MoveRelative(-windowWidth / 2, -windowHeight / 2); }
            }
        }

        /// <summary>
        /// Only recomputes the limits; the current size stays until the next resize.
        /// </summary>
        public void UnlimitedMaxSize()
        {
            this.unlimitedX = true;
            this.unlimitedY = true;
            this.windowFlags |= WindowBitFlag.UnlimitedX;
            this.windowFlags |= WindowBitFlag.UnlimitedY;
            this.CalcMinMaxSize(this.view);
        }

        /// <summary>
        /// Runs at the start of each draw. When the plain titlebar-color differs from the color for
        /// the current active and local state, all three keys are rewritten to that color. Colors
        /// set with the three-color SetTitleBarColor therefore last only while the plain key
        /// already matches.
        /// </summary>
        private void prefresh()
        {
            uint titleBarColor = this.getTitleBarColor(this.IsActive);

            if (this.GetAttribute("titlebar-color").CastToColor() != titleBarColor)
            {
                this.SetAttribute("titlebar-color", titleBarColor);
                this.SetAttribute("hover:titlebar-color", titleBarColor);
                this.SetAttribute("active:titlebar-color", titleBarColor);
            }

            this.syncAttributes(this.aTitleBarColor, "titlebar-color");
        }

        /// <summary>
        /// Presses on the window itself start a move (title bar, region 1) or a resize (grip,
        /// region 5) and return without calling base. Presses on the buttons, regions 2 to 4, do
        /// nothing here; onClicked handles them.
        /// </summary>
        public override void onMouseDown(Object from, Object to, int region)
        {
            if (this.state != WindowState.Closed)
            {
                if (to == this)
                {
                    switch (region)
                    {
                        case 1:
                            this.Activate();

                            // A maximized window can't be dragged; X, Y and the press point are
                            // recorded as the drag's start.
                            if ((this.windowKitFlags & WindowKitBitFlag.Movable) != 0 && !this.maximized)
                            {
                                this.changeState(WindowState.Moving);
                                this.X = this.GetAttribute("x-position").CastToInt();
                                this.Y = this.GetAttribute("y-position").CastToInt();
                                this.clickedX = Sprockets.Input.MouseXPosition;
                                this.clickedY = Sprockets.Input.MouseYPosition;
                            }
                            break;
                        case 5:
                            this.Activate();

                            // The press point, starting size and last mouse position are saved
                            // here; interrupt later reads them to size the window as the mouse
                            // moves.
                            if ((this.windowFlags & WindowBitFlag.Resizable) != 0)
                            {
                                this.changeState(WindowState.Resizing);
                                this.X = this.GetAttribute("x-position").CastToInt();
                                this.Y = this.GetAttribute("y-position").CastToInt();
                                this.clickedX = Sprockets.Input.MouseXPosition;
                                this.clickedY = Sprockets.Input.MouseYPosition;
                                this.W = this.windowWidth;
                                this.H = this.windowHeight;
                                this.lastX = Sprockets.Input.MouseXPosition;
                                this.lastY = Sprockets.Input.MouseYPosition;
                            }
                            break;
                        case 2:
                            break;
                        case 3:
                            break;
                        case 4:
                            break;
                        default:
                            this.Activate();
                            break;
                    }
                    return;
                }
                else
                {
                    // A press on something else, such as the view, still activates the window
                    // before base handles it.
                    this.Activate();
                }
            }

            base.onMouseDown(from, to, region);
        }

        /// <summary>
        /// Any release on the window ends a move or resize and returns it to Opened; base gets the
        /// event only when the window is closed or the target is another object.
        /// </summary>
        public override void onMouseUp(Object from, Object to, int region)
        {
            if (this.state != WindowState.Closed && to == this)
            {
                if (this.state == WindowState.Moving || this.state == WindowState.Resizing)
                {
                    this.changeState(WindowState.Opened);
                }
            }
            else
            {
                base.onMouseUp(from, to, region);
            }
        }

        public override void onClicked(Object from, Object to, int region)
        {
            if (this.state != WindowState.Closed && to == this)
            {
                switch (region)
                {
                    case 2: this.Close(); break;
                    case 3: this.Minimize(); break;
                    // Region 4 toggles between maximized and restored.
                    case 4: if (!this.maximized) { this.Maximize(); } else { this.RestoreDown(); } break;
                    default: this.Activate(); break;
                }
            }
            else
            {
                base.onClicked(from, to, region);
            }
        }

        public override void onDoubleClicked(Object from, Object to, int region)
        {
            if (this.state != WindowState.Closed && to == this)
            {
                if (region == 1)
                {
                    // A double click on the title bar toggles collapse unless NotCollapsable is
                    // set; other double clicks just activate the window.
                    if ((windowFlags & WindowBitFlag.NotCollapsable) == 0)
                    {
                        this.collapsed = !this.collapsed;
                        Framebuffer framebuffer = this.backingStore;

                        if (this.collapsed)
                        {
                            this.view.Hide();
                            // Only the title strip is sampled, e.g. Border 3 and a 361 high
                            // framebuffer give 1 - 39 / 361, about 0.892.
                            this.ty2 = 1f - (float)(TITLEBAR + Border * 2 + 1) / (float)framebuffer.Height;
                        }
                        else
                        {
                            this.view.Show();
                            this.ty2 = 1f - (float)(this.windowHeight + Border * 2 + 2) / (float)framebuffer.Height;
                        }
                    }
                }
                this.Activate();
            }
            else
            {
                base.onDoubleClicked(from, to, region);
            }
        }

        /// <summary>
        /// While resizing, each tick where the mouse has moved clamps the pointer to the game
        /// window (and below the header and menu bar), takes its offset from the press point and
        /// resizes from the starting size W, H. The offset is then limited so the size stays inside
        /// the min and max.
        /// </summary>
        protected override void interrupt(int deltaTime)
        {
            base.interrupt(deltaTime);

            if (state == WindowState.Resizing)
            {
                if (Sprockets.Input.MouseXPosition != lastX || Sprockets.Input.MouseYPosition != lastY)
                {
                    lastX = Sprockets.Input.MouseXPosition;
                    lastY = Sprockets.Input.MouseYPosition;

                    int deltaX = System.Math.Max(System.Math.Min(Sprockets.Input.MouseXPosition, Program.GameWindow.Width), 0) - this.clickedX;
                    int deltaY = System.Math.Max(System.Math.Min(Sprockets.Input.MouseYPosition, Program.GameWindow.Height), Program.Header + Program.MenuBarHeight) - this.clickedY;

                    // Example: W = 400, minimum 128 and the mouse moved 300 left gives deltaX =
                    // -300, limited to -272, so the width becomes 128.
                    if (W + deltaX < this.minWindowWidth) { deltaX = this.minWindowWidth - W; }
                    if (H + deltaY < minWindowHeight) { deltaY = minWindowHeight - H; }
                    if (W + deltaX > maxWindowWidth) { deltaX = maxWindowWidth - W; }
                    if (H + deltaY > maxWindowHeight) { deltaY = maxWindowHeight - H; }
                    this.ResizeWindow(this.W + deltaX, this.H + deltaY, false);
                }
            }
        }

        /// <summary>
        /// prefresh runs first so the title bar color is current before painting. Translating by
        /// Border + 1 puts x1 = 0 inside the frame, and the outermost 3D rectangle at x1 - 4 lands
        /// on pixel 0 when Border is 3.
        /// </summary>
        public override void DrawToBackingStore()
        {
            this.prefresh();
            Ortho gl = this.backingStore.Ortho;
            gl.Clear(this.backgroundColor);
            gl.PushMatrix();
            gl.Translate(Border + 1, Border + 1);
            int region = GetHoverRegion;

            // Title bar.
            uint titleBarColor = this.aTitleBarColor.CastToColor();
            // Bottom row of the title bar, used for the separator line, the collapsed outline and
            // the menu bar position.
            int TBY = y1 + TITLEBAR - 2;
            // Pixels drawn after each DepthLink carry that region id, and the mouse handlers react
            // to the same ids: 1 title bar, 2 close, 3 minimize, 4 maximize/restore, 5 grip, 0
            // none.
            gl.DepthLink(this.thisId, 1);
            gl.Ink = titleBarColor;
            gl.RectangleFill(x1, y1, x2, TBY);

            if (!collapsed)
            {
                gl.Ink = 0xFF000000;
                gl.Line(x1, TBY + 1, x2, TBY + 1);
            }

            // Title.
            Font font = this.sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold);
            // Leaves 64 pixels at the right for the buttons.
            string title = font.TrimEnd(this.title, x2 - 64 - x1);
            gl.SetFont(font);
            // The darker print one pixel right and down acts as a shadow under the title.
            gl.Ink = 0xE0000000;
            gl.Print(x1 + 7, y1 + 16 + 1, title, HorizontalAlignment.Left, VerticalAlignment.Center);
            gl.Ink = 0xFF00FFFF;
            gl.Print(x1 + 6, y1 + 16 + 0, title, HorizontalAlignment.Left, VerticalAlignment.Center);
            gl.DepthLink(this.thisId, 0);

            // Close and minmax buttons.
            gl.Ink = 0xFFFFFFFF;

            if ((windowFlags & WindowBitFlag.NotClosable) == 0)
            {
                // Hover images are used only when hovering without pressing over that button's
                // region.
                string X = IsHoverOnly && region == 2 ? "WindowClose-hover" : "WindowClose";
                gl.Stamp(x2 - 20, y1 + 8 - 1, this.sandbox.GetResourceImage(X), false);
                gl.DepthLink(this.thisId, 2);
                // Invisible rectangle that marks the close button's clickable area as region 2.
                gl.GhostRectangle(x2 - 20, y1 + 8 - 1, x2 - 20 + 15, y1 + 8 + 15 - 1);
            }

            if ((windowFlags & WindowBitFlag.MinMax) != 0)
            {
                string X = "";

                if (!maximized)
                {
                    X = IsHoverOnly && region == 4 ? "WindowMaximize-hover" : "WindowMaximize";
                }
                else
                {
                    X = IsHoverOnly && region == 4 ? "WindowRestoreDown-hover" : "WindowRestoreDown";
                }

                // Maximize/restore sits 40 and minimize 56 pixels from the right edge, next to
                // close at 20.
                gl.Stamp(x2 - 40, y1 + 8 - 1, this.sandbox.GetResourceImage(X), false);
                X = IsHoverOnly && region == 3 ? "WindowMinimize-hover" : "WindowMinimize";
                gl.Stamp(x2 - 56, y1 + 8 - 1, this.sandbox.GetResourceImage(X), false);

                // Add regions.
                gl.DepthLink(this.thisId, 4);
                gl.GhostRectangle(x2 - 40, y1 + 8 - 1, x2 - 40 + 15, y1 + 8 + 15 - 1);
                gl.DepthLink(this.thisId, 3);
                gl.GhostRectangle(x2 - 56, y1 + 8 - 1, x2 - 56 + 15, y1 + 8 + 15 - 1);
            }

            if (!this.collapsed)
            {
                this.view.Show();
                gl.Ink = 0xFFFFFFFF;
                // The view is rendered into the backing store here, which is why renderChildren
                // draws nothing.
                this.view.VRender(this.view.LiquidClass, gl);

                // Menu bar.
                if (this.hasMenuBar)
                {
                    AppletKit cS = this.process as AppletKit;

                    if (cS != null)
                    {
                        MenuBar mB = cS.MenuBar;
                        // The applet's menu bar sits right under the title bar.
                        mB.Move(-1, TBY + 2);
                        mB.VRender(mB.LiquidClass, gl);
                    }
                }

                if ((this.windowFlags & WindowBitFlag.Resizable) != 0)
                {
                    gl.DepthLink(this.thisId, 0);
                    // y2 is lowered by the view's status bar height so the grip sits above it, and
                    // it is put back afterwards because the border code below reads y2.
                    this.y2 -= this.view.STATUSBAR;
                    uint stdColor = 0xFFB0B0B0;
                    uint transColor = 0xFFD0D0D0;
                    uint actColor = 0xFFF0F0F0;
                    // Grip shade follows the mouse: lightest while pressed, middle while hovered,
                    // otherwise the standard color.
                    gl.Ink = (IsClicked && region == 5) ? actColor : (IsHoverOnly && region == 5) ? transColor : stdColor;
                    gl.RectangleFill(x2 - 15, y2 - 15, x2, y2);
                    gl.Ink = 0xFF000000;
                    gl.Rectangle(x2 - 16, y2 - 16, x2 + 1, y2 + 1);

                    // The grip's hit rectangle is drawn only while not maximized, so a maximized
                    // window can't start a resize.
                    if (!maximized)
                    {
                        gl.Ink = 0xFFFFFFFF;
                        gl.Stamp(x2 - 16, y2 - 16, sandbox.GetResourceImage("WindowResize"), false);
                        gl.DepthLink(this.thisId, 5);
                        gl.GhostRectangle(x2 - 15, y2 - 15, x2, y2);
                    }
                    this.y2 += this.view.STATUSBAR;
                }
            }
            else
            {
                this.view.Hide();
            }

            // Window section.
            gl.DepthLink(this.thisId, 0);

            // A collapsed window outlines only the title strip; otherwise the whole window. Each
            // gets a 1 pixel black line and, for 3D windows, a 2 pixel grey frame plus an outer
            // black line.
            if (this.collapsed)
            {
                gl.Ink = 0xFF000000;
                gl.Rectangle(x1 - 1, y1 - 1, x2 + 1, TBY + 1);

                if (threeD)
                {
                    gl.Frame(x1 - 3, y1 - 3, x2 + 3, TBY + 3, 0xFF808080, 2);
                    gl.Ink = 0xFF000000;
                    gl.Rectangle(x1 - 4, y1 - 4, x2 + 4, TBY + 4);
                }
            }
            else
            {
                gl.Ink = 0xFF000000;
                gl.Rectangle(x1 - 1, y1 - 1, x2 + 1, y2 + 1);

                if (threeD)
                {
                    gl.Frame(x1 - 3, y1 - 3, x2 + 3, y2 + 3, 0xFF808080, 2);
                    gl.Ink = 0xFF000000;
                    gl.Rectangle(x1 - 4, y1 - 4, x2 + 4, y2 + 4);
                }
            }

            gl.PopMatrix();
        }

        /// <summary>
        /// x and y give the window's centre, used by the direct blits, while _x and _y offset the
        /// textured quad. width and height add the frame and one pixel each side, e.g. windowWidth
        /// 400 and Border 3 give 408.
        /// </summary>
        protected override void render(Ortho gl)
        {
            GLFramebuffer framebuffer = this.backingStore.GLFramebuffer;
            int x = GetAttribute("x-position").CastToInt();
            int y = GetAttribute("y-position").CastToInt();
            x += (this.windowWidth) / 2;
            y += (this.windowHeight) / 2 - Program.MenuBarHeight;
            int frameX = Border + 1;
            int width = windowWidth + frameX * 2;
            int height = windowHeight + frameX * 2;
            uint tintColor = GetAttribute("tint").CastToColor();

            if (collapsed)
            {
                // Collapsed windows draw only the title strip and move the centre by half the lost
                // height, rounded up: windowHeight 300 and Border 3 give 308 to 39, so y drops by
                // 135.
                int oldHeight = height;
                height = TITLEBAR + Border * 2 + 1;
                int curHeight = (int)(System.Math.Ceiling(((double)oldHeight - height) / 2f));
                y -= curHeight;
            }

            int _x = -(frameX);
            int _y = -(Program.Header + Program.MenuBarHeight + frameX);
            // Local windows add the header back, since their vertical layout leaves it out.
            if (this.local) { _y += Program.Header; }

            if (!this.BLENDING)
            {
                if (blitShader == null)
                {
                    // A tint whose top byte is below 0xFF draws a textured quad through tx1..ty2;
                    // a full top byte blits the framebuffer rectangle straight to the target.
                    if (tintColor >> 24 < 0xFF)
                    {
                        gl.Put(_x, _y, framebuffer.ColorTexture, width, height, this.tx1, this.ty1, this.tx2, this.ty2, false, false);
                    }
                    else
                    {
                        gl.BlitFramebuffer(framebuffer, 0, 0, width, height, gl.GLFramebuffer, x, y, width, height, true);
                    }
                }
                else
                {
                    if (tintColor >> 24 < 0xFF)
                    {
                        gl.Put(this.blitShader, _x, _y, framebuffer.ColorTexture, width, height, this.tx1, this.ty1, this.tx2, this.ty2, false, false);
                    }
                    else
                    {
                        // With a shader and a full tint, the quad is drawn with blending off and
                        // blending is turned back on afterwards; blitAlt then adds a second direct
                        // copy.
                        gl.Blend(false);
                        gl.Put(this.blitShader, _x, _y, framebuffer.ColorTexture, width, height, this.tx1, this.ty1, this.tx2, this.ty2, false, false);
                        gl.Blend(true);

                        if (this.blitAlt)
                        {
                            gl.BlitFramebufferAlt(framebuffer, 0, 0, width, height, gl.GLFramebuffer, x, y, width, height);
                        }
                    }
                }
            }
            else
            {
                if (blitShader == null)
                {
                    gl.Put(_x, _y, framebuffer.ColorTexture, width, height, this.tx1, this.ty1, this.tx2, this.ty2, false, false);
                }
                else
                {
                    gl.Put(this.blitShader, _x, _y, framebuffer.ColorTexture, width, height, this.tx1, this.ty1, this.tx2, this.ty2, false, false);
                }

                if (this.blitAlt)
                {
                    gl.BlitFramebufferAlt(framebuffer, 0, 0, width, height, gl.GLFramebuffer, x, y, width, height);
                }
            }
        }

        /// <summary>
        /// Left empty because the view is already drawn into the backing store in
        /// DrawToBackingStore.
        /// </summary>
        protected override void renderChildren(Ortho gl)
        {
        }

        /// <summary>
        /// Frees the pool objects this window holds, and clears each field, before the base
        /// shutdown.
        /// </summary>
        protected override void shutdown()
        {
            this.sandbox.ObjectPool.Free(this.backingStore);
            this.backingStore = null;
            this.sandbox.ObjectPool.Free(this.blitShader);
            this.blitShader = null;
            this.sandbox.ObjectPool.Free(this.view);
            this.view = null;
            this.sandbox.ObjectPool.Free(this.aTitleBarColor);
            this.aTitleBarColor = null;
            base.shutdown();
        }
    }
}
