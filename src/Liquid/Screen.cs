using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using Math = System.Math;

namespace BrivoZo.Liquid
{
    /// <summary>Represents a single framebuffer within a display sandbox.</summary>
    public class Screen : GraphicElement
    {
        private const int DURATION = 250;

        protected ScreenState state;
        protected string title;
        protected bool snapped;
        protected int width;
        protected int height;
        protected int ceiling;
        /// <summary>
        /// Lowest position: at y = floor, ScreenHeight - floor = MenuBarHeight - 1 rows remain
        /// above the bottom. For example, 480 and 32 give a floor of 449 and leave 31 rows.
        /// </summary>
        protected int floor;
        protected uint borderColor;
        protected uint backgroundColor;
        protected Image backgroundImage;
        protected int backgroundWidth, backgroundHeight;
        protected double backgroundXScale, backgroundYScale;
        protected Fit backgroundFit;
        protected Shader backgroundShader;
        protected Framebuffer backingStore;
        protected Shader blitShader;
        protected bool blitAlt;
        /// <summary>
        /// Screen position and pointer position captured at dragDown; while Moving, the screen
        /// follows the pointer's vertical change from them.
        /// </summary>
        protected int X, Y, clickedX, clickedY;
        /// <summary>
        /// Depth value from the last frame rendered while running, reused while crashed or paused.
        /// </summary>
        protected int depthValue;

        /// <summary>
        /// Returns true if this screen is the backdrop screen, false otherwise.
        /// </summary>
        public bool IsBackdrop
        {
            get { return ((AppKit)process).IsBackdrop; }
        }

        /// <summary>
        /// Returns true if this screen has been opened, false otherwise.
        /// </summary>
        public bool IsOpen
        {
            get { return (state != ScreenState.Closing && state != ScreenState.Closed); }
        }

        /// <summary>
        /// Returns true if this screen has been closed, false otherwise.
        /// </summary>
        public bool IsClosed
        {
            get { return state == ScreenState.Closed; }
        }

        /// <summary>
        /// Returns the current state of this screen's state machine.
        /// </summary>
        /// <value>State screen state.</value>
        public ScreenState State
        {
            get { return state; }
        }

        /// <summary>
        /// Returns the current title of this screen.
        /// </summary>
        /// <value>The title of this screen as a string.</value>
        public string Title
        {
            get { return title; }
        }

        /// <summary>
        /// Current width resolution of this screen.
        /// </summary>
        public int Width
        {
            get { return width; }
        }

        /// <summary>
        /// Current height resolution of this screen.
        /// </summary>
        public int Height
        {
            get { return height; }
        }

        /// <summary>
        /// Maximum position of this screen.
        /// </summary>
        public int Ceiling
        {
            get { return ceiling; }
        }

        /// <summary>
        /// Minimum position of this screen.
        /// </summary>
        public int Floor
        {
            get { return floor; }
        }

        /// <summary>
        /// The color used when rendering the screen's border.
        /// </summary>
        public uint BorderColor
        {
            get { return borderColor; }
        }

        /// <summary>
        /// The color used when rendering the screen's background.
        /// </summary>
        public uint BackgroundColor
        {
            get { return backgroundColor; }
        }

        /// <summary>
        /// Gets the backing framebuffer of this screen.
        /// </summary>
        /// <value>The Framebuffer that backs this screen.</value>
        public Framebuffer BackingStore
        {
            get { return backingStore; }
        }

        /// <summary>
        /// The <see cref="BrivoZo.Sprockets.Shader">Shader</see> used when blitting this screen's backing framebuffer to the render engine's main framebuffer, or null
        /// for perfect pixel blitting.
        /// </summary>
        public Shader BlitShader
        {
            get { return blitShader; }
        }

        /// <summary>
        /// When true and a blit shader is set, this screen's content is also blitted with the alternate blitter.
        /// When false, the menu bar area is registered as a hit region of this screen.
        /// </summary>
        public bool BlitAlt
        {
            get { return blitAlt; }
            set { blitAlt = value; }
        }

