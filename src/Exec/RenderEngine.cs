namespace BrivoZo.Exec
{
    using System.Collections.Generic;
    using Liquid;
    using Sprockets;

    /// <summary>
    /// Puts the sandboxes on the window. It mirrors Exec's list of sandboxes, keeps the one shown
    /// (or the Dashboard of the admin sandbox over it), has the shown sandbox composite itself
    /// into its framebuffer, blits that framebuffer to the window, and reads back the pick value
    /// under the mouse.
    /// </summary>
    public class RenderEngine
    {
        private List<Sandbox> sandboxes;
        private Sandbox activeSandbox;
        private Sandbox thumbnailSandbox;
        private bool isDashboardActive;
        private RenderMode renderMode;
        private RenderMode blitterMode;
        private Graphics.GLTexture background;
        private Graphics.GLTexture signalLost;
        /// <summary>
        /// Where Render put the framebuffer: its top left in window pixels and its scale.
        /// </summary>
        private int left;
        private int top;
        private double scaleX;
        private double scaleY;
        private int frameCount;
        private int fps;
        private int fpsTime;

        /// <summary>
        /// The user sandbox displayed; it keeps this role while the Dashboard is over it.
        /// </summary>
        public Sandbox ActiveSandbox { get { return activeSandbox; } }
        /// <summary>
        /// The sandbox taking input: the admin sandbox while the Dashboard is shown.
        /// </summary>
        public Sandbox ActualSandbox { get { return isDashboardActive ? Program.Exec.Admin : activeSandbox; } }
        /// <summary>
        /// The sandbox whose Dashboard thumbnail is under the mouse; it is composited along with
        /// the Dashboard so its thumbnail stays live.
        /// </summary>
        public Sandbox ThumbnailSandbox { get { return thumbnailSandbox; } set { thumbnailSandbox = value; } }
        public bool IsDashboardActive { get { return isDashboardActive; } }
        /// <summary>
        /// Zero-based position of the active sandbox in the list, -1 when there is none.
        /// </summary>
        public int SandboxIndex { get { return sandboxes.IndexOf(activeSandbox); } }
        /// <summary>
        /// Frames shown over the last whole second.
        /// </summary>
        public int FPS { get { return fps; } }
        public Graphics.GLTexture Background { get { return background; } }
        public Graphics.GLTexture SignalLost { get { return signalLost; } }

        /// <summary>
        /// Needs the GL context, so Program creates it after Graphics.InitGL.
        /// </summary>
        public RenderEngine()
        {
            sandboxes = new List<Sandbox>();
            renderMode = RenderMode.Fill;
            blitterMode = RenderMode.Fill;
            // Blank placeholders: the art for the background and the lost-signal screen is missing.
            background = new Graphics.GLTexture(512, 512);
            signalLost = new Graphics.GLTexture(320, 200);
            fpsTime = Program.SystemClock;
        }

        public void AddSandbox(Sandbox sandbox)
        {
            sandboxes.Add(sandbox);
        }

        /// <summary>
        /// When the shown sandbox goes, the one before it in the list (or the first) is shown.
        /// </summary>
        public void RemoveSandbox(Sandbox sandbox)
        {
            int index = sandboxes.IndexOf(sandbox);
            sandboxes.Remove(sandbox);
            if (thumbnailSandbox == sandbox)
            {
                thumbnailSandbox = null;
            }
            if (activeSandbox == sandbox)
            {
                activeSandbox = sandboxes.Count == 0 ? null : sandboxes[System.Math.Max(0, index - 1)];
            }
        }

        /// <summary>
        /// Shows the sandbox and leaves the Dashboard.
        /// </summary>
        public void GotoSandbox(Sandbox sandbox)
        {
            activeSandbox = sandbox;
            isDashboardActive = false;
            thumbnailSandbox = null;
        }

        public void GoHome()
        {
            GotoSandbox(Program.Exec.Home);
        }

        public void PreviousSandbox()
        {
            int n = sandboxes.Count;
            if (n != 0)
            {
                GotoSandbox(sandboxes[(SandboxIndex + n - 1) % n]);
            }
        }

        public void NextSandbox()
        {
            int n = sandboxes.Count;
            if (n != 0)
            {
                GotoSandbox(sandboxes[(SandboxIndex + 1) % n]);
            }
        }

        public void ToggleDashboard()
        {
            isDashboardActive = !isDashboardActive;
            thumbnailSandbox = null;
        }

        public RenderMode GetRenderMode()
        {
            return renderMode;
        }

        /// <summary>
        /// The mode Render places the framebuffer on the window with.
        /// </summary>
        public void SetBlitterMode(RenderMode mode)
        {
            blitterMode = mode;
        }

        /// <summary>
        /// Composites the shown sandbox (and, under the Dashboard, the thumbnail sandbox) into its
        /// framebuffer. The pick values start again from 0 on each frame.
        /// </summary>
        public void PreRender()
        {
            Graphics.Ortho.DepthValue = 0;

            Sandbox sandbox = ActualSandbox;
            if (sandbox == null)
            {
                return;
            }
            if (isDashboardActive && thumbnailSandbox != null)
            {
                composite(thumbnailSandbox);
            }
            composite(sandbox);
        }

        /// <summary>
        /// Blits the shown sandbox framebuffer to the window, centred on its position, and keeps
        /// where it went for ReadPixel.
        /// </summary>
        public void Render()
        {
            int w = Program.GameWindow.Width;
            int h = Program.GameWindow.Height;

            Graphics.Bind(null);
            Graphics.ClearColor(Color.Black);
            Graphics.Clear();

            Sandbox sandbox = ActualSandbox;
            if (sandbox == null)
            {
                return;
            }

            SandboxFramebuffer sandboxFramebuffer = sandbox.Compositor.SandboxFramebuffer;
            Graphics.GLFramebuffer fb = sandboxFramebuffer.GLFramebuffer;
            Fit fit = blitterMode == RenderMode.Fit ? Fit.Fit : blitterMode == RenderMode.Center ? Fit.Center : blitterMode == RenderMode.Stretch ? Fit.Stretch : Fit.Fill;
            Graphics.CalcImageScale(fb.Width, fb.Height, w, h, out int dw, out int dh, out scaleX, out scaleY, fit);
            // The framebuffer position is its centre in window pixels (y down); GL's y goes up.
            int dx = sandboxFramebuffer.XPosition;
            int dy = h - sandboxFramebuffer.YPosition;
            left = dx - dw / 2;
            top = h - (dy - dh / 2 + dh);

            Graphics.Ortho.BlitFramebuffer(fb, null, dx, dy, dw, dh, false);
        }

        /// <summary>
        /// Shows the frame and counts it; once a second the count becomes FPS.
        /// </summary>
        public void PostRender()
        {
            Program.GameWindow.SwapBuffers();

            frameCount++;
            int now = Program.SystemClock;
            if (now - fpsTime >= 1000)
            {
                fps = frameCount * 1000 / (now - fpsTime);
                frameCount = 0;
                fpsTime = now;
            }
        }

        /// <summary>
        /// Hands the object and region under the mouse to the sandbox taking input: -1 outside
        /// its framebuffer, on the title bar or where nothing linked was drawn, 0 where nothing is
        /// hit. The pick is read from the sandbox framebuffer, where the Compositor drew it.
        /// </summary>
        public void ReadPixel()
        {
            Sandbox sandbox = ActualSandbox;
            if (sandbox == null)
            {
                return;
            }

            int id = -1;
            int region = 0;
            int x = Input.MouseXPosition;
            int y = Input.MouseYPosition;
            if (y >= Program.TitleBarHeight)
            {
                Graphics.GLFramebuffer fb = sandbox.Compositor.SandboxFramebuffer.GLFramebuffer;
                Graphics.Ortho.ReadPick(fb, (int)System.Math.Floor((x - left) / scaleX), (int)System.Math.Floor((y - top) / scaleY), out id, out region);
            }
            sandbox.SetMouseHover(id, region);
        }

        public void Kill()
        {
            background.Free();
            background = null;
            signalLost.Free();
            signalLost = null;
            sandboxes.Clear();
            activeSandbox = null;
            thumbnailSandbox = null;
            isDashboardActive = false;
        }

        /// <summary>
        /// Times the composite into the sandbox's RenderTime; the sand bar, when shown, is updated
        /// and drawn over the composited frame.
        /// </summary>
        private void composite(Sandbox sandbox)
        {
            long start = Program.AtomicClock;

            sandbox.Composite();
            if (Program.HasSandBar)
            {
                SandBar sandBar = sandbox.Compositor.SandBar;
                sandBar.UpdateToolBars();
                sandBar.VRender(sandBar.LiquidClass, sandbox.Compositor.SandboxFramebuffer.Ortho);
            }

            sandbox.RenderTime = Program.AtomicClock - start;
        }
    }
}
