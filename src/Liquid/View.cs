/*
 * Provides a control with a viewport onto a document that can be larger than it, with optional
 * horizontal and vertical scroll bars and a status bar. calcScrollBars derives the viewport size
 * from the control size, then updateScrollBars pushes the visible range into the two bar objects
 * and reads the offsets back from them. Offset, Resize, ResizeDocument and the Show and Hide
 * methods all go through that path. The bars report moves through hsbChanged and vsbChanged
 * messages, which set the offsets directly. render draws the bars, frame, status bar and cached
 * content clipped to the viewport, and renderChildren shifts the children by the offsets.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    public class View : Control
    {
        /// <summary>
        /// Set only by the Constructor overload that runs; Inspect then reports the document size
        /// instead of the control size.
        /// </summary>
        public bool isScrollView;                // default: false
        /// <summary>
        /// Width and height of the visible content area: the control size less 17 for each shown
        /// scroll bar and STATUSBAR for a status bar.
        /// </summary>
        protected int viewWidth;
        protected int viewHeight;

        /// <summary>
        /// Size of the scrollable content; it bounds Offset and the scroll bar ranges.
        /// </summary>
        protected int documentWidth;             // default: (0)
        protected int documentHeight;            // default: (0)

        /// <summary>
        /// When true, renderChildren ignores the offsets, so children do not scroll.
        /// </summary>
        protected bool isLocked;                 // default: false

        /// <summary>
        /// Scroll position in document coordinates, taken back from the bars after each update or
        /// from their change messages.
        /// </summary>
        protected int xOffset;                   // default: 0
        protected int yOffset;                   // default: 0

        protected bool hasHSB;                   // default: false
        protected bool hasVSB;                   // default: false
        /// <summary>
        /// Created once by updateScrollBars and kept out of the render tree; render draws them
        /// itself.
        /// </summary>
        protected HSB hsb;
        protected VSB vsb;

        /// <summary>
        /// Visible range handed to the bars as their first and last shown coordinate.
        /// </summary>
        protected int hsbLeft;                   // default: 0
        protected int hsbRight;                  // default: 0
        protected int vsbTop;                    // default: 0
        protected int vsbBottom;                 // default: 0

        protected bool hasStatusBar;             // default: false
        protected string statusBar;              // default: (none)
        protected string secondaryStatusBar;     // default: (none)

        protected Window window;                 // default: null
        protected List<Menu> menus;              // default: []

        public bool IsScrollView
        {
            get { return isScrollView; }
        }

        public int ViewWidth
        {
            get { return viewWidth; }
        }

        public int ViewHeight
        {
            get { return viewHeight; }
        }

        public int DocumentWidth
        {
            get { return documentWidth; }
        }

        public int DocumentHeight
        {
            get { return documentHeight; }
        }

        public bool IsLocked
        {
            get { return isLocked; }
            set { isLocked = value; }
        }

        public int XOffset
        {
            get { return xOffset; }
        }

        public int YOffset
        {
            get { return yOffset; }
        }

        public bool HasHSB
        {
            get { return hasHSB; }
        }

        public bool HasVSB
        {
            get { return hasVSB; }
        }

        public HSB HSB
        {
            get { return hsb; }
        }

        public VSB VSB
        {
            get { return vsb; }
        }
        public bool HasStatusBar
        {
            get { return hasStatusBar; }
        }

        public int STATUSBAR
        {
            get {
                // Height set aside for the status bar, 16 or 0; subtracted from viewHeight and
                // used to lift the horizontal bar and the corner box.
                return hasStatusBar ? 16 : 0;
            }
        }

        public Window Window { get { return window; } set { window = value; } }
        public List<Menu> Menus { get { return menus; } }

        public View(Exec.Sandbox sandbox, int id): base(sandbox, id) { }

        public override string Inspect()
        {
            int w = !isScrollView ? width : documentWidth;
            int h = !isScrollView ? height : documentHeight;
            return "View (Size: " + w + "x" + h + ")";
        }

        /// <summary>
        /// Plain view: no scroll bars and a 0×0 document. calcScrollBars still runs, so both bar
        /// objects are created, only hidden.
        /// </summary>
        public void Constructor(int width, int height, Font font = null)
        {
            base.Constructor(width, height, font);
            SetBorderColor(0xFF000000U);
            SetBackgroundColor(0xFFF0F0F0U);

            isScrollView = false;

            documentWidth = 0;
            documentHeight = 0;

            isLocked = false;

            xOffset = 0;
            yOffset = 0;

            hasHSB = false;
            hasVSB = false;
            hsb = null;
            vsb = null;

            hsbLeft = 0;
            hsbRight = 0;
            vsbTop = 0;
            vsbBottom = 0;

            hasStatusBar = false;
            statusBar = "";
            secondaryStatusBar = "";

            menus = new List<Menu>();

            calcScrollBars();

            // The event that interrupt broadcasts when the attached window closes.
            RegisterEvent("windowClosed");
        }

        /// <summary>
        /// Scroll-view variant: both bars shown and the document sized as given.
        /// </summary>
        public void Constructor(int width, int height,
        int documentWidth, int documentHeight,
        Font font = null)
        {
            base.Constructor(width, height, font);
            SetBorderColor(0xFF000000U);
            SetBackgroundColor(0xFFF0F0F0U);

            isScrollView = true;

            this.documentWidth = documentWidth;
            this.documentHeight = documentHeight;

            isLocked = false;

            xOffset = 0;
            yOffset = 0;

            hasHSB = true;
            hasVSB = true;
            hsb = null;
            vsb = null;

            hsbLeft = 0;
            hsbRight = 0;
            vsbTop = 0;
            vsbBottom = 0;

            hasStatusBar = false;
            statusBar = "";
            secondaryStatusBar = "";
            menus = new List<Menu>();

            calcScrollBars();

            RegisterEvent("windowClosed");
        }

        /// <summary>
        /// Example: a 200×100 control with both bars and the status bar gives viewWidth 183 and
        /// viewHeight 67; with xOffset 0 the horizontal range is 0..182.
        /// </summary>
        protected virtual void calcScrollBars()
        {
            viewWidth = width;
            viewHeight = height;

            if (hasHSB)
            {
                viewHeight -= 17;
            }

            if (hasVSB)
            {
                viewWidth -= 17;
            }

            if (hasStatusBar)
            {
                viewHeight -= STATUSBAR;
            }

            hsbLeft = xOffset;
            hsbRight = xOffset + viewWidth - 1;
            vsbTop = yOffset;
            vsbBottom = yOffset + viewHeight - 1;

            updateScrollBars();
        }

        protected void updateScrollBars()
        {
            // Refreshes x1..y2 first, since the bar positions below depend on them.
            calcCoordinates();

            int w; int h;
            int min; int max;

            w = viewWidth;
            h = 16;
            min = 0;
            // The range spans the larger of viewport and document, floored at 0; e.g. a document
            // 150 wide in a 183 viewport gives max 182.
            max = Math.Max(viewWidth - 1, documentWidth - 1);
            if (max < 0) { max = 0; }
            // When the visible range already covers the whole range, it is snapped to exactly
            // min..max.
            if ((hsbLeft <= min) && (hsbRight >= max))
            {
                hsbLeft = min;
                hsbRight = max;
            }
            // Created on the first call and resized and re-ranged afterwards, so the same bar
            // object lasts until shutdown.
            if (hsb == null)
            {
                hsb = sandbox.ObjectFactory.NewHSB(w, h, hsbLeft, hsbRight, min, max, thisId);
                hsb.IncludeInRenderTree = false;
                hsb.HAlign(HorizontalAlignment.Left);
                hsb.VAlign(VerticalAlignment.Top);
                hsb.SetBorderColor(0xFF000000U);
            }
            else
            {
                hsb.Resize(w, h);
                hsb.Change(hsbLeft, hsbRight, min, max);
            }
            // Placed along the bottom edge, above any status bar.
            hsb.Move(x1, y2 - 15 - STATUSBAR);
            if (hasHSB)
            {
                hsb.Show();
            }
            else
            {
                hsb.Hide();
            }
            // The offset becomes whatever position the bar reports after Change, replacing the
            // value the range was built from.
            xOffset = hsb.Position;

            w = 16;
            h = viewHeight;
            min = 0;
            max = Math.Max(viewHeight - 1, documentHeight - 1);
            if (max < 0) { max = 0; }
            if ((vsbTop <= min) && (vsbBottom >= max))
            {
                vsbTop = min;
                vsbBottom = max;
            }
            if (vsb == null)
            {
                vsb = sandbox.ObjectFactory.NewVSB(w, h, vsbTop, vsbBottom, min, max, thisId);
                vsb.IncludeInRenderTree = false;
                vsb.HAlign(HorizontalAlignment.Left);
                vsb.VAlign(VerticalAlignment.Top);
                vsb.SetBorderColor(0xFF000000U);
            }
            else
            {
                vsb.Resize(w, h);
                vsb.Change(vsbTop, vsbBottom, min, max);
            }
            // Placed along the right edge, starting at the top.
            vsb.Move(x2 - 15, y1);
            if (hasVSB)
            {
                vsb.Show();
            }
            else
            {
                vsb.Hide();
            }
            yOffset = vsb.Position;

            // Marks the cached content stale so render rebuilds the bitmap or display list.
            inSync = false;
        }

        private void clearMenus()
        {
            foreach (Menu m in menus)
            {
                // Each menu goes back to the sandbox's object pool before the list is cleared.
                sandbox.ObjectPool.Free(m);
            }
            menus.Clear();
        }

        public virtual void AttachMenus(MenuBar menuBar, ToolBar toolBar) { }
        public virtual void DetachMenus(MenuBar menuBar, ToolBar toolBar) { }

        public void HideHSB()
        {
            // The offset is reset so the content snaps back to the left edge; ShowHSB keeps the
            // current offset.
            hasHSB = false;
            xOffset = 0;
            calcScrollBars();
        }

        public void HideStatusBar()
        {
            hasStatusBar = false;
            statusBar = "";
            calcScrollBars();
        }

        public void HideVSB()
        {
            hasVSB = false;
            yOffset = 0;
            calcScrollBars();
        }

        public void Offset(int xOffset, int yOffset)
        {
            // Offsets are clamped to the part of the document beyond the viewport; e.g. a document
            // 500 wide with viewWidth 183 clamps 400 down to 317. With no bar on an axis, its
            // offset is 0.
            this.xOffset = hasHSB ? Util.Clamp(xOffset, 0, documentWidth - viewWidth): 0;
            this.yOffset = hasVSB ? Util.Clamp(yOffset, 0, documentHeight - viewHeight): 0;
            calcScrollBars();
        }

        public override void Resize(int width, int height)
        {
            base.Resize(width, height);
            calcScrollBars();
        }

        public virtual void ResizeDocument(int documentWidth, int documentHeight)
        {
            // The current offsets are not re-clamped here; calcScrollBars rebuilds the bar ranges
            // around them.
            this.documentWidth = documentWidth;
            this.documentHeight = documentHeight;
            calcScrollBars();
        }

        public void ShowHSB()
        {
            hasHSB = true;
            calcScrollBars();
        }

        public void ShowStatusBar()
        {
            hasStatusBar = true;
            // Showing or hiding the status bar clears its text.
            statusBar = "";
            calcScrollBars();
        }

        public void ShowVSB()
        {
            hasVSB = true;
            calcScrollBars();
        }

        protected override void messageHandler(Message message)
        {
            // Only this view's own bars with the matching message type are handled here; the
            // parameter is the new offset as an integer string. Those messages return without
            // reaching the base handler.
            if (message.To == this)
            {
                if ((hsb != null) && (message.From == hsb) && (message.Type == "hsbChanged"))
                {
                    xOffset = Util.Int(message.Parameters);
                    inSync = false;
                    return;
                }
                else if ((vsb != null) && (message.From == vsb) && (message.Type == "vsbChanged"))
                {
                    yOffset = Util.Int(message.Parameters);
                    inSync = false;
                    return;
                }
            }

            base.messageHandler(message);
        }

        protected override void interrupt(int deltaTime)
        {
            base.interrupt(deltaTime);
            // Checked on every interrupt; a window that is no longer open is detached, so this
            // runs once per window. windowClosed is broadcast only when the process is not
            // running.
            if ((window != null) && !window.IsOpen)
            {
                if (!process.IsRunning)
                {
                    BroadcastEvent("windowClosed", "");
                }
                window = null;
            }
        }

        protected override void render(Ortho gl)
        {
            prefresh();

            uint aBorder = this.aBorderColor.CastToColor();
            uint aBackground = this.aBackgroundColor.CastToColor();
            float xScale = this.GetAttribute("x-scale").CastToFloat();
            float yScale = this.GetAttribute("y-scale").CastToFloat();
            

            // The anchor shifts drawing so the anchor point lands on the position; e.g. width 200
            // and anchorX 0.5 move it left by 100.
            int anchorOffsetX = -(int)(width * anchorX);
            int anchorOffsetY = -(int)(height * anchorY);

            gl.PushMatrix();
            gl.Translate(anchorOffsetX, anchorOffsetY);

            // The bars are excluded from the render tree, so the view draws them itself through
            // VRender.
            if (hasHSB)
            {
                gl.Ink = 0xFFFFFFFF;
                hsb.VRender(this.hsb.LiquidClass, gl);
            }
            if (hasVSB)
            {
                gl.Ink = 0xFFFFFFFF;
                vsb.VRender(this.vsb.LiquidClass, gl);
            }

            gl.DepthLink(thisId, 0);

            // y2 is lowered by STATUSBAR only while the corner box between the bars is drawn, then
            // restored.
            if (hasHSB || hasVSB)
            {
                y2 -= STATUSBAR;
                gl.Ink = 0xFFB0B0B0;
                gl.RectangleFill(x2 - 15, y2 - 15, x2, y2);
                gl.Ink = 0xFF000000;
                gl.Rectangle(x2 - 16, y2 - 16, x2 + 1, y2 + 1);
                y2 += STATUSBAR;
            }

            gl.Ink = aBorder;
            // Horizontal edges use the y scale as line width and vertical edges the x scale.
            gl.LineWidth(yScale);
            gl.Line(x1 - 1, y1 - 1, x2, y1 - 1); //Top
            gl.Line(x1 - 1, y2 + 1, x2, y2 + 1); //Bottom
            gl.LineWidth(xScale);
            gl.Line(x1 - 1, y1 - 1, x1 - 1, y2); //Left
            gl.Line(x2 + 1, y1 - 1, x2 + 1, y2); //Right
            gl.LineWidth(1f);
            gl.Plot(x2 + 1, y2 + 1);

            if (hasStatusBar)
            {
                gl.DepthLink(thisId, -1);
                gl.Ink = 0xFF7A2168;
                gl.RectangleFill(x1, y2 - STATUSBAR + 2, x2, y2);
                gl.Ink = 0xFF000000;
                gl.Line(x1, y2 - STATUSBAR + 1, x2, y2 - STATUSBAR + 1);

                // Status text is trimmed from its start to the inner width, so its end stays
                // visible, and printed right-aligned; the secondary text goes on the left
                // untrimmed.
                Font statusFont = sandbox.GetResourceFont("Code", 10);
                gl.SetFont(statusFont);
                string trimmedStatusBar = statusFont.TrimStart(statusBar, x2 - x1);
                gl.Ink = 0xFFFFFFFF;
                gl.Print(x2 - 2, y2 - 8 + 1, trimmedStatusBar, HorizontalAlignment.Right, VerticalAlignment.Center);
                gl.Print(x1 + 2, y2 - 8 + 1, this.secondaryStatusBar, HorizontalAlignment.Left, VerticalAlignment.Center);
            }

            // The clip is set to the viewport and cleared to the background colour only when
            // drawBackground is set, otherwise to transparent.
            uint clearColor = this.drawBackground ? aBackground: 0x00000000;
            gl.ClipBegin(x1, y1,
                x1 + viewWidth - 1, y1 + viewHeight - 1,
                clearColor, this.thisId, 0);
            // The cached bitmap or display list is rebuilt only when inSync is false, which scroll
            // bar updates and offset changes cause.
            if (renderComponent == RenderComponent.Bitmap)
            {
                if (!inSync)
                {
                    refreshBitmap();
                    inSync = true;
                }
                gl.Ink = 0xFFFFFFFF;
                gl.Stamp(x1, y1, this.bitmap, this.tx1, this.ty1, this.tx2, this.ty2, false);
            }
            else if (renderComponent == RenderComponent.DisplayList)
            {
                if (!inSync)
                {
                    refreshDisplayList();
                    inSync = true;
                }
                displayList.DrawList();
            }
        }

        protected override void renderChildren(Ortho gl)
        {
            gl.PushMatrix();
            // Children are shifted by the scroll offsets; e.g. x1 10 and xOffset 50 translate them
            // by -40. A locked view keeps them at the content origin.
            if (!isLocked)
            {
                gl.Translate(x1 - xOffset, y1 - yOffset);
            }
            else
            {
                gl.Translate(x1, y1);
            }
            sandbox.ObjectTrees.RenderChildren(thisId, gl);
            gl.PopMatrix();
        }

        protected override void shutdown()
        {
            // The bars and menus are freed to the object pool before the base shutdown; afterwards
            // window and menus are null.
            sandbox.ObjectPool.Free(hsb);
            hsb = null;
            sandbox.ObjectPool.Free(vsb);
            vsb = null;

            clearMenus();
            base.shutdown();

            window = null;
            menus = null;
        }
    }
}
