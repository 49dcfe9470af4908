/*
 * Shows a Code object in a text view with a cursor, selection and syntax colouring, plus an
 * optional 64-pixel line-number gutter on the left. The constructor stores the Code through the
 * sandbox object pool, hands it to the TextView base and runs one full colouring pass; later text
 * events recolour either the cursor's line or everything. Scroll extents, cursor following and
 * mouse hit-testing all add the same 64-pixel gutter width whenever lineNumbers is set, and render
 * draws that gutter after a shifted base pass. The pooled Code is freed when SetCode replaces it
 * and in shutdown.
 */
namespace BrivoZo.Liquid
{
    using System;
    using BrivoZo.Exec;
    using BrivoZo.Sprockets;

    public class CodeView : TextView
    {
        #region Fields

        /// <summary>
        /// Held through ObjectPool.Copy in SetCode and released with ObjectPool.Free when replaced
        /// or on shutdown.
        /// </summary>
        protected Code code;
        protected string codeArguments;
        /// <summary>
        /// When true, every width, hit-test and cursor calculation below adds a 64-pixel margin for
        /// the gutter.
        /// </summary>
        protected bool lineNumbers;

        #endregion

        #region Constructors

        public CodeView(Sandbox sandbox, int id) :
            base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return $"CodeView (Size: {this.documentWidth}x{this.documentHeight})";
        }

        #endregion

        #region Properties

        public Code Code
        {
            get
            {
                return this.code;
            }
        }