        public Screen(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        /// <summary>
        /// Programmer-friendly description.
        /// </summary>
        /// <returns>A programmer-friendly, non-empty textual representation of the object including its resolution.</returns>
        public override string Inspect()
        {
            return $"Screen (Resolution: {width}x{height})";
        }

        /// <summary>
        /// The zero-parameter constructor creates this screen's object with the global
        /// screen dimensions.
        /// </summary>
        public void Constructor()
        {
            /* Superconstructor */
            base.Constructor();

            /* Instance variables */
            init(Program.ScreenWidth, Program.ScreenHeight);
        }

        /// <summary>
        /// The two-parameter constructor allocates space for its own backing store of
        /// the given dimensions.
        /// </summary>
        /// <param name="width">Width.</param>
        /// <param name="height">Height.</param>
        public void Constructor(int width, int height)
        {
            /* Superconstructor */
            base.Constructor();

            /* Instance variables */
            init(width, height);
        }

        private void init(int width, int height)
        {
            /* Instance variables */
            state = ScreenState.None;
            title = ""; /* No title, but blank title */
            snapped = true;
            this.width = width;
            this.height = height;
            ceiling = 0;
            floor = Program.ScreenHeight - Program.MenuBarHeight + 1;
            borderColor = 0xFF000000;
            // A value of 0 means no background was set, and Clear then draws the default banner.
            // Every Background overload leaves a non-zero colour.
            backgroundColor = 0x00000000;
            backgroundImage = null;
            backgroundShader = null;
            backingStore = sandbox.ObjectFactory.NewFramebuffer(width, height, thisId);
            blitShader = null;
            blitAlt = true;
            RegisterEvent("screenStateChanged");
        }

        protected void changeState(ScreenState screenState)
        {
            // The new state is broadcast as its integer value; screenClosed is echoed only on
            // reaching Closed.
            state = screenState;
            BroadcastEvent("screenStateChanged", $"{(int)state}");
            if (state == ScreenState.Closed) EchoMessage("screenClosed", "");
        }

        /// <summary>
        /// Set a color to use as the background for this screen. Any image, shader already set will be freed.
        /// </summary>
        /// <param name="color">The color as a 32-bit integer with alpha</param>
        public void Background(uint color)
        {
            sandbox.ObjectPool.Free(backgroundImage);
            backgroundImage = null;
            sandbox.ObjectPool.Free(backgroundShader);
            backgroundShader = null;
            // Alpha is forced to 255, so a set colour can never equal 0, the unset value.
            backgroundColor = Color.WithAlpha(color, 255);
        }

        /// <summary>
        /// Set an image to use as the background for this screen growing or shrinking
        /// to do so. Any color or shader already set will be freed.
        /// </summary>
        /// <param name="image">An Image object; if null, an error is raised.</param>
        /// <param name="fit">The fit modifier to use to place the image onto this screen.</param>
        public void Background(Image image, Fit fit)
        {
            if (image == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            // Setting the same image and fit again does nothing, so the current image is never
            // freed before it is copied.
            if (backgroundImage != image || backgroundFit != fit)
            {
                Image imageCopy = sandbox.ObjectPool.Copy(image) as Image;
                sandbox.ObjectPool.Free(backgroundImage);
                backgroundImage = null;
                sandbox.ObjectPool.Free(backgroundShader);
                backgroundShader = null;
                // Opaque black, non-zero, so Clear takes the background path.
                backgroundColor = 0xff000000;
                backgroundImage = imageCopy;
                int maxScreenWidth = width;
                // The image is fitted to the area below the menu bar.
                int maxScreenHeight = height - Program.MenuBarHeight;
                int xlat, ylat; double xscale, yscale;
                Graphics.CalcImageScale(image.Width, image.Height, maxScreenWidth, maxScreenHeight, out xlat, out ylat, out xscale, out yscale, fit);
                backgroundWidth = xlat;
                backgroundHeight = ylat;
                backgroundXScale = xscale;
                backgroundYScale = yscale;
                backgroundFit = fit;
            }
        }

        /// <summary>
        /// Set a shader to use as the background for this screen that uses an image bound to it
        /// to render. Any color or image already set will be freed.
        /// </summary>
        /// <param name="shader">A Shader object.</param>
        public void Background(Shader shader)
        {
            if (shader == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            if (backgroundShader != shader)
            {
                sandbox.ObjectPool.Free(backgroundImage);
                backgroundImage = null;
                sandbox.ObjectPool.Free(backgroundShader);
                backgroundShader = null;
                backgroundColor = 0xff000000;
                // The shader renders into a quarter-size image that is stamped at scale 4. For
                // example, a 640x480 screen uses a 160x120 image.
                backgroundImage = sandbox.ObjectFactory.NewImage(width / 4, height / 4, thisId);
                backgroundWidth = Program.ScreenWidth;
                backgroundHeight = Program.ScreenHeight;
                backgroundXScale = 4;
                backgroundYScale = 4;
                backgroundFit = Fit.Center;
                backgroundShader = sandbox.ObjectPool.Copy(shader) as Shader;                        
            }
        }

        /// <summary>
        /// Set the border color of this screen.
        /// </summary>
        /// <param name="color">The color as a 32-bit integer with alpha</param>
        public void Border(uint color)
        {
            borderColor = Color.WithAlpha(color, 255);
        }

        /// <summary>
        /// If this screen is at the home position, bounce to the tail position,
        /// else home it.
        /// </summary>
        public void Bounce()
        {
            // Any position other than the ceiling, including one mid-drag or mid-animation, is
            // homed.
            if (GetAttribute("y-position").CastToInt() != ceiling)
            {
                Home();
            }
            else
            {
                Tail();
            }
        }

        /// <summary>
        /// Erases all the content in this screen's backing store to its background.
        /// </summary>
        public void Clear()
        {
            Ortho orthoLocal = backingStore.Ortho;
            int midX = (int)Math.Floor(width / 2.0);
            // Centres on the area below the menu bar: with a height of 480 and a bar of 32, midY
            // is 256.
            int midY = (int)Math.Floor((height + Program.MenuBarHeight) / 2.0);
            
            if (backgroundColor == 0)
            {
                orthoLocal.Clear(0xff000000);
                Font font = sandbox.GetResourceFont("Twenties");
                orthoLocal.SetFont(font);
                orthoLocal.Ink = 0xFF404040;
                orthoLocal.Print(midX, midY, "Liquid BASIC 2025", HorizontalAlignment.Center, VerticalAlignment.Center);
            }
            else
            {
                orthoLocal.Clear(backgroundColor);
                if (backgroundShader != null)
                {
                    orthoLocal.PushMatrix();
                    orthoLocal.Translate(midX, midY);
                    orthoLocal.Scale(backgroundXScale, backgroundYScale);
                    orthoLocal.Ink = 0xffffffff;
                    orthoLocal.Stamp(backgroundShader, 0, 0, backgroundImage, true);
                    orthoLocal.PopMatrix();
                    // Clears the depth left by the shader stamp before anything else is drawn on
                    // the backing store.
                    orthoLocal.ClearDepthBuffer();
                }
                else if (backgroundImage != null)
                {
                    orthoLocal.PushMatrix();
                    orthoLocal.Translate(midX, midY);
                    orthoLocal.Scale(backgroundXScale, backgroundYScale);
                    orthoLocal.Ink = 0xffffffff;
                    orthoLocal.Stamp(0, 0, backgroundImage, true);
                    orthoLocal.PopMatrix();
                }
            }
            // Links the whole backing store to this screen as region 0.
            orthoLocal.DepthLink(thisId, 0);
            orthoLocal.GhostRectangle(0, 0, width - 1, height - 1);
        }

        /// <summary>
        /// Queues a request to retract this screen, making it invisible.
        /// </summary>
        public void Close()
        {
            // Repeated calls do nothing. Closed is set later, by interrupt, once the slide reaches
            // ScreenHeight.
            if (state != ScreenState.Closing && state != ScreenState.Closed)
            {
                MoveTo(0, Program.ScreenHeight, DURATION, false);
                changeState(ScreenState.Closing);
                EchoMessage("screenClose", "");
            }
        }

        /// <summary>
        /// Queues a request to flip this screen behind all other screens.
        /// </summary>
        public void FlipToBack()
        {
            sandbox.Compositor.FlipToBack(this);
        }

        /// <summary>
        /// Queues a request to flip this screen in front of all other screens.
        /// </summary>
        public void FlipToFront()
        {
            sandbox.Compositor.FlipToFront(this);
        }

        /// <summary>
        /// Gets the Image object set as the background of this screen. The image object
        /// is unowned by this screen; do not free it unless you know what you are doing.
        /// </summary>
        /// <returns>The Image object set as background, else null.</returns>
        public Image GetBackgroundImage()
        {
            if (backgroundShader != null)
            {
                return null;
            }
            return backgroundImage;
        }

        /// <summary>
        /// Gets the Shader object set as the background of this screen. The shader object
        /// is unowned by this screen; do not free it unless you know what you are doing.
        /// </summary>
        /// <returns>The Shader object set as background, else null.</returns>
        public Shader GetBackgroundShader()
        {
            return backgroundShader;
        }

        /// <summary>
        /// Queues a request to return this screen to its ceiling position.
        /// </summary>
        public void Home()
        {
            MoveTo(0, ceiling, DURATION, false);
        }

        /// <summary>
        /// Move this screen to the ceiling position immediately.
        /// </summary>
        public void HomeNow()
        {
            Move(0, ceiling);
            changeState(ScreenState.Opened);
        }

        /// <summary>
        /// Queues a request to reveal this screen by moving it from outside its floor
        /// to its ceiling position.
        /// </summary>
        public void Open()
        {
            if (state != ScreenState.Opening && state != ScreenState.Opened)
            {
                Move(0, Program.ScreenHeight);
                // Starts just below the display and slides up to the ceiling; interrupt sets
                // Opened on arrival.
                MoveTo(0, ceiling, DURATION, false);
                changeState(ScreenState.Opening);
                EchoMessage("screenOpen", "");
            }
        }

        /// <summary>
        /// Free the old backing store, then reallocate to a new backing store at a given resolution.
        /// </summary>
        /// <param name="width">New width</param>
        /// <param name="height">New height</param>
        public void ResizeScreen(int width, int height)
        {
            // The old contents are not carried over to the new store.
            sandbox.ObjectPool.Free(backingStore);
            backingStore = null;
            backingStore = sandbox.ObjectFactory.NewFramebuffer(width, height, thisId);
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Set the <see cref="BrivoZo.Sprockets.Shader">Shader</see> used when blitting this screen.
        /// A null shader raises an error.
        /// </summary>
        /// <param name="shader">The Shader object to set.</param>
        public void SetShader(Shader shader)
        {
            if (shader == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }
            
            if (blitShader != shader)
            {
                sandbox.ObjectPool.Free(blitShader);
                blitShader = null;
                blitShader = sandbox.ObjectPool.Copy(shader) as Shader;
            }
        }

        /// <summary>
        /// Queues a request to move this screen all the way to its floor position.
        /// </summary>
        public void Tail()
        {
            MoveTo(0, floor, DURATION, false);
        }

        /// <summary>
        /// Queues a request to flip all screens the bottom of their local display stacks.
        /// </summary>
        public void TailAllScreens()
        {
            sandbox.Compositor.TailAllScreens();
        }

        /* Event Handling */

        protected override void interrupt(int deltaTime)
        {
            /* Super interrupt */
            base.interrupt(deltaTime);

            Attribute y = GetAttribute("y-position");
            switch (state)
            {
                case ScreenState.Opening:
                    // Changes state only once the animation has finished exactly at its target.
                    if (!y.IsInTransition && y.CastToInt() == ceiling)
                    {
                        changeState(ScreenState.Opened);
                    }
                    break;
                case ScreenState.Moving:
                    int mouseX = Input.MouseXPosition;
                    int mouseY1 = clickedX;
                    int mouseY2 = Input.MouseYPosition;
                    // Drags are vertical only: X keeps its dragDown value and Y is clamped between
                    // ceiling and floor.
                    int deltaY = mouseY2 - clickedY;
                    int yi = Y + deltaY;
                    yi = Util.Clamp(yi, ceiling, floor);
                    Move(X, yi);
                    break;
                case ScreenState.Closing:
                    if (!y.IsInTransition && y.CastToInt() == Program.ScreenHeight)
                    {
                        changeState(ScreenState.Closed);
                    }
                    break;
            }
        }

        protected override void messageHandler(Message message)
        {
            if (message.To == this)
            {
                switch (message.Type)
                {
                    case "dragDown":
                        // Sent by MenuBar when its background is pressed.
                        changeState(ScreenState.Moving);
                        X = GetAttribute("x-position").CastToInt();
                        Y = GetAttribute("y-position").CastToInt();
                        clickedX = Input.MouseXPosition;
                        clickedY = Input.MouseYPosition;
                        break;
                    case "dragUp":
                        if (state == ScreenState.Moving)
                        {
                            changeState(ScreenState.Opened);
                            // A Control-drag can move a screen whose bar is not draggable; on
                            // release it returns home.
                            if ((process is AppKit kit) && !kit.MenuBar.Draggable)
                            {
                                Home();
                            }
                        }
                        break;
                    case "flipToBack":
                        FlipToBack();
                        break;
                    case "flipToFront":
                        FlipToFront();
                        break;
                    default:
                        base.messageHandler(message);
                        break;
                }
            }
            else
            {
                base.messageHandler(message);
            }
        }

        /// <summary>
        /// Draws only while the kit is running, waiting or yielding, or when forced; suspended or
        /// crashed kits restore their depth value instead. For the active sandbox outside Fill
        /// mode, the blitter takes the active mode during Draw and returns to Fill afterwards.
        /// </summary>
        public void Refresh(bool force = false)
        {
            if (process is AppKit kit)
            {
                if (kit.IsRunning || kit.IsWaiting || kit.IsYielding || force)
                {
                    RenderMode activeMode = Program.RenderEngine.GetRenderMode();
                    if (Program.RenderEngine.ActiveSandbox == sandbox && activeMode != RenderMode.Fill)
                    {
                        Program.RenderEngine.SetBlitterMode(activeMode);
                    }
                    kit.Draw();                    
                    if (Program.RenderEngine.ActiveSandbox == sandbox && activeMode != RenderMode.Fill)
                    {
                        Program.RenderEngine.SetBlitterMode(RenderMode.Fill);
                    }
                }
                else if (kit.IsSuspended || kit.IsCrashed)
                {
                    kit.RestoreEndDepthValue();                    
                }
            }            
        }

        protected override void render(Ortho gl)
        {
            AppKit appKit = process as AppKit;
            int w0 = Program.ScreenWidth;
            int h0 = Program.ScreenHeight;
            
            BrivoZo.Sprockets.Graphics.GLFramebuffer fb = backingStore.GLFramebuffer;
            int X = GetAttribute("x-position").CastToInt();
            int Y = GetAttribute("y-position").CastToInt();
            // The blit point is the centre of the render area, and GL y grows upward. On a 640x480
            // display at Y = 0 this gives x0 = 320 and y0 = 240; at Y = 100, y0 = 140.
            int x0 = X + w0 / 2; // to account for render point existing in the middle of the render area
            int y0 = h0 - (Y + h0 / 2);
            int w1 = fb.Width;
            int h1 = fb.Height;

            // When the backing store is smaller than the display, the border colour fills the area
            // first, offset by the menu bar height.
            if (w0 > w1 || h0 > h1)
            {
                gl.Ink = borderColor;
                gl.PushMatrix();
                gl.Translate(0, Program.MenuBarHeight);
                gl.RectangleFill(0, 0, w0 - 1, h0 - 1);
                gl.PopMatrix();
            }

            // A smaller backing store is scaled up by the smaller of the two ratios, which keeps
            // its aspect. For example, 320x240 on 640x480 uses ratio 2 and becomes 640x480, while
            // 320x200 uses min(2, 2.4) = 2 and becomes 640x400.
            if (snapped)
            {
                if (w1 < w0 || h1 < h0)
                {
                    double wRatio = (double)w0 / w1;
                    double hRatio = (double)h0 / h1;
                    if (wRatio < hRatio) { hRatio = wRatio; }
                    else if (wRatio > hRatio) { wRatio = hRatio; }
                    w1 = (int)(w1 * wRatio);
                    h1 = (int)(h1 * hRatio);
                }
            }

            if (blitShader == null)
            {
                gl.BlitFramebuffer(fb, gl.GLFramebuffer, x0, y0, w1, h1, true);
            }
            else
            {
                int px = 0, py = 0;
                // Blending is off while the shader writes, so its output replaces the target
                // pixels instead of mixing with them.
                gl.Blend(false);
                gl.Put(blitShader, px, py, fb.ColorTexture, w1, h1, true, false);
                gl.Blend(true);
                if (blitAlt)
                {
                    gl.BlitFramebufferAlt(fb, gl.GLFramebuffer, x0, y0, w1, h1);
                }
            }

            MenuBar menuBar = appKit.MenuBar;
            // Drawn after the content so the menu bar sits on top of it.
            menuBar.VRender(menuBar.LiquidClass, gl);

            gl.DepthLink(thisId, 0);
            gl.Ink = 0xff000000;
            gl.Line(0, -1, w0 - 1, -1);
            
            if (!blitAlt)
            {
                // The menu bar strip becomes a hit region of this screen only when blitAlt is
                // false.
                gl.GhostRectangle(0, 0, w0 - 1, Program.MenuBarHeight - 1);
            }

            // While crashed or paused, the depth value is pinned to the last live frame's value,
            // so depth-linked hits stay where they were.
            if (!sandbox.IsCrashed && !sandbox.IsPaused)
            {
                depthValue = gl.DepthValue;
            }
            else
            {
                gl.DepthValue = depthValue;
            }

            // Rebinds the target framebuffer after the blits and the menu bar render.
            BrivoZo.Sprockets.Graphics.Bind(gl.GLFramebuffer);
        }

        protected override void dispose()
        {
            // Either may already be null when the screen is disposed.
            if (sandbox != null && sandbox.Compositor != null)
            {
                sandbox.Compositor.RemoveScreen(this);
            }
            base.dispose();
        }

        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(backgroundImage);
            backgroundImage = null;
            sandbox.ObjectPool.Free(backgroundShader);
            backgroundShader = null;
            sandbox.ObjectPool.Free(backingStore);
            backingStore = null;
            sandbox.ObjectPool.Free(blitShader);
            blitShader = null;
            base.shutdown();
        }
    }
}
