using System;
using System.Collections.Generic;
using System.IO;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Editable text held as a flat list of cells, one per character (or embedded image), with
    /// lines split at '\n'. Keeps a cursor, a selection, an insert/overwrite mode and the typing
    /// style, and records every edit in the undo manager as a TextMemento.
    /// </summary>
    public class Text : Document
    {
        #region Nested types

        /// <summary>
        /// One character with its own style, or one image (Image != null). A value type, so a cell
        /// read from the list is a copy and must be written back after a change.
        /// </summary>
        public struct Cell
        {
            public char Char { get; set; }
            public FontFamily FontFamily { get; set; }
            public int FontSize { get; set; }
            public bool IsBold { get; set; }
            public bool IsItalic { get; set; }
            public bool IsUnderline { get; set; }
            public Font Font { get; set; }
            public uint Ink { get; set; }
            public uint Paper { get; set; }
            public Image Image { get; set; }
            // Set by the syntax highlighter; the view shows the character in upper case.
            public bool IsCapitalized { get; set; }

            public Cell(char ch, FontFamily fontFamily, int fontSize, bool isBold, bool isItalic, bool isUnderline, Font font, uint ink, uint paper) : this()
            {
                Char = ch;
                FontFamily = fontFamily;
                FontSize = fontSize;
                IsBold = isBold;
                IsItalic = isItalic;
                IsUnderline = isUnderline;
                Font = font;
                Ink = ink;
                Paper = paper;
            }

            public Cell(Image image) : this()
            {
                Image = image;
            }
        }

        /// <summary>
        /// A line is the cells from StartIndex up to EndIndex (exclusive); EndIndex is the index of
        /// its '\n', or CellCount for the last line. Y is the top of the line in the document.
        /// </summary>
        public class Line
        {
            public int StartIndex { get; }
            public int EndIndex { get; }
            public int Y { get; }
            public int Width { get; }
            public int Height { get; }
            public int Baseline { get; }

            public Line(int startIndex, int endIndex, int y, int width, int height, int baseline)
            {
                StartIndex = startIndex;
                EndIndex = endIndex;
                Y = y;
                Width = width;
                Height = height;
                Baseline = baseline;
            }
        }

        /// <summary>
        /// One edit: Count(OldCells) cells at Index were replaced by NewCells. SelectionStart/End
        /// and Trailing (cursor at the selection end) describe the selection before the edit.
        /// </summary>
        public class TextMemento : Memento
        {
            public int Index { get; }
            public int SelectionStart { get; }
            public int SelectionEnd { get; }
            public bool Trailing { get; }
            public Cell[] OldCells { get; }
            public Cell[] NewCells { get; }

            public TextMemento(string action, int index, int selectionStart, int selectionEnd, bool trailing, Cell[] oldCells, Cell[] newCells)
            {
                this.action = action;
                Index = index;
                SelectionStart = selectionStart;
                SelectionEnd = selectionEnd;
                Trailing = trailing;
                OldCells = oldCells;
                NewCells = newCells;
            }
        }

        #endregion

        #region Fields

        // Columns per indent step (Util.CleanText turns a tab into four spaces).
        protected const int TAB = 4;

        protected List<Cell> cells;
        protected List<Line> lines;
        protected int maxWidth;
        protected int sumHeight;
        protected int cursorIndex;
        protected int selectionStart;
        protected int selectionEnd;
        protected bool isTextSelected;
        protected bool isUserSelectingText;
        protected bool insertMode;
        protected bool isMultiLine;
        protected int highlightLine;

        // Typing style: the style of the next printed character.
        protected Font font;
        protected FontFamily fontFamily;
        protected int fontSize;
        protected bool isBold;
        protected bool isItalic;
        protected bool isUnderline;
        protected uint ink;

        #endregion

        #region Properties

        public Font Font => font;
        public List<Line> Lines => lines;
        public int LineCount => lines.Count;
        public int CellCount => cells.Count;
        public int CursorIndex => cursorIndex;
        public int SelectionStart => selectionStart;
        public int SelectionEnd => selectionEnd;
        public bool IsTextSelected => isTextSelected;
        public bool IsUserSelectingText { get => isUserSelectingText; set => isUserSelectingText = value; }
        public bool InsertMode => insertMode;
        public bool IsMultiLine { get => isMultiLine; set => isMultiLine = value; }
        // Line drawn highlighted by the views (the debugger's current line); -1 for none.
        public int HighlightLine { get => highlightLine; set => highlightLine = value; }
        public int MaxWidth => maxWidth;
        public int SumHeight => sumHeight;

        #endregion

        public Text(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "Text";
        }

        public new void Constructor()
        {
            base.Constructor();
            dataType = DataType.Text;
            fileFilter = "Text files (*.txt)|*.txt";

            cells = new List<Cell>();
            lines = new List<Line>();
            cursorIndex = 0;
            selectionStart = 0;
            selectionEnd = 0;
            isTextSelected = false;
            isUserSelectingText = false;
            insertMode = true;
            isMultiLine = true;
            highlightLine = -1;
            ink = uint.MaxValue;

            undoManager = sandbox.ObjectFactory.NewUndoManager(undo, redo, thisId);

            RegisterEvent("textChanged");
            RegisterEvent("textAllChanged");
            RegisterEvent("textCursorMoved");
            RegisterEvent("textViewCursorMoved");
            RegisterEvent("textAppended");
            RegisterEvent("textSelected");

            SetFont(sandbox.GetResourceFont("Code", 15));
        }

        #region Style

        /// <summary>
        /// Sets the typing style from a font. A font loaded through a font family is a child of
        /// that family, which gives the family and the bold/italic style back.
        /// </summary>
        public void SetFont(Font font)
        {
            this.font = font;
            fontSize = font.FontSize;
            fontFamily = font.GetParent() as FontFamily;
            isBold = false;
            isItalic = false;
            if (fontFamily != null && fontFamily.GetRegular(fontSize) != font)
            {
                if (fontFamily.GetBold(fontSize) == font)
                {
                    isBold = true;
                }
                else if (fontFamily.GetRegularItalic(fontSize) == font)
                {
                    isItalic = true;
                }
                else if (fontFamily.GetBoldItalic(fontSize) == font)
                {
                    isBold = true;
                    isItalic = true;
                }
            }
            // An empty line is measured with the typing font.
            calcLines();
        }

        /// <summary>
        /// Underline has no font of its own. Without a family (a font set directly), the text's
        /// own font is used.
        /// </summary>
        protected Font resolveFont(FontFamily fontFamily, int fontSize, bool isBold, bool isItalic, bool isUnderline)
        {
            if (fontFamily == null)
            {
                return font;
            }
            FontFamily.Style style = isBold
                ? (isItalic ? FontFamily.Style.BoldItalic : FontFamily.Style.Bold)
                : (isItalic ? FontFamily.Style.RegularItalic : FontFamily.Style.Regular);
            return fontFamily.Get(fontSize, style);
        }

        #endregion

        #region Cells

        protected Cell GetCell(char ch, FontFamily fontFamily, int fontSize, bool isBold, bool isItalic, bool isUnderline, uint ink, uint paper)
        {
            Font font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            return new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
        }

        /// <summary>
        /// An image cell from the compressed base64 form written by Image.CastToBase64(true). The
        /// image belongs to this text.
        /// </summary>
        protected Cell GetCell(string base64)
        {
            Image image = sandbox.ObjectFactory.NewImage(thisId);
            image.CastFromBase64(base64, true);
            return new Cell(image);
        }

        protected Cell[] GetCells()
        {
            return cells.ToArray();
        }

        protected Cell[] GetCells(int start, int n)
        {
            return cells.GetRange(start, n).ToArray();
        }

        /// <summary>
        /// Replaces the whole content; the cursor goes to the start and the undo history is
        /// cleared.
        /// </summary>
        protected void SetCells(List<Cell> cells)
        {
            this.cells = new List<Cell>(cells);
            cursorIndex = 0;
            selectionStart = 0;
            selectionEnd = 0;
            isTextSelected = false;
            undoManager.ClearMementos();
            calcLines();
            BroadcastEvent("documentModified", "");
            BroadcastEvent("textAllChanged", "");
        }

        protected bool isEqual(Cell[] a, Cell[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                Cell x = a[i];
                Cell y = b[i];
                if (x.Char != y.Char || x.FontFamily != y.FontFamily || x.FontSize != y.FontSize
                    || x.IsBold != y.IsBold || x.IsItalic != y.IsItalic || x.IsUnderline != y.IsUnderline
                    || x.Font != y.Font || x.Ink != y.Ink || x.Paper != y.Paper || x.Image != y.Image
                    || x.IsCapitalized != y.IsCapitalized)
                {
                    return false;
                }
            }
            return true;
        }

        public char GetCellChar(int index) => cells[index].Char;
        public Font GetCellFont(int index) => cells[index].Font;
        public uint GetCellInk(int index) => cells[index].Ink;
        public Image GetCellImage(int index) => cells[index].Image;
        public bool GetCellIsCapitalized(int index) => cells[index].IsCapitalized;

        /// <summary>
        /// A '\n' and the position after the last cell count as a space, so a cursor there has a
        /// width. An image takes a 4-pixel margin on each side.
        /// </summary>
        public int GetCellWidth(int index)
        {
            if (index >= cells.Count)
            {
                return font.GetWidth(' ');
            }
            return cellWidth(cells[index]);
        }

        // Pixels from the left edge of the cell's line.
        public int GetCellX(int index)
        {
            Line line = GetLineAt(index);
            int x = 0;
            for (int i = line.StartIndex; i < index; i++)
            {
                x += cellWidth(cells[i]);
            }
            return x;
        }

        public int GetCellY(int index) => GetLineAt(index).Y;

        public int GetCellHeight(int index) => GetLineAt(index).Height;

        private int cellWidth(Cell cell)
        {
            if (cell.Image != null)
            {
                return cell.Image.Width + 8;
            }
            return cell.Font.GetWidth(cell.Char == '\n' ? ' ' : cell.Char);
        }

        #endregion

        #region Lines

        public void SetLines(string[] lines)
        {
            List<Cell> cells = new List<Cell>();
            for (int n = 0; n < lines.Length; n++)
            {
                if (n > 0)
                {
                    cells.Add(GetCell('\n', fontFamily, fontSize, isBold, isItalic, isUnderline, ink, 0u));
                }
                foreach (char ch in lines[n])
                {
                    cells.Add(GetCell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, ink, 0u));
                }
            }
            SetCells(cells);
        }

        // The characters of every line; images are left out.
        public string[] GetLines()
        {
            string[] result = new string[lines.Count];
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int n = 0; n < lines.Count; n++)
            {
                sb.Clear();
                for (int i = lines[n].StartIndex; i < lines[n].EndIndex; i++)
                {
                    if (cells[i].Image == null)
                    {
                        sb.Append(cells[i].Char);
                    }
                }
                result[n] = sb.ToString();
            }
            return result;
        }

        public Line GetLine(int lineNumber) => lines[lineNumber];

        public Line GetLineAt(int index) => lines[GetLineNumberAt(index)];

        // The views ask for the line after the last visible one, which can be LineCount.
        public int GetLineHeight(int lineNumber) => lines[Math.Min(lineNumber, lines.Count - 1)].Height;

        // Pixels between the bottom of the line and the baseline of its text.
        public int GetLineBaseline(int lineNumber) => lines[Math.Min(lineNumber, lines.Count - 1)].Baseline;

        public int GetLineNumberAt(int index)
        {
            int lo = 0;
            int hi = lines.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (lines[mid].StartIndex <= index)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return lo;
        }

        /// <summary>
        /// The line at document y; offset is how far y lies below the top of that line.
        /// </summary>
        public int GetLineNumberUsingCoord(int y, out int offset)
        {
            int lo = 0;
            int hi = lines.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (lines[mid].Y <= y)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            offset = Math.Max(y - lines[lo].Y, 0);
            return lo;
        }

        /// <summary>
        /// Start of the line holding index; with skipSpaces, the first non-space cell of that line
        /// (its end when the line is blank).
        /// </summary>
        public int GetStartIndex(int index, bool skipSpaces = false)
        {
            Line line = GetLineAt(index);
            int start = line.StartIndex;
            if (skipSpaces)
            {
                while (start < line.EndIndex && cells[start].Char == ' ')
                {
                    start++;
                }
            }
            return start;
        }

        /// <summary>
        /// Splits the cells into lines and measures them. A line is as tall as its tallest font
        /// plus its deepest descender (the baseline), or as its tallest image plus margins; its
        /// '\n' counts, and an empty last line takes the typing font.
        /// </summary>
        protected void calcLines()
        {
            lines.Clear();
            maxWidth = 0;
            sumHeight = 0;
            int start = 0;
            for (int i = 0; i <= cells.Count; i++)
            {
                if (i < cells.Count && cells[i].Char != '\n')
                {
                    continue;
                }
                int width = 0;
                int ascent = 0;
                int descent = 0;
                int imageHeight = 0;
                for (int j = start; j <= i && j < cells.Count; j++)
                {
                    Cell cell = cells[j];
                    if (j < i)
                    {
                        width += cellWidth(cell);
                    }
                    if (cell.Image != null)
                    {
                        imageHeight = Math.Max(imageHeight, cell.Image.Height + 8);
                    }
                    else
                    {
                        ascent = Math.Max(ascent, cell.Font.Height);
                        descent = Math.Max(descent, cell.Font.Descender);
                    }
                }
                if (ascent == 0 && imageHeight == 0)
                {
                    ascent = font.Height;
                    descent = font.Descender;
                }
                int height = Math.Max(ascent + descent, imageHeight);
                lines.Add(new Line(start, i, sumHeight, width, height, descent));
                maxWidth = Math.Max(maxWidth, width);
                sumHeight += height;
                start = i + 1;
            }
        }

        #endregion

        #region Cursor and selection

        public void ToggleInsertMode()
        {
            insertMode = !insertMode;
        }

        // Column of the cursor in its line, counted in cells.
        public int GetCursorX()
        {
            return cursorIndex - GetLineAt(cursorIndex).StartIndex;
        }

        /// <summary>
        /// With continueSelecting the selection runs from its anchor (the end the cursor is not
        /// on, or the old cursor when nothing is selected) to the new cursor; otherwise the
        /// selection is dropped.
        /// </summary>
        public void MoveCursorTo(int index, bool continueSelecting)
        {
            index = Math.Max(0, Math.Min(index, cells.Count));
            if (continueSelecting)
            {
                int anchor = !isTextSelected ? cursorIndex : (cursorIndex == selectionStart ? selectionEnd : selectionStart);
                selectionStart = Math.Min(anchor, index);
                selectionEnd = Math.Max(anchor, index);
                isTextSelected = true;
            }
            else
            {
                selectionStart = index;
                selectionEnd = index;
                isTextSelected = false;
            }
            cursorIndex = index;
            BroadcastEvent("textCursorMoved", "");
        }

        public void MoveCursorLeft(bool continueSelecting) => MoveCursorTo(cursorIndex - 1, continueSelecting);

        public void MoveCursorRight(bool continueSelecting) => MoveCursorTo(cursorIndex + 1, continueSelecting);

        public void MoveCursorUp(bool continueSelecting)
        {
            int lineNumber = GetLineNumberAt(cursorIndex);
            MoveCursorTo(columnIndex(Math.Max(lineNumber - 1, 0)), continueSelecting);
        }

        public void MoveCursorDown(bool continueSelecting)
        {
            int lineNumber = GetLineNumberAt(cursorIndex);
            MoveCursorTo(columnIndex(Math.Min(lineNumber + 1, lines.Count - 1)), continueSelecting);
        }

        public void MoveCursorHome(bool continueSelecting) => MoveCursorTo(GetLineAt(cursorIndex).StartIndex, continueSelecting);

        public void MoveCursorEnd(bool continueSelecting) => MoveCursorTo(GetLineAt(cursorIndex).EndIndex, continueSelecting);

        public void MoveCursorPageUp(int height, bool continueSelecting)
        {
            int lineNumber = GetLineNumberAt(cursorIndex);
            int sum = 0;
            while (lineNumber > 0 && sum < height)
            {
                lineNumber--;
                sum += lines[lineNumber].Height;
            }
            MoveCursorTo(columnIndex(lineNumber), continueSelecting);
        }

        public void MoveCursorPageDown(int height, bool continueSelecting)
        {
            int lineNumber = GetLineNumberAt(cursorIndex);
            int sum = 0;
            while (lineNumber < lines.Count - 1 && sum < height)
            {
                lineNumber++;
                sum += lines[lineNumber].Height;
            }
            MoveCursorTo(columnIndex(lineNumber), continueSelecting);
        }

        public void MoveCursorToStart(bool continueSelecting) => MoveCursorTo(0, continueSelecting);

        public void MoveCursorToEnd(bool continueSelecting) => MoveCursorTo(cells.Count, continueSelecting);

        public void MoveCursorToLine(int lineNumber)
        {
            MoveCursorTo(lines[Math.Max(0, Math.Min(lineNumber, lines.Count - 1))].StartIndex, false);
        }

        // The index in the given line at the cursor's column, or the line's end if it is shorter.
        private int columnIndex(int lineNumber)
        {
            Line line = lines[lineNumber];
            return Math.Min(line.StartIndex + GetCursorX(), line.EndIndex);
        }

        public void Select(int start, int end)
        {
            selectionStart = Math.Min(start, end);
            selectionEnd = Math.Max(start, end);
            isTextSelected = true;
            BroadcastEvent("textCursorMoved", "");
        }

        public override void SelectAll()
        {
            cursorIndex = cells.Count;
            Select(0, cells.Count);
            BroadcastEvent("selectAll", "");
        }

        public void Unselect()
        {
            selectionStart = cursorIndex;
            selectionEnd = cursorIndex;
            isTextSelected = false;
            BroadcastEvent("textCursorMoved", "");
        }

        /// <summary>
        /// The word (letters, digits, '_') around index; any other cell is a word of its own.
        /// </summary>
        public void HighlightWord(int index, out int start, out int end)
        {
            if (index < cells.Count && isWordChar(index))
            {
                start = index;
                while (start > 0 && isWordChar(start - 1))
                {
                    start--;
                }
                end = index;
                while (end < cells.Count && isWordChar(end))
                {
                    end++;
                }
            }
            else
            {
                start = index;
                end = index + 1;
            }
        }

        private bool isWordChar(int index)
        {
            Cell cell = cells[index];
            return cell.Image == null && (char.IsLetterOrDigit(cell.Char) || cell.Char == '_');
        }

        private bool hasSelection => isTextSelected && selectionStart != selectionEnd;

        #endregion

        #region Editing

        /// <summary>
        /// Prints at the cursor with the typing style, replacing the selection. In overwrite mode
        /// the cell under the cursor is replaced, except a '\n'; forceInsert inserts anyway.
        /// </summary>
        public void Print(char ch, bool forceInsert = false)
        {
            printCell(GetCell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, ink, 0u), forceInsert);
        }

        // The text holds its own reference to the image.
        public void Print(Image image)
        {
            printCell(new Cell(sandbox.ObjectPool.Copy(image) as Image), false);
        }

        private void printCell(Cell cell, bool forceInsert)
        {
            int index = cursorIndex;
            int count = 0;
            if (hasSelection)
            {
                index = selectionStart;
                count = selectionEnd - selectionStart;
            }
            else if (!insertMode && !forceInsert && cell.Char != '\n' && index < cells.Count && cells[index].Char != '\n')
            {
                count = 1;
            }
            replaceCells("print", index, count, new Cell[] { cell }, index + 1);
        }

        public void DeleteToLeft()
        {
            if (hasSelection)
            {
                deleteSelection();
            }
            else if (cursorIndex > 0)
            {
                replaceCells("delete", cursorIndex - 1, 1, new Cell[0], cursorIndex - 1);
            }
        }

        /// <summary>
        /// Deletes the selection or the cell under the cursor; a '\n' is deleted (joining two
        /// lines) only with joinLines.
        /// </summary>
        public void DeleteToRight(bool joinLines)
        {
            if (hasSelection)
            {
                deleteSelection();
            }
            else if (cursorIndex < cells.Count && (joinLines || cells[cursorIndex].Char != '\n'))
            {
                replaceCells("delete", cursorIndex, 1, new Cell[0], cursorIndex);
            }
        }

        // Deletes the cursor's line with its '\n' (the one before it, on the last line).
        public void DeleteLine()
        {
            Line line = GetLineAt(cursorIndex);
            int start = line.StartIndex;
            int end = line.EndIndex;
            if (end < cells.Count)
            {
                end++;
            }
            else if (start > 0)
            {
                start--;
            }
            if (end > start)
            {
                replaceCells("delete", start, end - start, new Cell[0], start);
            }
        }

        /// <summary>
        /// With a selection, every selected line gets TAB spaces in front and stays selected;
        /// otherwise spaces are inserted up to the next tab stop.
        /// </summary>
        public void Indent()
        {
            if (hasSelection)
            {
                changeSelectedLines("indent", (n, newCells) =>
                {
                    for (int k = 0; k < TAB; k++)
                    {
                        newCells.Add(GetCell(' ', fontFamily, fontSize, isBold, isItalic, isUnderline, ink, 0u));
                    }
                    return 0;
                });
            }
            else
            {
                int n = TAB - GetCursorX() % TAB;
                Cell[] spaces = new Cell[n];
                for (int k = 0; k < n; k++)
                {
                    spaces[k] = GetCell(' ', fontFamily, fontSize, isBold, isItalic, isUnderline, ink, 0u);
                }
                replaceCells("indent", cursorIndex, 0, spaces, cursorIndex + n);
            }
        }

        /// <summary>
        /// Removes up to TAB leading spaces from every selected line, or from the cursor's line.
        /// </summary>
        public void Unindent()
        {
            Func<int, List<Cell>, int> strip = (n, newCells) =>
            {
                Line line = lines[n];
                int skip = 0;
                while (skip < TAB && line.StartIndex + skip < line.EndIndex && cells[line.StartIndex + skip].Char == ' ')
                {
                    skip++;
                }
                return skip;
            };
            if (hasSelection)
            {
                changeSelectedLines("unindent", strip);
            }
            else
            {
                int lineNumber = GetLineNumberAt(cursorIndex);
                Line line = lines[lineNumber];
                int skip = strip(lineNumber, null);
                if (skip > 0)
                {
                    int cursor = cursorIndex - Math.Min(skip, cursorIndex - line.StartIndex);
                    replaceCells("unindent", line.StartIndex, skip, new Cell[0], cursor);
                }
            }
        }

        /// <summary>
        /// Rebuilds the selected lines as one step: for each line, edit adds cells in front of it
        /// and returns how many of its leading cells to drop. The lines stay selected.
        /// </summary>
        private void changeSelectedLines(string action, Func<int, List<Cell>, int> edit)
        {
            int first = GetLineNumberAt(selectionStart);
            int last = GetLineNumberAt(selectionEnd);
            // A selection ending at the very start of a line does not take that line.
            if (last > first && lines[last].StartIndex == selectionEnd)
            {
                last--;
            }
            int start = lines[first].StartIndex;
            int end = lines[last].EndIndex;
            List<Cell> newCells = new List<Cell>();
            for (int n = first; n <= last; n++)
            {
                int skip = edit(n, newCells);
                for (int i = lines[n].StartIndex + skip; i < lines[n].EndIndex; i++)
                {
                    newCells.Add(cells[i]);
                }
                if (n < last)
                {
                    newCells.Add(cells[lines[n].EndIndex]);
                }
            }
            Cell[] oldCells = GetCells(start, end - start);
            Cell[] result = newCells.ToArray();
            if (isEqual(oldCells, result))
            {
                return;
            }
            replaceCells(action, start, end - start, result, start + result.Length);
            Select(start, start + result.Length);
        }

        public override void Cut()
        {
            if (hasSelection)
            {
                Copy();
                deleteSelection();
                BroadcastEvent("cut", "");
            }
        }

        // Copies the characters of the selection to the clipboard; images are left out.
        public override void Copy()
        {
            if (hasSelection)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = selectionStart; i < selectionEnd; i++)
                {
                    if (cells[i].Image == null)
                    {
                        sb.Append(cells[i].Char);
                    }
                }
                if (sb.Length > 0)
                {
                    Input.SetClipboardText(sb.ToString());
                }
                BroadcastEvent("copy", "");
            }
        }

        /// <summary>
        /// Inserts the clipboard text with the typing style, replacing the selection. Only
        /// printable ASCII and newlines are kept, as when a rich text file is loaded.
        /// </summary>
        public override void Paste()
        {
            if (Input.IsClipboardBufferEmpty)
            {
                return;
            }
            string str = Util.CleanText(Input.ClipboardBuffer);
            List<Cell> newCells = new List<Cell>();
            foreach (char ch in str)
            {
                if ((ch >= 32 && ch <= 126) || ch == '\n')
                {
                    newCells.Add(GetCell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, ink, 0u));
                }
            }
            int index = hasSelection ? selectionStart : cursorIndex;
            int count = hasSelection ? selectionEnd - selectionStart : 0;
            replaceCells("paste", index, count, newCells.ToArray(), index + newCells.Count);
            BroadcastEvent("paste", "");
        }

        private void deleteSelection()
        {
            replaceCells("delete", selectionStart, selectionEnd - selectionStart, new Cell[0], selectionStart);
        }

        /// <summary>
        /// Every edit goes through here: count cells at index become newCells as one undoable step,
        /// the cursor moves to newCursor and the selection is dropped. An edit that adds or removes
        /// a '\n' changes more than the cursor's line, so it is announced as textAllChanged.
        /// </summary>
        protected void replaceCells(string action, int index, int count, Cell[] newCells, int newCursor)
        {
            int start = isTextSelected ? selectionStart : cursorIndex;
            int end = isTextSelected ? selectionEnd : cursorIndex;
            bool trailing = cursorIndex >= end;
            Cell[] oldCells = GetCells(index, count);
            undoManager.PushMemento(new TextMemento(action, index, start, end, trailing, oldCells, newCells));

            cells.RemoveRange(index, count);
            cells.InsertRange(index, newCells);
            calcLines();
            cursorIndex = newCursor;
            selectionStart = newCursor;
            selectionEnd = newCursor;
            isTextSelected = false;

            BroadcastEvent("documentModified", "");
            BroadcastEvent(hasNewLine(oldCells) || hasNewLine(newCells) ? "textAllChanged" : "textChanged", "");
        }

        private static bool hasNewLine(Cell[] cells)
        {
            foreach (Cell cell in cells)
            {
                if (cell.Char == '\n')
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Undo

        // Puts the old cells back and restores the selection and cursor from before the edit.
        private void undo(Memento memento)
        {
            TextMemento m = (TextMemento)memento;
            cells.RemoveRange(m.Index, m.NewCells.Length);
            cells.InsertRange(m.Index, m.OldCells);
            calcLines();
            selectionStart = m.SelectionStart;
            selectionEnd = m.SelectionEnd;
            isTextSelected = m.SelectionStart != m.SelectionEnd;
            cursorIndex = m.Trailing ? m.SelectionEnd : m.SelectionStart;
            isModified = true;
            BroadcastEvent("textAllChanged", "");
        }

        // Applies the edit again; style and indent changes leave their cells selected, as they
        // did the first time.
        private void redo(Memento memento)
        {
            TextMemento m = (TextMemento)memento;
            cells.RemoveRange(m.Index, m.OldCells.Length);
            cells.InsertRange(m.Index, m.NewCells);
            calcLines();
            int end = m.Index + m.NewCells.Length;
            bool lineChange = (m.Action == "indent" || m.Action == "unindent") && m.SelectionStart != m.SelectionEnd;
            if (m.Action == "change" || lineChange)
            {
                selectionStart = m.Index;
                selectionEnd = end;
                isTextSelected = true;
                cursorIndex = m.Trailing ? end : m.Index;
            }
            else
            {
                selectionStart = end;
                selectionEnd = end;
                isTextSelected = false;
                cursorIndex = end;
            }
            isModified = true;
            BroadcastEvent("textAllChanged", "");
        }

        #endregion

        #region Files

        protected override void loadFile(string path)
        {
            base.loadFile(path);
            if (process.IsErrorRaised) return;
            SetLines(Util.CleanText(File.ReadAllText(this.path)).Split('\n'));
            isModified = false;
        }

        protected override void saveFile()
        {
            File.WriteAllText(path, string.Join("\n", GetLines()));
            base.saveFile();
        }

        #endregion

        protected override void shutdown()
        {
            // Images held by the remaining cells (printed ones were copied, loaded ones are owned).
            foreach (Cell cell in cells)
            {
                sandbox.ObjectPool.Free(cell.Image);
            }
            cells = null;
            lines = null;
            base.shutdown();
        }
    }
}