        public string CodeArguments
        {
            get
            {
                return this.codeArguments;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// A null Code raises NullObject before any field is set. The base Constructor receives the
        /// caller's instance, while this.code holds the reference returned by the pool.
        /// </summary>
        public void Constructor(int width, int height, Code code, bool lineNumbers)
        {
            if (code == null)
            {
                this.RaiseError(ErrorCode.NullObject, "");
                return;
            }

            this.SetCode(code);
            this.codeArguments = "";
            this.lineNumbers = lineNumbers;

            this.Constructor(width, height, code);

            code.SyntaxHighlight();
        }

        #endregion

        #region Overridables

        /// <summary>
        /// Each visible scroll bar takes 17 pixels and the status bar takes STATUSBAR from the view
        /// area. With MaxWidth 500 and line numbers on, documentWidth is 500 + 2 + 64 = 566; with
        /// xOffset 100 and viewWidth 300 the visible horizontal span is 100 to 399.
        /// </summary>
        protected override void calcScrollBars()
        {
            this.viewWidth = this.width;
            this.viewHeight = this.height;
            if (this.hasHSB)
            {
                this.viewHeight -= 17;
            }

            if (this.hasVSB)
            {
                this.viewWidth -= 17;
            }

            if (this.hasStatusBar)
            {
                this.viewHeight -= STATUSBAR;
            }

            int margin = this.lineNumbers ? 64 : 0;

            this.documentWidth = this.code.MaxWidth + 2 + margin;
            this.hsbLeft = this.xOffset;
            this.hsbRight = this.xOffset + this.viewWidth - 1;

            this.documentHeight = this.code.SumHeight;
            this.vsbTop = this.yOffset;
            this.vsbBottom = this.yOffset + this.viewHeight - 1;

            this.updateScrollBars();
        }

        /// <summary>
        /// Uses the hsb and vsb bounds last set by calcScrollBars, and shifts the cell x by the
        /// gutter so it is in the same coordinates as documentWidth.
        /// </summary>
        protected override void goToCursor()
        {
            int cursorIndex = this.text.CursorIndex;
            int lineNumbersWidth = this.lineNumbers ? 64 : 0;
            int x = this.text.GetCellX(cursorIndex) + lineNumbersWidth;
            int w = this.text.GetCellWidth(cursorIndex);

            int left = x;
            int right = left + w - 1;
            if (left < this.hsbLeft)
            {
                // A cell left of the view puts it 100 pixels in from the left edge, clamped at 0;
                // left 250 gives xOffset 150.
                this.xOffset = Math.Max(left - 100, 0);
            }
            else if (right > this.hsbRight)
            {
                // Past the right edge the view scrolls by exactly the overshoot: hsbLeft 0,
                // hsbRight 299 and right 350 give xOffset 51, putting the cell's last pixel on the
                // edge.
                this.xOffset = this.hsbLeft + right - this.hsbRight;
            }

            int y = this.text.GetCellY(cursorIndex);
            int h = this.text.GetCellHeight(cursorIndex);

            int top = y;
            int bottom = top + h - 1;
            // A cell above the view becomes the top line; one below scrolls by the overshoot, as
            // horizontally.
            if (top < this.vsbTop)
            {
                this.yOffset = y;
            }
            else if (bottom > this.vsbBottom)
            {
                this.yOffset = this.vsbTop + bottom - this.vsbBottom;
            }
        }

        /// <summary>
        /// Hover regions below 1 leave the cursor where it is.
        /// </summary>
        protected override void updateSelectionEnd()
        {
            int region = this.sandbox.MouseHoverRegion;
            if (region >= 1)
            {
                int lineNumberWidth = this.lineNumbers ? 64 : 0;
                int index = this.mapScreenCoordsToIndex(
                    Input.MouseXPosition,
                    region,
                    lineNumberWidth);
                this.text.MoveCursorTo(index, true);
            }

            return;
        }

        public void SetCode(Code code)
        {
            if (code == null)
            {
                this.RaiseError(ErrorCode.NullObject, "");
                return;
            }

            // Skipping the same instance avoids freeing the object that would then be stored
            // again.
            if (object.ReferenceEquals(this.code, code) == false)
            {
                this.sandbox.ObjectPool.Free(this.code);
                this.code = null;
                this.code = this.sandbox.ObjectPool.Copy(code) as Code;
            }

            return;
        }

        /// <summary>
        /// A click on this view in region 1 or above places the cursor, drops the selection and
        /// sets IsUserSelectingText before broadcasting textSelected; clicks in lower regions are
        /// consumed, and clicks aimed elsewhere go to the base.
        /// </summary>
        public override void onMouseDown(Object from, Object to, int region)
        {
            if (object.ReferenceEquals(to, this))
            {
                if (region >= 1)
                {
                    int lineNumberWidth = this.lineNumbers ? 64 : 0;
                    int index = this.mapScreenCoordsToIndex(
                        Input.MouseXPosition,
                        region,
                        lineNumberWidth);
                    this.code.MoveCursorTo(index, true);
                    this.code.Unselect();
                    this.code.IsUserSelectingText = true;
                    this.code.BroadcastEvent("textSelected", "");
                }

                return;
            }

            base.onMouseDown(from, to, region);
        }

        public override void onDoubleClicked(Object from, Object to, int region)
        {
            if (object.ReferenceEquals(to, this))
            {
                if (region >= 1)
                {
                    // Let us select the word that the mouse is hovering over.
                    int lineNumberWidth = this.lineNumbers ? 64 : 0;
                    int index = this.mapScreenCoordsToIndex(
                        Input.MouseXPosition,
                        region,
                        lineNumberWidth);
                    this.code.HighlightWord(index, out int start, out int end);
                    // The word is selected only when its end does not pass CellCount.
                    if (end <= this.code.CellCount)
                    {
                        this.code.MoveCursorTo(end, true);
                        this.code.Select(start, end);

                        this.code.BroadcastEvent("textSelected", "");
                    }
                }

                return;
            }

            base.onDoubleClicked(from, to, region);
        }

        protected override void eventHandler(Event evt)
        {
            base.eventHandler(evt);

            string type = evt.Type;
            string content = evt.Parameters;

            switch (type)
            {
                case "textAppended":
                case "textChanged":
                {
                    // Do another syntax coloring pass over the affected lines only.
                    int cursorIndex = this.code.CursorIndex;
                    // The line is found from the cursor index, so these two events recolour only
                    // that line.
                    Text.Line line = this.code.GetLineAt(cursorIndex);
                    this.code.SyntaxHighlight(line.StartIndex, line.EndIndex);
                    break;
                }

                case "textAllChanged":
                {
                    // Do a full syntax coloring pass.
                    this.code.SyntaxHighlight();
                    break;
                }
            }

            return;
        }

        protected override void render(Ortho gl)
        {
            if (!this.lineNumbers)
            {
                base.render(gl);
                return;
            }

            // Let's draw a line number gutter.
            this.xOffset -= 64;
            // Lowering xOffset by 64 around the base pass moves the text by the gutter width;
            // restoring it at once keeps the stored scroll position unchanged between frames.
            base.render(gl);
            this.xOffset += 64;

            gl.DepthLink(this.thisId, -1);

            Font font = this.sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);
            gl.SetFont(font);

            // Starts at the first line visible at scroll position yOffset; overflow is how far that
            // line is hidden above the top, so drawing begins at a negative y.
            int lineNumber = this.text.GetLineNumberUsingCoord(this.yOffset, out int overflow);
            int y = -overflow;

            gl.Ink = 0xFF80F0F0u;
            // The fill covers x1 to x1+62 and the separator sits at x1+63, together the 64 pixels
            // added to documentWidth.
            gl.RectangleFill(x1, y1, x1 + 62, y2);
            gl.Ink = Color.Cast(0, 0, 0);
            gl.Line(x1 + 63, y1, x1 + 63, y2);

            // Each pass prints a 1-based number padded to five characters, right-aligned at x 58,
            // its top derived from the line's bottom row and GetLineBaseline. The loop ends after
            // the last line or once the next line would start at or below viewHeight.
            while (lineNumber < this.code.LineCount)
            {
                Text.Line line = this.text.GetLine(lineNumber);
                int height = line.Height;
                int baseline = this.text.GetLineBaseline(lineNumber);

                int yy1 = y + height - 1;
                int yy2 = yy1 - baseline;

                string s = (lineNumber + 1).ToString().PadLeft(5);
                gl.Print(
                    58, yy2 - font.Height + 1,
                    s,
                    HorizontalAlignment.Right,
                    VerticalAlignment.Top);

                lineNumber += 1;
                if (lineNumber == this.code.LineCount)
                {
                    break;
                }

                y += height;
                if (y >= this.viewHeight)
                {
                    break;
                }
            }

            return;
        }

        protected override void shutdown()
        {
            this.sandbox.ObjectPool.Free(this.code);
            this.code = null;

            base.shutdown();
        }

        #endregion
    }
}
