/*
 * Two views draw model objects that they hold through the sandbox's object pool. TextView renders
 * a Text line by line into a display list, with per-line backgrounds, a selection highlight, image
 * cells and a blinking cursor. It turns keys and mouse actions into cursor moves on the Text, and
 * scrolls through yOffset and xOffset. Text events rerun calcScrollBars and goToCursor, and
 * interrupt drives the blink, drag auto-scroll and status bar. TilemapView scales itself to its
 * tileset and stamps the part of the tilemap bitmap picked by the tilemap's SCX and SCY.
 */
using System;
using System.Collections.Generic;
using BrivoZo.Liquid;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
	public class TextView : View
	{
		protected Text text;
		protected int firstVisibleLine;
		protected int lastVisibleLine;
		protected bool showCursor;
		protected bool lastCursorState;
		/// <summary>
		/// Maps a 0-based line number to a fill ink, which is used in place of the cursor-line tint
		/// and forces white glyph ink on that line.
		/// </summary>
		protected Dictionary<int, uint> backgroundColors;

		public Text Text { get { return text; } }
		public Dictionary<int, uint> BackgroundColors { get { return backgroundColors; } }

		/*
		 * [constructor]
		 */

		public TextView(Exec.Sandbox sandbox, int id)
			: base(sandbox, id)
		{
		}

		/*
		 * [method] Inspect: Returns a string containing structural information about the object.
		 */

		public override string Inspect()
		{
			return $"TextView (Size: {documentWidth}x{documentHeight})";
		}

		/*
		 * [method constructor]
		 */

		public void Constructor(int width, int height, Text text)
		{
			// Text must be stored before calcScrollBars runs at the end, because it reads
			// text.MaxWidth and text.SumHeight.
			if (text == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}
			SetText(text);
			Constructor(width, height, text.MaxWidth, 0, null);
			UseDisplayList();
			SetBorderColor(0xFF000000);
			SetBackgroundColor(0xFF101010);
			showCursor = false;
			backgroundColors = new Dictionary<int, uint>();
			acceptDoubleClick = true;

			// Runs after the Text, status settings and backgroundColors are set, so the first
			// scrollbar layout matches the current text size.
			calcScrollBars();

			// Subscribe to Text events
			SubscribeEvent(text, "textChanged");
			SubscribeEvent(text, "textAllChanged");
			SubscribeEvent(text, "textCursorMoved");
			SubscribeEvent(text, "textViewCursorMoved");
			SubscribeEvent(text, "textAppended");
		}

		/*
		 * [method] calcScrollbars; Calculate scrollbar parameters
		 */

		protected override void calcScrollBars()
		{
			// Each shown scrollbar and the status bar take space from the visible area; the
			// document size then comes from the text's widest line plus 2 and its summed line
			// heights.
			viewWidth = width;
			viewHeight = height;
			if (hasHSB)
				viewHeight -= 17;
			if (hasVSB)
				viewWidth -= 17;
			if (hasStatusBar)
				viewHeight -= STATUSBAR;
			documentWidth = text.MaxWidth + 2;
			hsbLeft = xOffset;
			hsbRight = xOffset + viewWidth - 1;
			documentHeight = text.SumHeight;
			vsbTop = yOffset;
			vsbBottom = yOffset + viewHeight - 1;
			updateScrollBars();
		}

		/*
		 * [method] getVsbMax; Compute and return the max value to use for vsb
		 */

		protected virtual int getVsbMax()
		{
			// Works out viewHeight again without the vertical scrollbar's width, since only height
			// matters here. Example: viewHeight 100 and documentHeight 300 give max(99, 299) =
			// 299, so GoToBottom sets yOffset to 299 - 100 + 1 = 200; with documentHeight 40 the
			// result is 99 and the bottom offset is 0.
			viewHeight = height;
			if (hasHSB)
				viewHeight -= 17;
			if (hasStatusBar)
				viewHeight -= STATUSBAR;
			documentHeight = text.SumHeight;
			// We need to subtract one if the vsb max is less than the document length because vsbMax is inclusive and && these dimensions are 0-based
			return (Math.Max(viewHeight - 1, documentHeight - 1));
		}

		/*
		 * [method] goToCursor: Scroll so that the cursor is visible
		 */

		protected virtual void goToCursor()
		{
			// Uses hsbLeft, hsbRight, vsbTop and vsbBottom from the last calcScrollBars, so
			// callers must refresh those first. Example horizontally: hsbLeft 0, hsbRight 199,
			// cell at x 210 and width 8 gives mostRight 217, so xOffset becomes 0 + 18 + 2 = 20. A
			// cell left of the view scrolls to 100 left of it, stopping at 0.
			int cursorIndex = text.CursorIndex;
			int cellX = text.GetCellX(cursorIndex);
			int mostRight = cellX + text.GetCellWidth(cursorIndex) - 1;
			if (cellX < hsbLeft)
			{
				xOffset = Math.Max(cellX - 100, 0);
			}
			else if (mostRight > hsbRight)
			{
				xOffset = hsbLeft + (mostRight - hsbRight) + 2;
			}
			int cellY = text.GetCellY(cursorIndex);
			int mostBottom = cellY + text.GetCellHeight(cursorIndex) - 1;
			if (cellY < vsbTop)
			{
				// Scrolling up puts the cursor line at the top; scrolling down moves only far
				// enough to bring its bottom row to the last visible row.
				yOffset = cellY;
			}
			else if (mostBottom > vsbBottom)
			{
				yOffset = vsbTop + (mostBottom - vsbBottom);
			}
		}

		/*
		 * [method] mapScreenCoordsX: Get x with respect to view
		 */

		protected int mapScreenCoordsX(int mouseX, int offset = 0)
		{
			// Adds up the x-position of this view and its ancestors. Control ancestors are shifted
			// left by Width * AnchorX. Example: view at 10 inside a Control at 100 with width 200
			// and anchor 0.5 gives 10 + 100 - 100 = 10, so mouseX 50 maps to 40. When the direct
			// parent is an AppletKit, only its window's x-position is added.
			int alignX = GetAttribute("x-position").CastToInt();
			Object parent = GetParent();
			AppletKit appletKit = parent as AppletKit;
			if (appletKit != null)
			{
				int alignX2 = appletKit.Window.GetAttribute("x-position").CastToInt();
				alignX += alignX2;
			}
			else
			{
				while (parent != null)
				{
					GraphicElement g = parent as GraphicElement;
					if (g != null)
					{
						int parentAlignX = g.GetAttribute("x-position").CastToInt();
						if (!(g is Control))
							alignX += parentAlignX;
						else
							alignX += parentAlignX - (int)(((Control)g).Width * ((Control)g).AnchorX);
					}
					parent = parent.GetParent();
				}
			}
			return mouseX - (alignX + offset);
		}

		/*
		 * [method] mapScreenCoordsToIndex: Convert mouse coords to a text index
		 */

		protected int mapScreenCoordsToIndex(int mouseX, int region, int offset = 0)
		{
			// Regions are line numbers plus one, matching the DepthLink ids set in
			// refreshDisplayList.
			int lineNumber = region - 1;
			int x = mapScreenCoordsX(mouseX, offset) + xOffset;
			// Adds back this view's own anchor shift and the horizontal scroll, so x is measured
			// from the start of the line.
			x += (int)(width * anchorX);
			Text.Line line = text.GetLine(lineNumber);
			int start, end;
			int i;
			int lineSumWidth = 0;
			start = line.StartIndex;
			end = line.EndIndex;
			// Walks the cells, adding their widths until x falls inside one. Example: widths 6, 6,
			// 6 and x = 8 return start + 1. Clicks past the last cell return line.EndIndex.
			for (i = start; i < end; i++)
			{
				int charWidth = text.GetCellWidth(i);
				if (x >= lineSumWidth && x < lineSumWidth + charWidth)
					return i;
				lineSumWidth += charWidth;
			}
			if (i > end)
				i = end;
			return i;
		}

		/*
		 * [method] updateSelectionEnd: Update the selection of text while dragging the mouse.
		 */

		protected virtual void updateSelectionEnd()
		{
			// Has to be called while the user is selecting, so that MoveCursorTo with true extends
			// the selection to the hovered cell.
			int lineNumber = sandbox.MouseHoverRegion;
			if (lineNumber >= 1) // if inside view
			{
				int mouseX = Input.MouseXPosition;
				int i = mapScreenCoordsToIndex(mouseX, lineNumber);
				text.MoveCursorTo(i, true);
			}
		}

		/*
		 * [method] updateStatusBar: Updates the text in the status bar
		 */

		protected virtual void updateStatusBar()
		{
			int cursorIndex = text.CursorIndex;
			int right = text.GetCursorX() + 1;
			int lineNumber = text.GetLineNumberAt(cursorIndex) + 1;
			string mode = text.InsertMode ? "INS" : "OVR";
			// Column and row are 1-based and zero-padded; for example, cursor x 6 on line index 41
			// shows "Col: 007  Row: 00042".
			statusBar = $"Lines: {text.LineCount}  Col: {right:D3}  Row: {lineNumber:D5}  {mode}";
		}

		public void GoToTop()
		{
			yOffset = 0;
			calcScrollBars();
		}

		public void GoPageUp()
		{
			yOffset -= viewHeight;
			if (yOffset < 0)
				yOffset = 0;
			calcScrollBars();
		}

		public void GoUp()
		{
			// Scrolls by the height of the first visible line and stops at zero.
			yOffset -= text.GetLineHeight(firstVisibleLine);
			if (yOffset < 0)
				yOffset = 0;
			calcScrollBars();
		}

		public void GoDown()
		{
			// Scrolls by the height of the last visible line, capped at the largest offset that
			// getVsbMax allows.
			yOffset += text.GetLineHeight(lastVisibleLine);
			int max = getVsbMax() - viewHeight + 1; // 0-based
			if (yOffset > max)
				yOffset = max;
			calcScrollBars();
		}

		public void GoPageDown()
		{
			yOffset += viewHeight;
			int max = getVsbMax() - viewHeight + 1; // 0-based
			if (yOffset > max)
				yOffset = max;
			calcScrollBars();
		}

		public void GoToBottom()
		{
			int max = getVsbMax() - viewHeight + 1; // 0-based
			yOffset = max;
			calcScrollBars();
		}

		/*
		 * [method] SetText:
		 */
		
		public void SetText(Text text)
		{
			if (text == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			// If the argument is not the instance already held, the previous pooled object is
			// freed before the pooled copy is stored. Clearing inSync forces the display list to
			// be rebuilt.
			if (this.text != text)
			{
				sandbox.ObjectPool.Free(this.text);
				this.text = null;
				this.text = sandbox.ObjectPool.Copy(text) as Text;
				inSync = false;
			}
		}

		/*
		 * [method]
		 */

		public override void onKeyDown(Object from, Object to, int key)
		{
			if (to == this)
			{
				// With Shift held, each cursor move extends the selection. Unhandled keys, and
				// keys aimed at other objects, go on to the base handler.
				bool continueSelecting = Input.ShiftKey;
				if (Input.ControlKey)
				{
					switch (key)
					{
					case 4: text.MoveCursorToStart(continueSelecting); return;
					case 5: text.MoveCursorToEnd(continueSelecting); return;
					case 99: text.Copy(); return;
					case 97: text.SelectAll(); return;
					}
				}
				else
				{
					switch ((LiquidKey)key)
					{
					case LiquidKey.Home: text.MoveCursorHome(continueSelecting); return;
					case LiquidKey.End: text.MoveCursorEnd(continueSelecting); return;
					case LiquidKey.PageUp: text.MoveCursorPageUp(viewHeight,continueSelecting); return;
					case LiquidKey.PageDown: text.MoveCursorPageDown(viewHeight, continueSelecting); return;
					case LiquidKey.Left: text.MoveCursorLeft(continueSelecting); return;
					case LiquidKey.Right: text.MoveCursorRight(continueSelecting); return;
					case LiquidKey.Up: text.MoveCursorUp(continueSelecting); return;
					case LiquidKey.Down: text.MoveCursorDown(continueSelecting); return;
					}
				}
			}
			base.onKeyDown(from, to, key);
		}

		/*
		 * [method]
		 */

		public override void onMouseDown(Object from, Object to, int region)
		{
			if (to == this)
			{
				// A click moves the cursor to the clicked cell, clears any selection and starts a
				// drag selection. Clicks outside a line region are consumed without effect.
				if (region >= 1)
				{
					int mouseX = Input.MouseXPosition;
					int i = mapScreenCoordsToIndex(mouseX, region);
					text.MoveCursorTo(i, true);
					text.Unselect();
					text.IsUserSelectingText = true;
					text.BroadcastEvent("textSelected", "");
				}
				return;
			}
			base.onMouseDown(from,to,region);
		}

		/*
		 * [method]
		 */

		public override void onMouseUp(Object from, Object to, int region)
		{
			if (to == this)
			{
				text.IsUserSelectingText = false;
				// A click without a drag leaves an empty selection, which is removed here.
				if (text.SelectionStart == text.SelectionEnd)
					text.Unselect();
				return;
			}
			base.onMouseUp(from,to,region);
		}

		/*
		 * [method]
		 */

		public override void onDoubleClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
				if (region >= 1)
				{
					int mouseX = Input.MouseXPosition;
					int startIndex = mapScreenCoordsToIndex(mouseX, region);
					int start, end;
					// HighlightWord reports the word's cell range. The cursor goes to its end and
					// the word is selected, but only when end is within CellCount.
					text.HighlightWord(startIndex, out start, out end);
					if (end <= text.CellCount)
					{
						text.MoveCursorTo(end, true);
						text.Select(start, end);
						text.BroadcastEvent("textSelected", "");
					}
				}

				return;
			}
			base.onDoubleClicked(from, to, region);
		}

		/*
		 * [method] onMouseWheel
		 */

		public override void onMouseWheel(Object from, Object to, int delta)
		{
			if (to == this)
			{
				// Each wheel step moves 200 units, and the offset stops at zero going up.
				yOffset -= delta * 10 * 20;
				if (yOffset < 0)
					yOffset = 0;
				calcScrollBars();
				return;
			}
			base.onMouseWheel(from,to,delta);
		}
