/*
 * Extends the base Text editor with per-character formatting, where each Cell holds a font family,
 * a size, bold, italic and underline flags, ink and paper colours, or an embedded image. loadFile
 * scans a small tag markup into a list of cells and hands it to SetCells. saveFile walks GetCells
 * and writes a tag only when a cell's value differs from a running state, so load and save must
 * start from the same defaults. The formatting methods have two branches. With a selection, they
 * rebuild the selected cells, push one undo memento if anything changed, broadcast textChanged and
 * reselect the range. Without one, they update the inherited typing-style fields instead.
 */
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using BrivoZo.Sprockets;
using BrivoZo.Exec;
using static BrivoZo.Liquid.Text;

namespace BrivoZo.Liquid
{
    public class RichText: Text
    {
        /// <summary>
        /// These read the inherited typing-style fields that the no-selection branches below
        /// toggle, not the style of any cell.
        /// </summary>
        public bool IsBold { get { return isBold; } }
        public bool IsItalic { get { return isItalic; } }
        public bool IsUnderline { get { return isUnderline; } }

        /// <summary>
        /// The base constructor does all the work here; the rich-text setup lives in Constructor().
        /// </summary>
        public RichText(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "RichText";
        }

        /// <summary>
        /// Returns the line array from GetLines rather than building the tag markup that saveFile
        /// writes.
        /// </summary>
        public override string[] ToStream()
        {
            return GetLines();
        }

        public void Constructor()
        {
            // The base setup runs first, so the data type, file filter and font assigned after it
            // replace whatever the base set.
            base.Constructor();
            dataType = DataType.RichText;
            // The filter uses the common dialog format: a description, a bar, then the pattern.
            fileFilter = "Rich text files (*.lrt)|*.lrt";

            Font font = this.sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
            SetFont(font);
        }

        protected override void loadFile(string path)
        {
            // An empty result means the media was not found; the error names only the file name
            // and the method returns with the current cells untouched.
            string actualPath = process.FileManager.FindMedia(path);
            if (actualPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, Path.GetFileName(path));
                return;
            }

            // The text below is read from the path field, not from actualPath.
            initFileStructure(actualPath);

            // These defaults must match the starting state in saveFile, because saveFile omits any
            // tag whose value equals the default; a file with no font tags therefore loads as Sans
            // at size 16 with no styles.
            string fontName = "Sans";
            FontFamily fontFamily = sandbox.GetResourceFontFamily(fontName);
            int fontSize = 16;
            bool isBold = false;
            bool isItalic = false;
            bool isUnderline = false;

            // Ink starts at uint.MaxValue (all bits set) and paper at 0, the same values saveFile
            // assumes.
            uint ink = uint.MaxValue;
            uint paper = 0u;

            List<Cell> cells = new List<Cell>();

            // The whole file is read and passed through Util.CleanText before scanning.
            string str = Util.CleanText(File.ReadAllText(this.path));
            int i = 0;
            
            // A single forward scan in which i always indexes the next unread character.
            while(i < str.Length)
            {
                char ch = str[i++];

                if (ch == '<')
                {
                    // Tag
                    int j = str.IndexOf('>', i);
                    // The tag is the text between '<' and the next '>'; for "<b>" with '<' at
                    // index 5, i is 6, j is 7 and tag is "b", and the step at the end of this
                    // branch moves i to 8, just past '>'.
                    string tag = str.Substring(i, j - i);

                    // Matching is by prefix; Substring(12) drops "font family=" and Trim removes
                    // the quotes, so <font family="Mono"> gives Mono, which is then resolved to a
                    // family object.
                    if (tag.StartsWith("font family="))
                    {
                        fontName = tag.Substring(12).Trim('"');
                        fontFamily = sandbox.GetResourceFontFamily(fontName);
                    }
                    else if (tag.StartsWith("font size="))
                    {
                        // The size text after "font size=" is unquoted and converted with
                        // Util.Int.
                        fontSize = Util.Int(tag.Substring(10).Trim('"'));
                    }
                    else if (tag == "b")
                    {
                        // Style tags set or clear a flag absolutely rather than nesting, so
                        // "<b><b></b>" leaves bold off.
                        isBold = true;
                    }
                    else if (tag == "/b")
                    {
                        isBold = false;
                    }
                    else if (tag == "i")
                    {
                        isItalic = true;
                    }
                    else if (tag == "/i")
                    {
                        isItalic = false;
                    }
                    else if (tag == "u")
                    {
                        isUnderline = true;
                    }
                    else if (tag == "/u")
                    {
                        isUnderline = false;
                    }
                    else if (tag.StartsWith("ink="))
                    {
                        // Color.Cast turns the quoted text into a packed uint; saveFile writes it
                        // back with the uint overload of the same call.
                        ink = Color.Cast(tag.Substring(4).Trim('"'));
                    }
                    else if (tag.StartsWith("paper="))
                    {
                        paper = Color.Cast(tag.Substring(6).Trim('"'));
                    }
                    else if (tag.StartsWith("image "))
                    {
                        // The remainder after "image " is expected to be data="...": Substring(6,
                        // Length - 7) strips the opening data=" and the last character, so
                        // data="QUJD" (11 characters) gives QUJD. Any other form passes an empty
                        // string to GetCell. Image cells carry none of the running style state.
                        string sub = tag.Substring(6);
                        string base64 = "";
                        if (sub.StartsWith("data=\""))
                        {
                            base64 = sub.Substring(6, sub.Length - 7);
                        }

                        Cell cell = GetCell(base64);
                        cells.Add(cell);
                    }
                    // Tags that match no branch fall through to here and are skipped without
                    // producing a cell.
                    i += tag.Length + 1;
                }
                else
                {
                    // Character
                    if (ch == '&' && str.Length >= (i + 3))
                    {
                        // Only "&lt;" and "&rt;" are decoded; the length check guarantees three
                        // characters after '&', and any other '&' stays a literal character.
                        if (str.Substring(i, 3) == "lt;")
                        {
                            ch = '<';
                            i += 3;
                        }
                        else if (str.Substring(i, 3) == "rt;")
                        {
                            ch = '>';
                            i += 3;
                        }
                    }

                    // Only printable ASCII (32 to 126) and newline become cells, so tabs, carriage
                    // returns and non-ASCII characters are dropped on load.
                    if ((ch >= 32 && ch <= 126) || ch == '\n')
                    {
                        // Each text cell is created with the current running style, so a tag
                        // affects every character after it until another tag changes it.
                        Cell cell = GetCell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, ink, paper);
                        cells.Add(cell);
                    }
                }
            }

            // The parsed cells replace the content, and the document is marked unmodified because
            // it now matches the file.
            SetCells(cells);