/*
 * [method] interrupt: Called when the system is idle
 */

		protected override void interrupt(int deltaTime)
		{
			base.interrupt(deltaTime);
			if (showCursor)
			{
				// The blink state is on for the second half of every 1000 steps of process.Clock /
				// 1000. It is also on only while the game window is focused and the view has
				// focus. inSync is cleared only when the state flips, so the display list is
				// rebuilt only then.
				bool newState = Program.GameWindow.Focused && HasFocus && (process.Clock / 1000) % 1000 >= 500;
				if (newState != lastCursorState)
				{
					inSync = false;
					lastCursorState = newState;
				}
			}
			// While a drag selection is hovering over the first or last visible line, the view
			// scrolls by one line per interrupt and extends the selection.
			if (IsHover && text.IsUserSelectingText)
			{
				int lineNumber = sandbox.MouseHoverRegion;
				if (lineNumber >= 1)
				{
					if (lineNumber <= firstVisibleLine)
					{
						GoUp();
					}
					else if (lineNumber >= lastVisibleLine)
					{
						GoDown();
					}
				}
				updateSelectionEnd();
			}
			updateStatusBar();
		}

		protected override void eventHandler(Event evt)
		{
			base.eventHandler(evt);
			String type = evt.Type;
			if (type == "textAppended")
			{
				// calcScrollBars runs first so goToCursor sees current scroll bounds, and again
				// afterwards so the scrollbars reflect the new offset.
				calcScrollBars();
				goToCursor();
				calcScrollBars();
				return;
			}
			if (type == "textChanged" || type == "textAllChanged" || type == "textCursorMoved") {
				calcScrollBars();
				goToCursor();
				calcScrollBars();
			}
		}

		protected override void refreshDisplayList()
		{
			DisplayList dl = displayList;
			dl.Clear();
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			int cursorIndex = text.CursorIndex;
			int cursorLineNumber = text.GetLineNumberAt(cursorIndex);
			Text.Line cursorLine = text.GetLine(cursorLineNumber);
			int lineNumber;
			int lineOffset;
			// Finds the line under yOffset and how far into it the offset falls. yIncr starts
			// negative by that amount, so a partly scrolled-off top line is drawn clipped.
			lineNumber = text.GetLineNumberUsingCoord(yOffset, out lineOffset);
			int xIncr = -xOffset;
			int yIncr = -lineOffset;
			// firstVisibleLine and lastVisibleLine are 1-based, like hover regions, so interrupt
			// can compare them with MouseHoverRegion.
			firstVisibleLine = lineNumber + 1;
			while (lineNumber < text.LineCount)
			{
				Text.Line line = text.GetLine(lineNumber);
				int start = line.StartIndex;
				int end = line.EndIndex;

				// Contextualize the height of large text if single line mode
				if (!text.IsMultiLine)
					yIncr = (height - line.Height) / 2;
				// Compute area to fill
				int x1 = xIncr;
				int y1 = yIncr;
				// The fill spans the wider of the view and the document, so backgrounds cover the
				// full scrollable width.
				int x2 = Math.Max(xIncr + viewWidth - 1, xIncr + documentWidth - 1);
				int y2 = yIncr + line.Height - 1;
				int lineBaseline = text.GetLineBaseline(lineNumber);
				// Later shapes are tied to region lineNumber + 1, which the mouse handlers turn
				// back into a line index.
				dl.DepthLink(thisId, lineNumber + 1);
				// The background is chosen by priority: the highlight line first, then an entry in
				// backgroundColors, then the cursor line while focused. Otherwise a ghost
				// rectangle gives the line a shape under its region.
				if (lineNumber == text.HighlightLine)  // highlighted line?
				{
					dl.Ink = 0xFF00FFFF;
					dl.RectangleFill(x1, y1, x2, y2);
				}
				else if (backgroundColors.ContainsKey(lineNumber)) // doesn't need to be in sync
				{
					dl.Ink = (uint)backgroundColors[lineNumber];
					dl.RectangleFill(x1, y1, x2, y2);
				}
				else if (HasFocus && lineNumber == cursorLineNumber)  // line of the cursor?
				{
					uint c = aBackgroundColor.CastToColor();
					dl.Ink = (uint)Sprockets.Color.WithAlpha(Sprockets.Color.Lighten(c, 1), 255);
					dl.RectangleFill(x1, y1, x2, y2);
				}
				else
				{
					dl.GhostRectangle(x1, y1, x2, y2);
				}
				if (text.IsTextSelected)
				{
					int highlightStart = -1;
					int highlightEnd = -1;
					int selectionStart = text.SelectionStart;
					int selectionEnd = text.SelectionEnd;
					// Example with cell width 8, line cells 10–20 and selection 12–15: the start
					// falls in the line, so highlightStart = 16. The end also falls in the line,
					// so highlightEnd becomes 40. A selection that continues past the line adds 4
					// to reach past the last cell.
					if (selectionStart < start && selectionEnd > end)
					{
						highlightStart = 0;
						highlightEnd = line.Width + 4;
					}
					else
					{
						if (selectionStart >= start && selectionStart <= end)
						{
							highlightStart = 0;
							for (int i = start; i < selectionStart; i++)
								highlightStart += text.GetCellWidth(i);
							highlightEnd = line.Width;
							if (selectionEnd > end)
								highlightEnd += 4;
						}
						if (selectionEnd >= start && selectionEnd <= end)
						{
							highlightStart = (highlightStart == -1 ? 0 : highlightStart);
							highlightEnd = 0;
							for (int i = start; i < selectionEnd; i++)
								highlightEnd += text.GetCellWidth(i);
						}
					}
					if (highlightStart != -1 && highlightEnd != -1)
					{
						dl.Ink = 0x80C46830;
						dl.RectangleFill(x1 + highlightStart, y1, x1 + highlightEnd, y2);
					}
				}
				// Display the line, grouping into series of character that share the same font and ink
				int index;
				// Consecutive text cells with the same font and ink and no image form one group.
				// Each group is printed in chunks of at most 256 characters, so a 600-cell group
				// prints as 256, 256 and 88.
				for (index = start; index < end; )
				{
					Image cellImage = text.GetCellImage(index);
					if (cellImage == null)
					{
						Font cellFont = text.GetCellFont(index);
						uint cellInk = text.GetCellInk(index);
						int groupStart = index;
						for (; index < end && text.GetCellFont(index) == cellFont && text.GetCellInk(index) == cellInk && text.GetCellImage(index) == null; index++)
						{
						}
						int groupEnd = index;
						index = groupStart;
						do
						{
							sb.Clear();
							int combinedWidth = 0;
							for (; index < groupEnd && sb.Length < 256; index++)
							{
								char c = text.GetCellChar(index);
								// Cells flagged as capitalized are shown in upper case only with
								// fixed-width fonts.
								if (cellFont.IsFixedWidth && text.GetCellIsCapitalized(index))
									c = Char.ToUpper(c);
								int charWidth = text.GetCellWidth(index);
								sb.Append(c);
								combinedWidth += charWidth;
							}
							dl.SetFont(cellFont);
							// Highlighted and colored lines replace each cell's own ink so the
							// text contrasts with the fill.
							if (lineNumber == text.HighlightLine)  // highlighted line?
								dl.Ink = (backgroundColors.ContainsKey(lineNumber) ? 0xFF0000FFu : 0xFF000000);
							else if (backgroundColors.ContainsKey(lineNumber))  // doesn't need to be in sync
								dl.Ink = 0xFFFFFFFF;
							else
								dl.Ink = cellInk;
							dl.Print(xIncr + 1, y2 - lineBaseline - cellFont.Height + 1, sb.ToString(), HorizontalAlignment.Left, VerticalAlignment.Top);
							xIncr += combinedWidth;
						} while (index != groupEnd);
					}
					else
					{
						// An image cell is stamped with a 4-unit margin and outlined. The cursor
						// then advances by its width plus a margin on both sides.
						index++;
						int imageWidth = cellImage.Width;
						int margin = 4;
						dl.Ink = 0xFFFFFFFF;
						dl.Stamp(xIncr + margin, yIncr + margin, cellImage, false);
						dl.Ink = 0xFF000000;
						dl.Rectangle(xIncr + margin, yIncr + margin, xIncr + margin + imageWidth, y2 - margin);
						xIncr += imageWidth + 8;
					}
				}
				// Prints the cell at the line's end index, unless it is a newline or past the last
				// cell.
				if (index < text.CellCount && text.GetCellChar(index) != '\n')
				{
					char cursorChar = text.GetCellChar(index);
					Font cursorFont = text.GetCellFont(index);
					uint cursorInk = text.GetCellInk(index);
					dl.SetFont(cursorFont);
					dl.Ink = cursorInk;
					dl.Print(xIncr + 1, y2 - lineBaseline - cursorFont.Height + 1, cursorChar.ToString(), HorizontalAlignment.Left, VerticalAlignment.Top);
				}
				xIncr = -xOffset;
				lineNumber++;
				// After the increment, lineNumber is the 1-based number of the line just drawn.
				// Single-line text stops after one line.
				lastVisibleLine = lineNumber;
				if (lineNumber == text.LineCount)
					break;
				yIncr += line.Height;
				if (yIncr >= viewHeight || !text.IsMultiLine)
					break;
			}
			// When the lines end before the bottom of the view, the leftover space is linked to
			// the last drawn line's region, so clicks below the text map to that line.
			if (yIncr < viewHeight)
			{
				dl.DepthLink(thisId, lineNumber);
				dl.GhostRectangle(x1, yIncr, x2, y2);
			}
			if (showCursor)
			{
				// Uses the same blink rule as interrupt, so the drawn cursor matches
				// lastCursorState.
				bool drawCursor = Program.GameWindow.Focused && HasFocus && (process.Clock / 1000) % 1000 >= 500;
				if (drawCursor)
				{
					int cursorX = -xOffset + text.GetCellX(cursorIndex);
					int cursorY = -yOffset + text.GetCellY(cursorIndex);
					int cursorWidth;
					int cursorHeight;

					// Contextualize the height of large text if single line mode
					if (!text.IsMultiLine)
					{
						Text.Line line = text.Lines[0];
						cursorY = (height - line.Height) / 2;
					}
					// In insert mode the cursor is a thin bar. In overwrite mode it is a block one
					// narrower than the cell and shifted right by one.
					cursorWidth = text.InsertMode ? 1 : text.GetCellWidth(cursorIndex) - 1;
					cursorHeight = cursorLine.Height - 1;
					if (!text.InsertMode)
						cursorX += 1;
					dl.DepthLink(thisId, cursorLineNumber + 1);
					dl.Ink = 0xE00080FF;
					dl.RectangleFill(cursorX, cursorY, cursorX + cursorWidth, cursorY + cursorHeight);
				}
			}
			dl.Compile();
		}

		protected override void shutdown()
		{
			// Releases the pooled Text and clears the reference before the base shutdown.
			sandbox.ObjectPool.Free(text);
			text = null;
			base.shutdown();
			backgroundColors = null;
		}
	}

	// ------------------------------------------------------------------

	public class TilemapView : View
	{
		protected Tilemap tilemap;

		public Tilemap Tilemap { get { return tilemap; } }

		/*
		 * [constructor]
		 */

		public TilemapView(Exec.Sandbox sandbox, int id)
			: base(sandbox, id)
		{
		}

		/*
		 * [method] Inspect: Returns a string containing structural information about the object.
		 */

		public override string Inspect()
		{
			return $"TilemapView (Size: {width}x{height})";
		}

		/*
		 * [method constructor]
		 */

		public void Constructor(Tilemap tilemap)
		{
			if (tilemap == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}
			SetTilemap(tilemap);
			base.Constructor(tilemap.Width, tilemap.Height, null);
			init();
		}

		public void Constructor(int width, int height, Tilemap tilemap)
		{
			if (tilemap == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}
			SetTilemap(tilemap);
			base.Constructor(width, height, null);
			init();
		}

		/// <summary>
		/// Shared by both constructors, after SetTilemap, because it reads the stored tilemap's
		/// tileset. Example: PixelWidth 256 and TileWidth 16 scale x by 16.
		/// </summary>
		private void init() {
			SetBorderColor(0xFF000000);
			SetBackgroundColor(0xFF000000);

			// Set scale amount to match the tileset
			Tileset tileset = tilemap.Tileset;
			int imageWidth = tileset.PixelWidth;
			int imageHeight = tileset.PixelHeight;
			int tileWidth = tileset.TileWidth;
			int tileHeight = tileset.TileHeight;
			Scale((double)imageWidth/(double)tileWidth,(double)imageHeight/(double)tileHeight);
		}

		/*
		 * [method] calcScrollbars; Calculate scrollbar parameters
		 */

		protected override void calcScrollBars()
		{
			viewWidth = width;
			viewHeight = height;
			if (hasHSB)
				viewHeight -= 17;
			if (hasVSB)
				viewWidth -= 17;
			if (hasStatusBar)
				viewHeight -= STATUSBAR;
			// The document size is the tile grid in tile units, and zero when no tilemap is held.
			documentWidth = (tilemap != null ? tilemap.Columns*tilemap.Tileset.TileWidth : 0);
			hsbLeft = xOffset;
			hsbRight = xOffset + viewWidth - 1;
			documentHeight = (tilemap != null ? tilemap.Rows*tilemap.Tileset.TileHeight : 0);
			vsbTop = yOffset;
			vsbBottom = yOffset + viewHeight - 1;
			updateScrollBars();
		}

		/*
		 * [method]
		 */

		public void SetTilemap(Tilemap tilemap)
		{
			if (tilemap == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			// The same pooling rule as TextView.SetText: free the old object, store the pooled
			// copy, mark the view out of sync.
			if (this.tilemap != tilemap)
			{
				sandbox.ObjectPool.Free(this.tilemap);
				this.tilemap = null;
				this.tilemap = sandbox.ObjectPool.Copy(tilemap) as Tilemap;
				inSync = false;
			}
		}

		/*
		 * [method render]
		 */

		protected override void render(Ortho gl)
		{
			// Update the tilemap bitmap image?
			if (!tilemap.DoubleBuffered)
				tilemap.Sync();
			// A tilemap that is not double-buffered is synced before drawing, so the bitmap
			// matches its current tiles.
			base.render(gl);
			// Draw the current screen
			int scrollX = (int)tilemap.SCX;
			int scrollY = (int)tilemap.SCY;
			// The scroll position and view size become fractions of the tilemap size. Example: SCX
			// 64, Width 256 and view width 128 stamp the range from 0.25 to 0.75.
			float scrollFractionX = (float)scrollX/tilemap.Width;
			float scrollFractionY = (float)scrollY/tilemap.Height;
			float scrollEndX = scrollFractionX + (float)width/tilemap.Width;
			float scrollEndY = scrollFractionY + (float)height/tilemap.Height;
			gl.Ink = 0xFFFFFFFF;
			// This appears to overflow if scrollEndX and scrollEndY exceed 1.0, so the last
			// parameter (mirrored) is set to false.
			gl.Stamp(x1, y1, tilemap.Bitmap, width, height, scrollFractionX, scrollFractionY, scrollEndX, scrollEndY, false);
		}

		protected override void shutdown()
		{
			// Releases the pooled tilemap and clears the reference before the base shutdown.
			sandbox.ObjectPool.Free(tilemap);
			tilemap = null;
			base.shutdown();
		}
	}
}