            isModified = false;
        }

        protected override void saveFile()
        {
            // The running state mirrors the defaults in loadFile, so a leading run in plain Sans
            // at size 16 produces no tags at all.
            string fontName = "Sans";
            FontFamily fontFamily = sandbox.GetResourceFontFamily(fontName);
            int fontSize = 16;
            bool isBold = false;
            bool isItalic = false;
            bool isUnderline = false;

            uint ink = uint.MaxValue;
            uint paper = 0u;

            StringBuilder sb = new StringBuilder();
            Cell[] cells = GetCells();
            foreach (Cell c in cells)
            {
                Image img = c.Image;
                if (img == null)
                {
                    // After a family tag is written, the state is fetched again through
                    // GetResourceFontFamily using the tag. This gives the same object that
                    // loadFile would resolve for that tag, and later cells are compared against
                    // it.
                    if (c.FontFamily != fontFamily)
                    {
                        sb.Append($"<font family=\"{c.FontFamily.Tag}\">");
                        fontName = c.FontFamily.Tag;
                        fontFamily = sandbox.GetResourceFontFamily(fontName);
                    }
                    if (c.FontSize != fontSize)
                    {
                        sb.Append($"<font size=\"{c.FontSize}\">");
                        fontSize = c.FontSize;
                    }
                    // A flag change writes the opening or closing tag. Because loadFile treats
                    // these tags as absolute, no nesting is needed: plain a, bold b, plain c is
                    // written as a<b>b</b>c.
                    if (c.IsBold != isBold)
                    {
                        if (c.IsBold)
                        {
                            sb.Append($"<b>");
                        }
                        else
                        {
                            sb.Append($"</b>");
                        }
                        isBold = c.IsBold;
                    }
                    if (c.IsItalic != isItalic)
                    {
                        if (c.IsItalic)
                        {
                            sb.Append($"<i>");
                        }
                        else
                        {
                            sb.Append($"</i>");
                        }
                        isItalic = c.IsItalic;
                    }
                    if (c.IsUnderline != isUnderline)
                    {
                        if (c.IsUnderline)
                        {
                            sb.Append($"<u>");
                        }
                        else
                        {
                            sb.Append($"</u>");
                        }
                        isUnderline = c.IsUnderline;
                    }
                    // Colour tags use the same Color.Cast round trip as loadFile; the comparison
                    // is on the raw uint values.
                    if (c.Ink != ink)
                    {
                        sb.Append($"<ink=\"{Color.Cast(c.Ink)}\">");
                        ink = c.Ink;
                    }
                    if (c.Paper != paper)
                    {
                        sb.Append($"<paper=\"{Color.Cast(c.Paper)}\">");
                        paper = c.Paper;
                    }

                    // Write character
                    char ch = c.Char;
                    // Angle brackets are escaped so that loadFile does not read them as tags; '&'
                    // itself is written as is.
                    if (ch == '<')
                    {
                        sb.Append("&lt;");
                    }
                    else if (ch == '>')
                    {
                        sb.Append("&rt;");
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }
                else
                {
                    // Write Image
                    string base64 = img.CastToBase64(true);
                    sb.Append($"<image data=\"{base64}\">");
                }
            }

            // File.CreateText creates or overwrites the file at path and writes UTF-8.
            using (StreamWriter sw = File.CreateText(path))
            {
                sw.Write(sb.ToString());
            }

            // The flag is cleared only after the write completes, and then dataSaved is broadcast.
            isModified = false;

            BroadcastEvent("dataSaved", "");
        }

        /// <summary>
        /// Every formatting method below follows this pattern. With a selection, each non-image
        /// cell in [selectionStart, selectionEnd) is replaced, the range is compared before and
        /// after, a "change" memento is pushed only if it differs, then textChanged is broadcast
        /// and the range is reselected. Without a selection, only the typing-style fields and font
        /// are updated.
        /// </summary>
        public void ChangeFontFamily(FontFamily fontFamily)
        {
            if (isTextSelected)
            {
                int start = selectionStart;
                int end = selectionEnd;
                // Records whether the cursor sits at or after the selection end; it is stored in
                // the memento along with the range and both snapshots.
                bool trailing = cursorIndex >= end;
                int n = end - start;
                // This snapshot is taken before the loop and compared with the one taken after it.
                Cell[] oldCells = GetCells(start, n);

                for (int i = start; i < end; i++)
                {
                    Cell oldCell = cells[i];
                    // Image cells keep their state; only text cells are restyled.
                    if(oldCell.Image == null)
                    {
                        // Cells are rebuilt with a freshly resolved Font rather than edited in
                        // place, so each cell's Font always matches its family, size and flags.
                        Font font = resolveFont(fontFamily, oldCell.FontSize, oldCell.IsBold, oldCell.IsItalic, oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, fontFamily, oldCell.FontSize, oldCell.IsBold, oldCell.IsItalic, oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }
                Cell[] newCells = GetCells(start, n);
                // Picking the family the selection already has pushes no memento, but textChanged
                // is still broadcast and the range reselected.
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento = new TextMemento("change", start, start, end, trailing, oldCells, newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(start, end);
            }
            else
            {
                // With nothing selected, the typing family and its resolved font are updated
                // together so that they stay consistent.
                this.fontFamily = fontFamily;
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        public void ChangeFontSize(int fontSize)
        {
            if (isTextSelected)
            {
                int start = selectionStart;
                int end = selectionEnd;
                bool trailing = cursorIndex >= end;
                int n = end - start;
                Cell[] oldCells = GetCells(start, n);

                for (int i = start; i < end; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        // Same as the family change, except that the new size replaces each cell's
                        // size and the other attributes are kept.
                        Font font = resolveFont(oldCell.FontFamily, fontSize, oldCell.IsBold, oldCell.IsItalic, oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, fontSize, oldCell.IsBold, oldCell.IsItalic, oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }
                Cell[] newCells = GetCells(start, n);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento = new TextMemento("change", start, start, end, trailing, oldCells, newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(start, end);
            }
            else
            {
                // The parameter shadows the field, so this.fontSize is needed to update the typing
                // size.
                this.fontSize = fontSize;
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        public void IncreaseFontSize(int inc)
        {
            if (isTextSelected)
            {
                int start = selectionStart;
                int end = selectionEnd;
                bool trailing = cursorIndex >= end;
                int n = end - start;
                Cell[] oldCells = GetCells(start, n);

                for (int i = start; i < end; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        // Each cell grows independently and is capped at 72: a cell at 70 with inc
                        // 4 becomes 72, and one at 12 becomes 16.
                        int fontSize = Math.Min(oldCell.FontSize + inc, 72);
                        Font font = resolveFont(oldCell.FontFamily, fontSize, oldCell.IsBold, oldCell.IsItalic, oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, fontSize, oldCell.IsBold, oldCell.IsItalic, oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }
                Cell[] newCells = GetCells(start, n);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento = new TextMemento("change", start, start, end, trailing, oldCells, newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(start, end);
            }
            else
            {
                // The typing size follows the same cap of 72.
                fontSize = Math.Min(fontSize + inc, 72);
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        public void DecreaseFontSize(int dec)
        {
            if (isTextSelected)
            {
                int start = selectionStart;
                int end = selectionEnd;
                bool trailing = cursorIndex >= end;
                int n = end - start;
                Cell[] oldCells = GetCells(start, n);

                for (int i = start; i < end; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        // Each cell shrinks independently with a floor of 8: 10 minus 4 gives 8,
                        // and 9 minus 4 also gives 8.
                        int fontSize = Math.Max(oldCell.FontSize - dec, 8);
                        Font font = resolveFont(oldCell.FontFamily, fontSize, oldCell.IsBold, oldCell.IsItalic, oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, fontSize, oldCell.IsBold, oldCell.IsItalic, oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }
                Cell[] newCells = GetCells(start, n);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento = new TextMemento("change", start, start, end, trailing, oldCells, newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(start, end);
            }
            else
            {
                // The typing size follows the same floor of 8.
                fontSize = Math.Max(fontSize - dec, 8);
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        public void ChangeBold()
        {
            if (isTextSelected)
            {
                int start = selectionStart;
                int end = selectionEnd;
                bool trailing = cursorIndex >= end;
                int n = end - start;
                Cell[] oldCells = GetCells(start, n);

                // The new value is the inverse of the first selected cell's flag and is applied to
                // the whole range. If the first cell is bold and the rest are plain, the range
                // ends up plain. If the first cell is an image, its own IsBold is still what is
                // read.
                bool val = !cells[start].IsBold;

                for (int i = start; i < end; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        Font font = resolveFont(oldCell.FontFamily, oldCell.FontSize, val, oldCell.IsItalic, oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, oldCell.FontSize, val, oldCell.IsItalic, oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }
                Cell[] newCells = GetCells(start, n);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento = new TextMemento("change", start, start, end, trailing, oldCells, newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(start, end);
            }
            else
            {
                // Without a selection, bold is simply toggled for typing and the font is resolved
                // again.
                isBold = !isBold;
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        public void ChangeItalic()
        {
            if (isTextSelected)
            {
                int start = selectionStart;
                int end = selectionEnd;
                bool trailing = cursorIndex >= end;
                int n = end - start;
                Cell[] oldCells = GetCells(start, n);

                // As with bold, the first selected cell decides the italic value applied to the
                // whole range.
                bool val = !cells[start].IsItalic;

                for (int i = start; i < end; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        Font font = resolveFont(oldCell.FontFamily, oldCell.FontSize, oldCell.IsBold, val, oldCell.IsUnderline);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, oldCell.FontSize, oldCell.IsBold, val, oldCell.IsUnderline, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }
                Cell[] newCells = GetCells(start, n);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento = new TextMemento("change", start, start, end, trailing, oldCells, newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(start, end);
            }
            else
            {
                isItalic = !isItalic;
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        public void ChangeUnderline()
        {
            if (isTextSelected)
            {
                int start = selectionStart;
                int end = selectionEnd;
                bool trailing = cursorIndex >= end;
                int n = end - start;
                Cell[] oldCells = GetCells(start, n);

                // As with bold, the first selected cell decides the underline value applied to the
                // whole range.
                bool val = !cells[start].IsUnderline;

                for (int i = start; i < end; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        Font font = resolveFont(oldCell.FontFamily, oldCell.FontSize, oldCell.IsBold, oldCell.IsItalic, val);
                        Cell newCell = new Cell(oldCell.Char, oldCell.FontFamily, oldCell.FontSize, oldCell.IsBold, oldCell.IsItalic, val, font, oldCell.Ink, oldCell.Paper);
                        cells[i] = newCell;
                    }
                }
                Cell[] newCells = GetCells(start, n);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento = new TextMemento("change", start, start, end, trailing, oldCells, newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(start, end);
            }
            else
            {
                isUnderline = !isUnderline;
                font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            }
        }

        /// <summary>
        /// Only ink is changed; paper is never set here.
        /// </summary>
        public void ChangeColor(uint ink)
        {
            if (isTextSelected)
            {
                int start = selectionStart;
                int end = selectionEnd;
                bool trailing = cursorIndex >= end;
                int n = end - start;
                Cell[] oldCells = GetCells(start, n);

                for (int i = start; i < end; i++)
                {
                    Cell oldCell = cells[i];
                    if (oldCell.Image == null)
                    {
                        // Colour does not affect the font, so the cell's Ink is set and the cell
                        // is written back without resolving a font.
                        oldCell.Ink = ink;
                        cells[i] = oldCell;
                    }
                }
                Cell[] newCells = GetCells(start, n);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento = new TextMemento("change", start, start, end, trailing, oldCells, newCells);
                    undoManager.PushMemento(memento);
                }

                BroadcastEvent("textChanged", "");
                Select(start, end);
            }
            else
            {
                // Without a selection, only the typing ink field changes.
                this.ink = ink;
            }
        }

        protected override void shutdown()
        {
            // Nothing is added to the base shutdown.
            base.shutdown();
        }
    }
}
