/*
 * Keeps a grid of up to 256x256 tile cells that can be printed to, scrolled, edited from the
 * keyboard, saved to and loaded from a binary file, and drawn into a bitmap through a tileset.
 * Each cell's character, ink, highlight and attribute bits are held in four parallel row-major
 * arrays, and per-row link flags join screen rows into longer logical lines for the BASIC-style
 * editor. Drawing calls only change the arrays and set isModified; Sync later turns that flag, the
 * blink phase and the cursor state into a redraw of the pixel bitmap and of a one-pixel-per-cell
 * highlight bitmap. Line input is a state machine: an Input call starts it and puts the process in
 * the Waiting state, onKeyDown and onKeyPress edit the text, Enter sets the Submit state, and the
 * next Input call sets the process running again.
 */
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;
using BrivoZo.Exec;
using System;
using System.IO;
using System.Windows.Forms;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A Document holding a text screen. The C# constructor does nothing, so one of the Constructor
    /// overloads, create, createFile or loadFile must run before any drawing call; until then the
    /// cell arrays are null and the tileset may be missing.
    /// </summary>
    public class Textmap : Document
    {
        /// <summary>
        /// Text edits only the input buffer between cursorStart and the end of the typed text.
        /// BASIC edits the screen cells directly and reads the whole logical line back on Enter.
        /// Only InputBasicLine switches to BASIC, and its Submit branch, ResetInputState and
        /// dispose switch back to Text.
        /// </summary>
        public enum EditMode { None, Text, BASIC };

        public const int ZONE = 8;

        protected EditMode editMode;
        /// <summary>
        /// tileWidth and tileHeight are the tile size in pixels, width and height the pixel size of
        /// the whole map (columns * tileWidth by rows * tileHeight), and size the cell count
        /// columns * rows, which is also the length of every per-cell array.
        /// </summary>
        protected int tileWidth, tileHeight, width, height, columns, rows, size;
        /// <summary>
        /// The current pen. Print copies ink, highlight and attributes into every cell it writes,
        /// and Fill copies them into every cell, so a change only affects text written afterwards.
        /// </summary>
        protected uint ink, highlight;
        protected int attributes;
        protected bool autoScroll;
        /// <summary>
        /// Pixel offset set by Shift, kept within 0..width-1 and 0..height-1, and saved in the
        /// file. Nothing in this class reads it when drawing.
        /// </summary>
        protected int scx, scy;
        /// <summary>
        /// Holds a TextmapCursor value. Sync uses it to decide whether the cursor is visible, and
        /// refreshBitmap draws the cursor only while it is greater than zero.
        /// </summary>
        protected int cursorShow;
        protected bool cursorBlink;
        protected uint cursorColor;
        protected int cursorX, cursorY;
        /// <summary>
        /// Sync computes isCursorVisible. lastCursorVisible is its value from the previous Sync,
        /// and comparing the two lets a change of visibility trigger a redraw on the next blink
        /// edge.
        /// </summary>
        protected bool isCursorVisible, lastCursorVisible;
        /// <summary>
        /// Holds a TextState value (Outside, Input or Submit) that drives the Input methods and
        /// gates the key handlers.
        /// </summary>
        protected int state;
        protected bool cursorInsertMode;
        protected bool numberMode;
        /// <summary>
        /// Column where the current input began. In Text mode the buffer index of the cursor is
        /// always cursorX - cursorStart; for example, with input started at column 10 and the
        /// cursor at column 13, keys act on inputBuffer[3].
        /// </summary>
        protected int cursorStart;
        protected int inputBufferLength;
        protected string inputBuffer;
        /// <summary>
        /// Set to columns - cursorStart when input starts, so typed text cannot run past the right
        /// edge of the row; for example, input starting at column 30 of 40 allows 10 characters.
        /// </summary>
        protected int maximumInputBufferLength;
        protected string defaultInputBuffer;
        /// <summary>
        /// Set by refreshBitmap when any drawn cell has the Blink attribute. Sync then redraws on
        /// every change of blink phase even while the cursor is hidden.
        /// </summary>
        protected bool isAnyTileBlinking;
        /// <summary>
        /// blink is the current half of the blink cycle, computed from process.Clock. lastBlink is
        /// the phase that was last drawn, so a redraw happens only when the phase flips.
        /// </summary>
        protected bool blink, lastBlink;
        /// <summary>
        /// The four arrays hold one entry per cell at index y * columns + x; for example, cell (5,
        /// 2) in a 40-column map is index 85. Every routine that moves cells moves all four
        /// together so a character keeps its colours and attributes.
        /// </summary>
        protected int[] screenData;
        protected uint[] colorData;
        protected uint[] highlightData;
        protected int[] attributeData;
        /// <summary>
        /// One flag per row. True means the row continues into the row below as one logical line.
        /// The BASIC editor and backspace in Print walk these flags up and down to find the first
        /// and last row of the line under the cursor.
        /// </summary>
        protected bool[] logicalLine;
        /// <summary>
        /// Character code used for empty cells when clearing, scrolling and filling, and trimmed
        /// from the end of BASIC input on Enter.
        /// </summary>
        protected char spaceTile = ' ';
        /// <summary>
        /// bitmap holds the rendered pixels, width by height. background has one pixel per cell,
        /// columns by rows, and holds the highlight colours copied by refreshBackground.
        /// </summary>
        protected Bitmap bitmap;
        protected Bitmap background;
        protected Tileset tileset;
        /// <summary>
        /// Drawing origin (x1, y1), far corner (x2, y2) and centre (cx, cy) of the bitmap, set by
        /// calcCoordinates. refreshBitmap starts drawing tiles at (x1, y1). The Roll and Scroll
        /// helpers take parameters with the same names, which hide these fields inside them.
        /// </summary>
        protected int x1, y1, x2, y2, cx, cy;
        /// <summary>
        /// Cleared by anything that needs the bitmaps redrawn. Sync redraws only when it is false
        /// and then sets it to true.
        /// </summary>
        protected bool inSync;

        public int Width { get { return width; } }

        public int Height { get { return height; } }

        public int Columns { get { return columns; } }

        public int Rows { get { return rows; } }

        public uint Ink { get { return ink; } set { ink = value; } }

        public uint Highlight { get { return highlight; } set { highlight = value; } }

        /// <summary>
        /// True when the pen's Blink bit is set. The Bold and Underline properties below test their
        /// own bits of the same attributes mask.
        /// </summary>
        public bool IsBlink { get { return (attributes & (int)TextmapAttribute.Blink) != 0; } }

        public bool IsBold { get { return (attributes & (int)TextmapAttribute.Bold) != 0; } }

        public bool IsUnderline { get { return (attributes & (int)TextmapAttribute.Underline) != 0; } }

        public bool AutoScroll { get { return autoScroll; } set { autoScroll = value; } }

        public int SCX { get { return scx; } }

        public int SCY { get { return scy; } }

        public int CursorShow { get { return cursorShow; } set { cursorShow = value; } }

        public bool CursorBlink { get { return cursorBlink; } set { cursorBlink = value; } }

        public uint CursorColor { get { return cursorColor; } set { cursorColor = value; } }

        public int CursorX { get { return cursorX; } }

        public int CursorY { get { return cursorY; } }

        public int State { get { return state; } }

        public bool CursorInsertMode { get { return cursorInsertMode; } }

        /// <summary>
        /// Text typed so far. In Text mode it is kept in step with each key; in BASIC mode it is
        /// filled only when Enter reads the logical line back from the screen.
        /// </summary>
        public string InputBuffer { get { return inputBuffer; } }

        /// <summary>
        /// Text shown as an editable starting value by the next InputLine, InputBasicLine or
        /// InputNumber call, which cuts it to the room left on the row and then empties it, so it
        /// applies to one input only.
        /// </summary>
        public string DefaultInputBuffer { set { defaultInputBuffer = value; } }

        /// <summary>
        /// These return the live arrays, not copies. Writes through them do not set isModified, so
        /// Sync will not redraw for them alone.
        /// </summary>
        public int[] ScreenData { get { return screenData; } }

        public uint[] ColorData { get { return colorData; } }

        public uint[] HighlightData { get { return highlightData; } }

        public int[] AttributeData { get { return attributeData; } }

        public bool[] LogicalLine { get { return logicalLine; } }

        public Bitmap Bitmap { get { return bitmap; } }

        public Bitmap Background { get { return background; } }

        public Tileset Tileset { get { return tileset; } }

        /// <summary>
        /// Only passes sandbox and id to the base class; all field setup is done by the Constructor
        /// overloads.
        /// </summary>
        public Textmap(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        // Doc
        public override string Inspect()
        {
            // Reports the grid size in cells, not in pixels; a 40x25 map reads "Textmap
            // (Resolution: 40x25)".
            return $"Textmap (Resolution: {columns}x{rows})";
        }

        // M-Doc
        public void Constructor()
        {
            // Sets every field to its default but allocates no arrays, bitmap or tileset. The
            // other overloads and loadFile call this first and then build the real state.
            base.Constructor();
            dataType = DataType.Textmap;
            fileFilter = "Textmap files (*.lxm)|*.lxm";
            editMode = EditMode.Text;
            tileWidth = 0;
            tileHeight = 0;
            width = 0;
            height = 0;
            columns = 0;
            rows = 0;
            size = 0;
            ink = 0xffffffff;
            highlight = 0x00000000;
            attributes = (int)TextmapAttribute.None;
            scx = 0;
            scy = 0;
            autoScroll = true;
            cursorShow = (int)TextmapCursor.State;
            cursorBlink = true;
            cursorColor = 0xff00ffff;
            cursorX = 0;
            cursorY = 0;
            isCursorVisible = false;
            state = (int)TextState.Outside;
            numberMode = false;
            cursorStart = 0;
            inputBufferLength = 0;
            inputBuffer = "";
            maximumInputBufferLength = 0;
            defaultInputBuffer = "";
            isAnyTileBlinking = false;
            // Blink phase: Clock / 1000 taken modulo 1000 and compared with 500. For example,
            // Clock 1,750,000 gives 1750, then 750, so blink is true; Clock 1,250,000 gives 250,
            // so it is false.
            blink = process.Clock / 1000 % 1000 >= 500;
            lastBlink = false;
            screenData = null;
            colorData = null;
            highlightData = null;
            attributeData = null;
            logicalLine = null;
            spaceTile = ' ';
        }

        // M-Textmap
        // Textmap(columns, rows, tileset)
        public void Constructor(int columns, int rows, Tileset tileset)
        {
            // A null tileset or a size outside 1..256 raises an error and returns before
            // Constructor() runs, leaving the object in whatever state it had.
            if (tileset == null)
            {
                RaiseError(ErrorCode.NullObject);

                return;
            }

            if (columns < 1 || columns > 256 || rows < 1 || rows > 256)
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            // Constructor() runs only after validation, so a rejected call changes no field.
            Constructor();
            dataType = DataType.Textmap;
            fileFilter = "Textmap files (*.lxm)|*.lxm";
            editMode = EditMode.Text;
            // Keeps a pool copy, not the caller's tileset. shutdown and SetTileset free this copy,
            // and the caller keeps ownership of the one it passed in.
            this.tileset = sandbox.ObjectPool.Copy(tileset) as Tileset;
            tileWidth = tileset.TileWidth;
            tileHeight = tileset.TileHeight;
            // Pixel size follows tile size; for example, 40 columns and 25 rows of 8x8 tiles give
            // a 320x200 bitmap and 1000 cells.
            width = columns * tileWidth;
            height = rows * tileHeight;
            this.columns = columns;
            this.rows = rows;
            size = columns * rows;
            ink = 0xffffffff;
            highlight = 0x00000000;
            attributes = (int)TextmapAttribute.None;
            scx = 0;
            scy = 0;
            autoScroll = true;
            cursorShow = (int)TextmapCursor.State;
            cursorBlink = true;
            cursorColor = 0xff00ffff;
            cursorX = 0;
            cursorY = 0;
            isCursorVisible = false;
            state = (int)TextState.Outside;
            numberMode = false;
            cursorStart = 0;
            inputBufferLength = 0;
            inputBuffer = "";
            maximumInputBufferLength = 0;
            defaultInputBuffer = "";
            isAnyTileBlinking = false;
            blink = process.Clock / 1000 % 1000 >= 500;
            lastBlink = false;
            screenData = new int[size];
            colorData = new uint[size];
            highlightData = new uint[size];
            attributeData = new int[size];
            logicalLine = new bool[rows];
            spaceTile = ' ';

            // New cells start blank: the space tile, ink 0xffffffff, no highlight, no attributes
            // and no row links.
            screenData.Fill(spaceTile);
            colorData.Fill(0xffffffff);
            highlightData.Fill(0x00000000u);
            attributeData.Fill((int)TextmapAttribute.None);
            logicalLine.Fill(false);
            // alloc builds the bitmaps at the size just computed and clears inSync, so the first
            // Sync draws everything.
            alloc();
            isModified = true;
        }

        // M-Textmap
        // Textmap(path)
        public void Constructor(string path)
        {
            // The file has no tileset, so loadFile falls back to the default tileset after reading
            // the cell data.
            Constructor();
            dataType = DataType.Textmap;
            fileFilter = "Textmap files (*.lxm)|*.lxm";
            loadFile(path);
        }

        /// <summary>
        /// Default setup used by create and createFile: the tileset from LoadC64Tileset and an
        /// 80x50 grid. initTileset runs first while columns and rows are still 0 and no bitmap
        /// exists, so SetTileset skips alloc; the sizes are then set here and alloc runs once at
        /// the end.
        /// </summary>
        private void init()
        {
            editMode = EditMode.Text;
            initTileset();
            tileWidth = tileset.TileWidth;
            tileHeight = tileset.TileHeight;
            columns = 80;
            rows = 50;
            width = columns * tileWidth;
            height = rows * tileHeight;
            size = columns * rows;
            ink = 0xffffffff;
            highlight = 0x00000000;
            attributes = (int)TextmapAttribute.None;
            autoScroll = true;
            scx = 0;
            scy = 0;
            screenData = new int[size];
            colorData = new uint[size];
            highlightData = new uint[size];
            attributeData = new int[size];
            logicalLine = new bool[rows];
            spaceTile = ' ';

            screenData.Fill(spaceTile);
            colorData.Fill(0xffffffff);
            highlightData.Fill(0x00000000u);
            attributeData.Fill((int)TextmapAttribute.None);
            logicalLine.Fill(false);
            alloc();
            isModified = true;
        }

        private void initTileset()
        {
            // The loaded tileset is only a template: SetTileset keeps its own pool copy, and the
            // loaded one is freed right after.
            var tileset = sandbox.ResourceManager.LoadC64Tileset(thisId);
            SetTileset(tileset);
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
        }

        protected override void create()
        {
            // Makes an unnamed in-memory map with the 80x50 defaults; isModified marks it as
            // unsaved.
            initFileStructure();
            init();
            isModified = true;
        }

        /// <summary>
        /// Sets up the default map and writes it to the resolved path at once, so the file exists
        /// right after creation.
        /// </summary>
        protected override void createFile(string path)
        {
            var fullPath = process.FileManager.GetFullPath(path);
            initFileStructure(fullPath);
            init();
            saveFile();
        }

        protected override void loadFile(string path)
        {
            // FindMedia returns an empty string when the file cannot be found; that case raises
            // FileNotFound with the file name alone.
            var fullPath = process.FileManager.FindMedia(path);

            if (fullPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, Path.GetFileName(path));

                return;
            }

            initFileStructure(fullPath);

            using (var br = new BinaryReader(File.OpenRead(fullPath)))
            {
                // Fields are read in exactly the order saveFile writes them. Adding, removing or
                // reordering a field in either method without the other makes older files misread.
                tileWidth = Reader.ReadInt(br);
                tileHeight = Reader.ReadInt(br);
                width = Reader.ReadInt(br);
                height = Reader.ReadInt(br);
                columns = Reader.ReadInt(br);
                rows = Reader.ReadInt(br);
                size = Reader.ReadInt(br);
                ink = Reader.ReadUInt(br);
                highlight = Reader.ReadUInt(br);
                attributes = Reader.ReadInt(br);
                autoScroll = Reader.ReadBool(br);
                scx = Reader.ReadInt(br);
                scy = Reader.ReadInt(br);
                cursorShow = Reader.ReadInt(br);
                cursorColor = Reader.ReadUInt(br);
                cursorX = Reader.ReadInt(br);
                cursorY = Reader.ReadInt(br);
                screenData = Reader.ReadIntArray(br);
                colorData = Reader.ReadUIntArray(br);
                highlightData = Reader.ReadUIntArray(br);
                attributeData = Reader.ReadIntArray(br);
                logicalLine = Reader.ReadBoolArray(br);
            }

            // Arrays and cursor read from the file must agree with each other before anything uses
            // them. A mismatch raises IllegalQuantity and returns before alloc, so no bitmap is
            // built for the bad data.
            if (!isLoadedLayoutValid())
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            // The file holds no tileset, so the default one is loaded if the map has none.
            // SetTileset then works out tileWidth, tileHeight, width and height from that tileset,
            // replacing the values read from the file.
            if (tileset == null)
            {
                initTileset();
            }

            alloc();
            isModified = false;
        }

        /// <summary>
        /// Applies the same limits as Constructor(columns, rows, tileset): 1..256 columns and rows,
        /// size equal to columns * rows, each cell array exactly size long, one link flag per row,
        /// and the cursor inside the grid.
        /// </summary>
        private bool isLoadedLayoutValid()
        {
            if (columns < 1 || columns > 256 || rows < 1 || rows > 256 || size != columns * rows)
            {
                return false;
            }

            if (screenData == null || screenData.Length != size ||
                colorData == null || colorData.Length != size ||
                highlightData == null || highlightData.Length != size ||
                attributeData == null || attributeData.Length != size ||
                logicalLine == null || logicalLine.Length != rows)
            {
                return false;
            }

            return cursorX >= 0 && cursorX < columns && cursorY >= 0 && cursorY < rows;
        }

        protected override void saveFile()
        {
            // Writes to the Document's current path. The field order must match loadFile. The
            // tileset, cursorBlink and the input state are not written, so a loaded map gets them
            // from Constructor() and initTileset.
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                Writer.Write(bw, tileWidth);
                Writer.Write(bw, tileHeight);
                Writer.Write(bw, width);
                Writer.Write(bw, height);
                Writer.Write(bw, columns);
                Writer.Write(bw, rows);
                Writer.Write(bw, size);
                Writer.Write(bw, ink);
                Writer.Write(bw, highlight);
                Writer.Write(bw, attributes);
                Writer.Write(bw, autoScroll);
                Writer.Write(bw, scx);
                Writer.Write(bw, scy);
                Writer.Write(bw, cursorShow);
                Writer.Write(bw, cursorColor);
                Writer.Write(bw, cursorX);
                Writer.Write(bw, cursorY);
                Writer.Write(bw, screenData);
                Writer.Write(bw, colorData);
                Writer.Write(bw, highlightData);
                Writer.Write(bw, attributeData);
                Writer.Write(bw, logicalLine);
            }

            isModified = false;
            // Saving clears isModified, so Sync skips the redraw it would otherwise have done for
            // pending changes.
            BroadcastEvent("dataSaved", "");
        }

        /// <summary>
        /// The drawing area is the whole bitmap. The centre is rounded up, so a width of 640 gives
        /// x2 = 639 and cx = ceil(319.5) = 320.
        /// </summary>
        protected void calcCoordinates()
        {
            x1 = 0;
            y1 = 0;
            x2 = width - 1;
            y2 = height - 1;
            cx = (int)Math.Ceiling((x1 + x2) / 2.0);
            cy = (int)Math.Ceiling((y1 + y2) / 2.0);
        }

        /// <summary>
        /// Creates the bitmaps on first use, resizes them when the pixel size has changed (after
        /// SetTileset), and otherwise only clears them. Clearing inSync forces the next Sync to
        /// redraw into the fresh surfaces.
        /// </summary>
        protected void alloc()
        {
            if (bitmap == null)
            {
                bitmap = sandbox.ObjectFactory.NewBitmap(width, height, thisId);
                background = sandbox.ObjectFactory.NewBitmap(columns, rows, thisId);
                calcCoordinates();
            }
            else if ((width != bitmap.Width) || (height != bitmap.Height))
            {
                bitmap.Resize(width, height);
                background.Resize(columns, rows);
                calcCoordinates();
            }
            else
            {
                bitmap.Clear(0x00000000);
                background.Clear(0x00000000);
            }

            bitmap.Reset();
            bitmap.Blend();
            background.Reset();
            background.Write();
            inSync = false;
        }

        /// <summary>
        /// Resets the cells from start to end, both ends included, to blank with default colours.
        /// </summary>
        protected void fill(int start, int end)
        {
            for (var i = start; i <= end; i++)
            {
                screenData[i] = spaceTile;
                colorData[i] = 0xffffffff;
                highlightData[i] = 0x00000000;
                attributeData[i] = (int)TextmapAttribute.None;
            }

            isModified = true;
        }

        /// <summary>
        /// Copies cells start..end (inclusive) so they begin at dest, then blanks the one cell left
        /// behind. The copy direction is chosen so overlapping ranges are not overwritten before
        /// being read. Shifting left, move(10, 19, 9) copies 10..19 into 9..18 and blanks 19.
        /// Shifting right, move(10, 18, 11) copies 18 down to 10 into 19 down to 11 and blanks 10.
        /// </summary>
        protected void move(int start, int end, int dest)
        {
            if (dest < start)
            {
                // dest is before the source, so copying forward reads each cell before it is
                // overwritten. After the loop dest is the cell just past the copied block, which
                // is the one left behind.
                for (var i = start; i <= end; i++)
                {
                    screenData[dest] = screenData[i];
                    colorData[dest] = colorData[i];
                    highlightData[dest] = highlightData[i];
                    attributeData[dest] = attributeData[i];
                    dest++;
                }
            }
            else
            {
                // dest is at or after the source, so copying runs backward from the end. After the
                // loop dest is one cell before the original dest, which is the gap left behind.
                dest += (end - start);

                for (var i = end; i >= start; i--)
                {
                    screenData[dest] = screenData[i];
                    colorData[dest] = colorData[i];
                    highlightData[dest] = highlightData[i];
                    attributeData[dest] = attributeData[i];
                    dest--;
                }
            }

            screenData[dest] = spaceTile;
            colorData[dest] = 0xffffffff;
            highlightData[dest] = 0x00000000;
            attributeData[dest] = (int)TextmapAttribute.None;
            isModified = true;
        }

        /// <summary>
        /// Rotates each column x1..x2 down one row inside rows y1..y2: the bottom cell is saved,
        /// every other cell moves down, and the saved cell goes to the top. A column holding A, B,
        /// C becomes C, A, B. Row links are not touched.
        /// </summary>
        protected void rollDown(int x1, int y1, int x2, int y2)
        {
            for (var i = x1; i <= x2; i++)
            {
                var start = (y2 - 1) * columns + i;
                var dest = y2 * columns + i;
                var s = screenData[dest];
                var c = colorData[dest];
                var h = highlightData[dest];
                var a = attributeData[dest];

                for (var j = y2; j >= y1 + 1; j--)
                {
                    screenData[dest] = screenData[start];
                    colorData[dest] = colorData[start];
                    highlightData[dest] = highlightData[start];
                    attributeData[dest] = attributeData[start];
                    start -= columns;
                    dest -= columns;
                }

                screenData[dest] = s;
                colorData[dest] = c;
                highlightData[dest] = h;
                attributeData[dest] = a;
            }

            isModified = true;
        }

        /// <summary>
        /// Rotates each row y1..y2 left one cell inside columns x1..x2. The leftmost cell is saved
        /// and wraps to x2, so A B C D becomes B C D A.
        /// </summary>
        protected void rollLeft(int x1, int y1, int x2, int y2)
        {
            for (var j = y1; j <= y2; j++)
            {
                var start = j * columns + x1 + 1;
                var dest = j * columns + x1;
                var s = screenData[dest];
                var c = colorData[dest];
                var h = highlightData[dest];
                var a = attributeData[dest];

                for (var i = x1; i <= x2 - 1; i++)
                {
                    screenData[dest] = screenData[start];
                    colorData[dest] = colorData[start];
                    highlightData[dest] = highlightData[start];
                    attributeData[dest] = attributeData[start];
                    start++;
                    dest++;
                }

                screenData[dest] = s;
                colorData[dest] = c;
                highlightData[dest] = h;
                attributeData[dest] = a;
            }

            isModified = true;
        }

        /// <summary>
        /// Rotates each row y1..y2 right one cell inside columns x1..x2. The rightmost cell is
        /// saved and wraps to x1, so A B C D becomes D A B C.
        /// </summary>
        protected void rollRight(int x1, int y1, int x2, int y2)
        {
            for (var j = y1; j <= y2; j++)
            {
                var start = j * columns + x2 - 1;
                var dest = j * columns + x2;
                var s = screenData[dest];
                var c = colorData[dest];
                var h = highlightData[dest];
                var a = attributeData[dest];

                for (var i = x2; i >= x1 + 1; i--)
                {
                    screenData[dest] = screenData[start];
                    colorData[dest] = colorData[start];
                    highlightData[dest] = highlightData[start];
                    attributeData[dest] = attributeData[start];
                    start--;
                    dest--;
                }

                screenData[dest] = s;
                colorData[dest] = c;
                highlightData[dest] = h;
                attributeData[dest] = a;
            }

            isModified = true;
        }

        /// <summary>
        /// Rotates each column x1..x2 up one row inside rows y1..y2. The top cell is saved and
        /// wraps to y2, so A, B, C becomes B, C, A.
        /// </summary>
        protected void rollUp(int x1, int y1, int x2, int y2)
        {
            for (var i = x1; i <= x2; i++)
            {
                var start = (y1 + 1) * columns + i;
                var dest = y1 * columns + i;
                var s = screenData[dest];
                var c = colorData[dest];
                var h = highlightData[dest];
                var a = attributeData[dest];

                for (var j = y1 + 1; j <= y2; j++)
                {
                    screenData[dest] = screenData[start];
                    colorData[dest] = colorData[start];
                    highlightData[dest] = highlightData[start];
                    attributeData[dest] = attributeData[start];
                    start += columns;
                    dest += columns;
                }

                screenData[dest] = s;
                colorData[dest] = c;
                highlightData[dest] = h;
                attributeData[dest] = a;
            }

            isModified = true;
        }

        /// <summary>
        /// Like rollDown, but the top cell of the region is blanked instead of receiving the bottom
        /// cell, so the bottom row's content is lost. Row links are not touched.
        /// </summary>
        protected void scrollDown(int x1, int y1, int x2, int y2)
        {
            for (var i = x1; i <= x2; i++)
            {
                var start = (y2 - 1) * columns + i;
                var dest = y2 * columns + i;

                for (var j = y2; j >= y1 + 1; j--)
                {
                    screenData[dest] = screenData[start];
                    colorData[dest] = colorData[start];
                    highlightData[dest] = highlightData[start];
                    attributeData[dest] = attributeData[start];
                    start -= columns;
                    dest -= columns;
                }

                screenData[dest] = spaceTile;
                colorData[dest] = 0xffffffff;
                highlightData[dest] = 0x00000000;
                attributeData[dest] = (int)TextmapAttribute.None;
            }

            isModified = true;
        }

        /// <summary>
        /// Like rollLeft, but the cell at x2 is blanked, so the content at x1 is lost.
        /// </summary>
        protected void scrollLeft(int x1, int y1, int x2, int y2)
        {
            for (var j = y1; j <= y2; j++)
            {
                var start = j * columns + x1 + 1;
                var dest = j * columns + x1;

                for (var i = x1; i <= x2 - 1; i++)
                {
                    screenData[dest] = screenData[start];
                    colorData[dest] = colorData[start];
                    highlightData[dest] = highlightData[start];
                    attributeData[dest] = attributeData[start];
                    start++;
                    dest++;
                }

                screenData[dest] = spaceTile;
                colorData[dest] = 0xffffffff;
                highlightData[dest] = 0x00000000;
                attributeData[dest] = (int)TextmapAttribute.None;
            }

            isModified = true;
        }

        /// <summary>
        /// Like rollRight, but the cell at x1 is blanked, so the content at x2 is lost.
        /// </summary>
        protected void scrollRight(int x1, int y1, int x2, int y2)
        {
            for (var j = y1; j <= y2; j++)
            {
                var start = j * columns + x2 - 1;
                var dest = j * columns + x2;

                for (var i = x2; i >= x1 + 1; i--)
                {
                    screenData[dest] = screenData[start];
                    colorData[dest] = colorData[start];
                    highlightData[dest] = highlightData[start];
                    attributeData[dest] = attributeData[start];
                    start--;
                    dest--;
                }

                screenData[dest] = spaceTile;
                colorData[dest] = 0xffffffff;
                highlightData[dest] = 0x00000000;
                attributeData[dest] = (int)TextmapAttribute.None;
            }

            isModified = true;
        }

        /// <summary>
        /// Like rollUp, but the bottom cell of the region is blanked, so the top row's content is
        /// lost. This region form leaves logicalLine alone.
        /// </summary>
        protected void scrollUp(int x1, int y1, int x2, int y2)
        {
            for (var i = x1; i <= x2; i++)
            {
                var start = (y1 + 1) * columns + i;
                var dest = y1 * columns + i;

                for (var j = y1 + 1; j <= y2; j++)
                {
                    screenData[dest] = screenData[start];
                    colorData[dest] = colorData[start];
                    highlightData[dest] = highlightData[start];
                    attributeData[dest] = attributeData[start];
                    start += columns;
                    dest += columns;
                }

                screenData[dest] = spaceTile;
                colorData[dest] = 0xffffffff;
                highlightData[dest] = 0x00000000;
                attributeData[dest] = (int)TextmapAttribute.None;
            }

            isModified = true;
        }

        /// <summary>
        /// Whole-screen scroll used by line feeds and the BASIC editor. Unlike the region form, it
        /// also shifts the row links up one row and clears the bottom row's link, so logical lines
        /// stay joined to the rows they moved with.
        /// </summary>
        protected void scrollUp()
        {
            for (var i = 0; i < size - columns; i++)
            {
                screenData[i] = screenData[i + columns];
                colorData[i] = colorData[i + columns];
                highlightData[i] = highlightData[i + columns];
                attributeData[i] = attributeData[i + columns];
            }

            for (var i = size - columns; i < size; i++)
            {
                screenData[i] = spaceTile;
                colorData[i] = 0xffffffff;
                highlightData[i] = 0x00000000;
                attributeData[i] = (int)TextmapAttribute.None;
            }

            for (var i = 0; i < rows - 1; i++)
            {
                logicalLine[i] = logicalLine[i + 1];
            }

            logicalLine[rows - 1] = false;
            isModified = true;
        }

        // M-Any
        public void Blink(bool blink)
        {
            // Changes only the pen; cells already on screen keep their attributes. Bold and
            // Underline below work the same way.
            if (blink)
            {
                attributes |= (int)TextmapAttribute.Blink;
            }
            else
            {
                attributes &= ~(int)TextmapAttribute.Blink;
            }
        }

        // M-Any
        public void Bold(bool bold)
        {
            if (bold)
            {
                attributes |= (int)TextmapAttribute.Bold;
            }
            else
            {
                attributes &= ~(int)TextmapAttribute.Bold;
            }
        }

        // M-Textmap
        public void Center(string text)
        {
            // Text wider than the row is refused with Denied.
            if (text.Length > columns)
            {
                RaiseError(ErrorCode.Denied);

                return;
            }

            // The caller's autoScroll is saved and switched off while printing, so text that ends
            // exactly at the right edge of the bottom row does not scroll the screen. Only cursorX
            // is set, to (columns - length) / 2; for example, 11 characters in 40 columns start at
            // column 14. The row does not change.
            var autoScroll = this.autoScroll;
            var tab = (columns - text.Length) / 2;
            cursorX = tab;
            this.autoScroll = false;
            Print(text);
            this.autoScroll = autoScroll;
        }

        // M-Textmap
        public void Center(string text, uint highlight)
        {
            if (text.Length > columns)
            {
                RaiseError(ErrorCode.Denied);

                return;
            }

            // ClearLine resets only the characters, so old colours on the row stay until
            // HighlightLine sets a highlight across the row where the cursor is after printing.
            ClearLine(cursorY);
            Center(text);
            HighlightLine(cursorY, highlight);
        }

        // M-Textmap
        public void Clear()
        {
            // Resets every cell and row link and homes the cursor. Unlike Fill, it uses the
            // default colours, not the current pen.
            screenData.Fill(spaceTile);
            colorData.Fill(0xffffffff);
            highlightData.Fill(0x00000000u);
            attributeData.Fill((int)TextmapAttribute.None);
            logicalLine.Fill(false);
            cursorX = 0;
            cursorY = 0;
            isModified = true;
        }

        // M-Textmap
        public void ClearLine(int row)
        {
            // Only the characters of the row are blanked; ink, highlight and attributes stay. The
            // row must be in 0..rows-1, since it is used directly as an array offset. FillLine,
            // InkLine and HighlightLine below take their row the same way and each change a single
            // array.
            var offset = row * columns;
            var end = offset + columns;

            for (var i = offset; i < end; i++)
            {
                screenData[i] = spaceTile;
            }

            isModified = true;
        }

        // M-Textmap
        public void Fill(int ch)
        {
            // The tile code must exist in the tileset. Every cell gets the current ink, highlight
            // and attributes, row links are cleared, and the cursor does not move.
            if ((ch < 0) || (ch >= tileset.MaxTileCount))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            screenData.Fill(ch);
            colorData.Fill(ink);
            highlightData.Fill(highlight);
            attributeData.Fill(attributes);
            logicalLine.Fill(false);
            isModified = true;
        }

        // M-Textmap
        public void FillLine(int row, int ch)
        {
            var offset = row * columns;
            var end = offset + columns;

            for (var i = offset; i < end; i++)
            {
                screenData[i] = ch;
            }

            isModified = true;
        }

        // M-Textmap
        public int GetChar(int x, int y)
        {
            // An out-of-range cell raises IllegalQuantity and returns 0, which cannot be told
            // apart from a real tile 0.
            if ((x < 0) || (x >= columns) || (y < 0) || (y >= rows))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return 0;
            }

            var offset = y * columns + x;

            return screenData[offset];
        }

        // M-Textmap
        public void InkLine(int row, uint ink)
        {
            var offset = row * columns;
            var end = offset + columns;

            for (var i = offset; i < end; i++)
            {
                colorData[i] = ink;
            }

            isModified = true;
        }

        // M-Textmap
        public void HighlightLine(int row, uint highlight)
        {
            var offset = row * columns;
            var end = offset + columns;

            for (var i = offset; i < end; i++)
            {
                highlightData[i] = highlight;
            }

            isModified = true;
        }

        // M-Textmap
        public void Home()
        {
            cursorX = 0;
            cursorY = 0;
        }

        // M-Textmap
        public bool InputLine()
        {
            // Returns true while input is pending and false once the line has been submitted, so a
            // caller can call it repeatedly until it returns false. The first call (Outside) sets
            // up the buffer and puts the process in the Waiting state; calls during Input change
            // nothing; the call after Enter (Submit) returns to Outside and sets the process
            // running.
            switch (state)
            {
                // Outside
                case (int)TextState.Outside:
                    state = (int)TextState.Input;
                    numberMode = false;
                    cursorStart = cursorX;
                    // Room left on the row, also used to cut the default text; for example, input
                    // at column 30 of 40 allows 10 characters.
                    maximumInputBufferLength = columns - cursorX;

                    if (defaultInputBuffer.Length > maximumInputBufferLength)
                    {
                        defaultInputBuffer = defaultInputBuffer.Substring(0, maximumInputBufferLength);
                    }

                    inputBufferLength = defaultInputBuffer.Length;
                    inputBuffer = defaultInputBuffer;
                    defaultInputBuffer = "";

                    if (inputBufferLength != 0)
                    {
                        // The default text is printed at the cursor, which then sits after it,
                        // ready for further typing.
                        Print(inputBuffer);
                    }

                    // Taking focus routes key events here and lets refreshBitmap draw the cursor.
                    sandbox.Focus = this;
                    inSync = false;
                    process.SetState(ProcessState.Waiting);

                    return true;
                // Input
                case (int)TextState.Input:

                    return true;
                // Submit
                case (int)TextState.Submit:
                    state = (int)TextState.Outside;
                    isModified = true;
                    inSync = false;
                    process.SetState(ProcessState.Running);

                    return false;
                default:

                    return false;
            }
        }

        // M-Textmap
        public bool InputBasicLine()
        {
            // Same three-state flow as InputLine, but switches editMode to BASIC so key events go
            // to onKeyDownBasic and onKeyPressedBasic, which edit the screen directly. The Submit
            // branch sets Text again, and inputBuffer then holds the logical line read on Enter.
            switch (state)
            {
                // Outside
                case (int)TextState.Outside:
                    editMode = EditMode.BASIC;
                    state = (int)TextState.Input;
                    numberMode = false;
                    cursorStart = cursorX;
                    maximumInputBufferLength = columns - cursorX;

                    if (defaultInputBuffer.Length > maximumInputBufferLength)
                    {
                        defaultInputBuffer = defaultInputBuffer.Substring(0, maximumInputBufferLength);
                    }

                    inputBufferLength = defaultInputBuffer.Length;
                    inputBuffer = defaultInputBuffer;
                    defaultInputBuffer = "";

                    if (inputBufferLength != 0)
                    {
                        Print(inputBuffer);
                    }

                    sandbox.Focus = this;
                    inSync = false;
                    process.SetState(ProcessState.Waiting);

                    return true;
                // Input
                case (int)TextState.Input:

                    return true;
                // Submit
                case (int)TextState.Submit:
                    editMode = EditMode.Text;
                    state = (int)TextState.Outside;
                    isModified = true;
                    inSync = false;
                    process.SetState(ProcessState.Running);

                    return false;
                default:

                    return false;
            }
        }

        // M-Textmap
        public bool InputNumber()
        {
            // Same flow as InputLine, but with numberMode on, so onKeyPress accepts only digits, a
            // leading minus and a single decimal point.
            switch (state)
            {
                // Outside
                case (int)TextState.Outside:
                    state = (int)TextState.Input;
                    numberMode = true;
                    cursorStart = cursorX;
                    maximumInputBufferLength = columns - cursorX;

                    if (defaultInputBuffer.Length > maximumInputBufferLength)
                    {
                        defaultInputBuffer = defaultInputBuffer.Substring(0, maximumInputBufferLength);
                    }

                    inputBufferLength = defaultInputBuffer.Length;
                    inputBuffer = defaultInputBuffer;
                    defaultInputBuffer = "";

                    if (inputBufferLength != 0)
                    {
                        Print(inputBuffer);
                    }

                    sandbox.Focus = this;
                    inSync = false;
                    process.SetState(ProcessState.Waiting);

                    return true;
                // Input
                case (int)TextState.Input:

                    return true;
                // Submit
                case (int)TextState.Submit:
                    state = (int)TextState.Outside;
                    isModified = true;
                    inSync = false;
                    process.SetState(ProcessState.Running);

                    return false;
                default:
                    
                    return false;
            }
        }

        // M-Textmap
        public void Locate(int x, int y)
        {
            // Both coordinates are checked before either is set, so a bad call leaves the cursor
            // where it was. LocateX and LocateY below check only their own axis.
            if ((x < 0) || (x >= columns) || (y < 0) || (y >= rows))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            cursorX = x;
            cursorY = y;
        }

        // M-Textmap
        public void LocateX(int x)
        {
            if ((x < 0) || (x >= columns))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            cursorX = x;
        }

        // M-Textmap
        public void LocateY(int y)
        {
            if ((y < 0) || (y >= rows))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            cursorY = y;
        }

        // M-Textmap
        public void Print(char ch, bool logicalLines = false)
        {
            // Codes from space to 255 are written with the current pen and the cursor moves right.
            // Control characters are handled below, and any other code becomes a fixed placeholder
            // tile with default colours. After every character the cursor wraps when it passes the
            // last column.
            if ((ch >= ' ') && (ch <= 255))
            {
                var offset = cursorY * columns + cursorX;
                screenData[offset] = ch;
                colorData[offset] = ink;
                highlightData[offset] = highlight;
                attributeData[offset] = attributes;
                cursorX++;
            }
            else if (ch == '\b')
            {
                // Backspace works on the logical line holding the cursor. first walks up while the
                // row above links down to this one, last walks down while this row links onward;
                // a..b then covers every cell of the line. For example, with rows 3 and 4 joined
                // in 40 columns, a = 120 and b = 199.
                var dest = cursorY * columns + cursorX;
                var first = cursorY;

                while ((first > 0) && logicalLine[first - 1])
                {
                    first--;
                }

                var a = first * columns;
                var last = cursorY;

                while ((last < rows - 1) && logicalLine[last])
                {
                    last++;
                }

                var b = last * columns + columns - 1;

                // At the start of the logical line nothing happens. Otherwise the rest of the line
                // moves left over the cursor cell, its last cell is blanked, and the cursor steps
                // back, wrapping to the end of the row above.
                if (dest > a)
                {
                    move(dest, b, dest - 1);

                    if (cursorX > 0)
                    {
                        cursorX--;
                    }
                    else
                    {
                        cursorX = columns - 1;
                        cursorY--;
                    }
                }
            }
            else if (ch == '\t')
            {
                // Tab stops are every 8 columns: from column 3 the cursor moves 5 to column 8, and
                // from column 8 it moves to 16. A tab past the last column is caught by the wrap
                // check below.
                var tab = 8 - cursorX % 8;
                cursorX += tab;
            }
            else if (ch == '\n')
            {
                // Line feed moves down without changing the column. On the bottom row it scrolls
                // only when autoScroll is on; otherwise the cursor stays put.
                if (cursorY < rows - 1)
                {
                    cursorY++;
                }
                else if (autoScroll)
                {
                    scrollUp();
                }
            }
            else if (ch == '\r')
            {
                // Carriage return goes through PrintLine, which also resets the column to 0.
                PrintLine();
            }
            else
            {
                var offset = cursorY * columns + cursorX;
                screenData[offset] = 0x3f;
                colorData[offset] = 0xffffffff;
                highlightData[offset] = 0x00000000;
                attributeData[offset] = (int)TextmapAttribute.None;
                cursorX++;
            }

            // Passing the last column wraps to the next row. With logicalLines set, the row just
            // filled is first linked to the next, so the text counts as one logical line for
            // backspace and the BASIC editor.
            if (cursorX >= columns)
            {
                if (logicalLines)
                {
                    logicalLine[cursorY] = true;
                }

                PrintLine();
            }

            isModified = true;
        }

        // M-Textmap
        public void Print(string text, bool logicalLines = false)
        {
            // Each character goes through Print(char), so control codes, wrapping and scrolling
            // act as they would one by one.
            foreach (var ch in text)
            {
                Print(ch, logicalLines);
            }

            isModified = true;
        }

        // M-Textmap
        public void PrintLine(int? align, int? row, string text, uint? ink, uint? highlight)
        {
            // Prints text on a single row, then puts the cursor and autoScroll back as they were,
            // so it acts as a status-line writer that does not disturb normal printing. Text wider
            // than the row is refused with Denied.
            if (text.Length > columns)
            {
                RaiseError(ErrorCode.Denied);

                return;
            }

            var x = cursorX;
            var y = cursorY;
            var autoScroll = this.autoScroll;

            // Without a row the current cursor row is used; a given row must be in 0..rows-1.
            if (row.HasValue)
            {
                if ((row.Value < 0) || (row.Value >= rows))
                {
                    RaiseError(ErrorCode.IllegalQuantity);

                    return;
                }

                cursorY = row.Value;
            }

            ClearLine(cursorY);
            var line = cursorY;
            this.autoScroll = false;

            // A negative align starts at column 0, a positive one right-aligns and zero centres;
            // with no align the current column is used. For example, 8 characters in 40 columns
            // start at column 32 when right-aligned and 16 when centred.
            if (align.HasValue)
            {
                if (align.Value < 0)
                {
                    cursorX = 0;
                }
                else if (align.Value > 0)
                {
                    var tab = columns - text.Length;
                    cursorX = tab;
                }
                else
                {
                    var tab = (columns - text.Length) / 2;
                    cursorX = tab;
                }
            }

            Print(text);

            // Ink and highlight, when given, apply to the whole row, not only the printed
            // characters. line was saved before printing because Print may move the cursor to
            // another row.
            if (ink.HasValue)
            {
                InkLine(line, ink.Value);
            }

            if (highlight.HasValue)
            {
                HighlightLine(line, highlight.Value);
            }

            cursorX = x;
            cursorY = y;
            this.autoScroll = autoScroll;
        }

        // M-Textmap
        public void PrintLine()
        {
            // Moves to column 0 of the next row. On the bottom row it scrolls with autoScroll on;
            // with it off the cursor returns to column 0 of the same row, and later text
            // overwrites it.
            cursorX = 0;

            if (cursorY < rows - 1)
            {
                cursorY++;
            }
            else if (autoScroll)
            {
                scrollUp();
            }

            isModified = true;
        }

        // M-Textmap
        public void PrintLine(string text, bool logicalLines = false)
        {
            // Appending a carriage return lets the usual Print path handle the line end, including
            // the logical-line flag for wrapped rows.
            Print(text + "\r", logicalLines);
        }

        // M-Textmap
        // PrintTab(tab, false)
        // PrintTab(tabX, tabY)
        public void PrintTab(int tab, bool basic = false)
        {
            // Without basic, tab is an absolute column that must lie inside the row. With basic,
            // any value 0..255 is allowed: whole rows are skipped with PrintLine first, and the
            // cursor then only moves right. For example, with 40 columns, tab 90 ends two lines
            // and leaves tab 10.
            if (!basic)
            {
                if ((tab < 0) || (tab >= columns))
                {
                    RaiseError(ErrorCode.IllegalQuantity);

                    return;
                }

                cursorX = tab;
            }
            else
            {
                if ((tab < 0) || (tab > 255))
                {
                    RaiseError(ErrorCode.IllegalQuantity);

                    return;
                }

                while (tab >= columns)
                {
                    PrintLine();
                    tab -= columns;
                }

                if (cursorX < tab)
                {
                    cursorX = tab;
                }
            }
        }

        // M-Textmap
        public void PrintTab(int tabX, int tabY)
        {
            // Both values are checked before the cursor moves, so a bad call leaves it unchanged.
            if ((tabX < 0) || (tabX >= columns))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            if ((tabY < 0) || (tabY >= rows))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            cursorX = tabX;
            cursorY = tabY;
        }

        /// <summary>
        /// Returns to Outside without changing the process state, dropping any half-typed input, so
        /// the next Input call starts fresh. Does nothing when no input is active.
        /// </summary>
        public void ResetInputState()
        {
            if (state != (int)TextState.Outside)
            {
                editMode = EditMode.Text;
                state = (int)TextState.Outside;
                numberMode = false;
                cursorStart = cursorX;
                inputBufferLength = 0;
                inputBuffer = "";
                maximumInputBufferLength = columns - cursorX;
            }
        }

        // M-Textmap
        public void ResetCursor()
        {
            cursorShow = (int)TextmapCursor.State;
            cursorBlink = true;
            cursorColor = 0xff00ffff;
            // Setting lastCursorVisible to the opposite of isCursorVisible makes the
            // visibility-change test in Sync pass on its next call, so the reset cursor is redrawn
            // at the next blink edge.
            lastCursorVisible = !isCursorVisible;
        }

        // M-Textmap
        // Roll(direction, count)
        // Roll(direction, x1, y1, x2, y2, count)
        public void Roll(ScrollDirection direction, int count = 1)
        {
            // Covers the whole grid.
            Roll(direction, 0, 0, columns - 1, rows - 1, count);
        }

        // M-Textmap
        // Roll(direction, count)
        // Roll(direction, x1, y1, x2, y2, count)
        public void Roll(ScrollDirection direction, int x1, int y1, int x2, int y2, int count = 1)
        {
            // Corners are checked against the grid and may come in either order, since they are
            // swapped into ascending order below. count must be 0..255, and 0 moves nothing.
            if ((x1 < 0) || (x1 >= Columns) || (x2 < 0) || (x2 >= Columns))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            if ((y1 < 0) || (y1 >= Rows) || (y2 < 0) || (y2 >= Rows))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            if ((count < 0) || (count > 255))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            if (x1 > x2)
            {
                Util.Swap<int>(ref x1, ref x2);
            }

            if (y1 > y2)
            {
                Util.Swap<int>(ref y1, ref y2);
            }

            // Each pass shifts the region by one cell, so count passes shift it by count cells. An
            // unknown direction raises an error on the first pass, and a count of 0 never reaches
            // that check.
            while (count > 0)
            {
                switch (direction)
                {
                    // Up
                    case ScrollDirection.Up:
                        rollUp(x1, y1, x2, y2);

                        break;
                    // Down
                    case ScrollDirection.Down:
                        rollDown(x1, y1, x2, y2);

                        break;
                    // Left
                    case ScrollDirection.Left:
                        rollLeft(x1, y1, x2, y2);

                        break;
                    // Right
                    case ScrollDirection.Right:
                        rollRight(x1, y1, x2, y2);

                        break;
                    default:
                        RaiseError(ErrorCode.IllegalQuantity);

                        return;
                }

                count--;
            }
        }

        // M-Textmap
        // Scroll(direction, count)
        // Scroll(direction, x1, y1, x2, y2, count)
        public void Scroll(ScrollDirection direction, int count = 1)
        {
            // Covers the whole grid. Unlike the full-screen scrollUp(), the region helpers used
            // here leave row links where they are.
            Scroll(direction, 0, 0, columns - 1, rows - 1, count);
        }

        // M-Textmap
        // Scroll(direction, count)
        // Scroll(direction, x1, y1, x2, y2, count)
        public void Scroll(ScrollDirection direction, int x1, int y1, int x2, int y2, int count = 1)
        {
            // Same checks and corner swap as Roll. The difference is that cells leaving the region
            // are dropped and the cells opened up are blanked.
            if ((x1 < 0) || (x1 >= Columns) || (x2 < 0) || (x2 >= Columns))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            if ((y1 < 0) || (y1 >= Rows) || (y2 < 0) || (y2 >= Rows))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            if ((count < 0) || (count > 255))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            if (x1 > x2)
            {
                Util.Swap<int>(ref x1, ref x2);
            }

            if (y1 > y2)
            {
                Util.Swap<int>(ref y1, ref y2);
            }

            while (count > 0)
            {
                switch (direction)
                {
                    // Up
                    case ScrollDirection.Up:
                        scrollUp(x1, y1, x2, y2);

                        break;
                    // Down
                    case ScrollDirection.Down:
                        scrollDown(x1, y1, x2, y2);

                        break;
                    // Left
                    case ScrollDirection.Left:
                        scrollLeft(x1, y1, x2, y2);

                        break;
                    // Right
                    case ScrollDirection.Right:
                        scrollRight(x1, y1, x2, y2);

                        break;
                    default:
                        RaiseError(ErrorCode.IllegalQuantity);

                        return;
                }

                count--;
            }
        }

        // M-Textmap
        public void SetTileset(Tileset tileset)
        {
            // Passing the tileset already held does nothing. Otherwise the old pool copy is freed
            // and a copy of the new one is kept, and the pixel size is worked out again; for
            // example, 80 columns going from 8- to 16-pixel tiles grows width from 640 to 1280.
            // The bitmaps are resized only if they already exist; during first setup alloc runs
            // later.
            if (tileset == null)
            {
                RaiseError(ErrorCode.NullObject);

                return;
            }

            if (this.tileset != tileset)
            {
                sandbox.ObjectPool.Free(this.tileset);
                this.tileset = null;
                this.tileset = sandbox.ObjectPool.Copy(tileset) as Tileset;
                tileWidth = tileset.TileWidth;
                tileHeight = tileset.TileHeight;
                width = columns * tileWidth;
                height = rows * tileHeight;

                if (bitmap != null)
                {
                    alloc();
                }

                isModified = true;
            }
        }

        // M-Textmap
        public void Shift(int scx, int scy)
        {
            // Offsets must lie inside the bitmap's pixel size.
            if ((scx < 0) || (scx >= width) || (scy < 0) || (scy >= height))
            {
                RaiseError(ErrorCode.IllegalQuantity);

                return;
            }

            this.scx = scx;
            this.scy = scy;
        }

        // M-Any
        public void Underline(bool underline)
        {
            if (underline)
            {
                attributes |= (int)TextmapAttribute.Underline;
            }
            else
            {
                attributes &= ~(int)TextmapAttribute.Underline;
            }
        }

        // M-Textmap
        // WordWrap(text)
        // WordWrap(text, columns)
        public void WordWrap(string text)
        {
            WordWrap(text, columns);
        }

        // M-Textmap
        // WordWrap(text)
        // WordWrap(text, columns)
        public void WordWrap(string text, int columns)
        {
            // The columns parameter here only sets the wrap width passed to Util.WordWrap; the
            // map's own column count is unchanged. The result is printed by PrintLine, which also
            // ends the line.
            var parts = Util.WordWrap(text, columns);
            PrintLine(parts, false);
        }

        // M-Display
        public void Sync()
        {
            // Without a tileset image there is nothing to draw from, so the sync is skipped and
            // any pending isModified stays set.
            if (tileset.Image == null)
            {
                return;
            }

            // A tileset image that has changed is synced first, and the map is redrawn so it uses
            // the new glyphs.
            if (!tileset.Image.IsRefreshed)
            {
                inSync = false;
                tileset.Image.Sync();
            }

            if (isModified)
            {
                inSync = false;
                isModified = false;
            }

            // Blink phase, as in Constructor(): true in the upper half of each 1000-step cycle of
            // Clock / 1000.
            blink = process.Clock / 1000 % 1000 >= 500;

            // On blinks the cursor unless cursorBlink is off. State shows it only while input is
            // in progress. Off always hides it.
            switch (cursorShow)
            {
                case (int)TextmapCursor.Off:
                    isCursorVisible = false;

                    break;
                case (int)TextmapCursor.On:
                    isCursorVisible = !cursorBlink || blink;

                    break;
                case (int)TextmapCursor.State:
                    if (state == (int)TextState.Input)
                    {
                        isCursorVisible = !cursorBlink || blink;
                    }
                    else
                    {
                        isCursorVisible = false;
                    }

                    break;
            }

            // A blink-driven redraw happens only on a phase change, and only when the cursor's
            // visibility changed or a blinking cell is on screen, so a static screen is not
            // redrawn every call.
            if ((isCursorVisible != lastCursorVisible) || isAnyTileBlinking)
            {
                if (blink != lastBlink)
                {
                    inSync = false;
                    lastBlink = blink;
                }
            }

            lastCursorVisible = isCursorVisible;

            if (!inSync)
            {
                refreshBitmap();
                refreshBackground();
                inSync = true;
            }
        }

        /// <summary>
        /// background has one pixel per cell, so the highlight array is copied straight into its
        /// pixel data: cell index y * columns + x becomes pixel (x, y).
        /// </summary>
        protected void refreshBackground()
        {
            Array.Copy(highlightData, background.Data, size);
            background.IsModified = true;
            background.IsRefreshed = false;
        }

        /// <summary>
        /// Rebuilds the whole pixel bitmap from the cell arrays by copying each cell's tile glyph
        /// from the tileset texture, tinted with the cell's ink, and then draws the cursor on top.
        /// It recomputes isAnyTileBlinking for Sync.
        /// </summary>
        protected void refreshBitmap()
        {
            var t = bitmap.GLTexture;
            var ts = tileset.GLTileset;
            var textureData = ts.Texture.Data;
            var data = t.Data;
            var offset = 0;
            var dx = x1;
            var dy = y1;
            isAnyTileBlinking = false;

            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < columns; j++)
                {
                    var ch = screenData[offset];
                    var c = colorData[offset];
                    var h = highlightData[offset];
                    // Only the Blink, Bold and Underline bits are kept, so any other bit in the
                    // attribute value does not change which case below is taken.
                    var a = (TextmapAttribute)(attributeData[offset] & (int)(TextmapAttribute.Blink | TextmapAttribute.Bold | TextmapAttribute.Underline));
                    // The cell's code is mapped through the tileset before the tile is looked up.
                    // Tiles without a texture are skipped, and their pixels in the bitmap are left
                    // as they are.
                    ch = tileset.LookupChar(ch);
                    var tile = ts.Tiles[ch];

                    if (tile.Texture != null)
                    {
                        var blinkShow = true;
                        var attributeUnderline = false;

                        // Blink alone hides the glyph in the blink phase. When Blink is combined
                        // with Bold or Underline, the glyph stays and only the bold lightening or
                        // the underline blinks, shown while blink is false. Bold lightens the ink
                        // by half.
                        switch (a)
                        {
                            case TextmapAttribute.Blink:
                                if (blink)
                                {
                                    blinkShow = false;
                                }

                                isAnyTileBlinking = true;
                                break;
                            case TextmapAttribute.Bold:
                                c = Sprockets.Color.Lighten(c, 0.5f);
                                break;
                            case TextmapAttribute.Blink | TextmapAttribute.Bold:
                                if (!blink)
                                {
                                    c = Sprockets.Color.Lighten(c, 0.5f);
                                }

                                isAnyTileBlinking = true;
                                break;
                            case TextmapAttribute.Underline:
                                attributeUnderline = true;
                                break;
                            case TextmapAttribute.Blink | TextmapAttribute.Underline:
                                if (!blink)
                                {
                                    attributeUnderline = true;
                                }

                                isAnyTileBlinking = true;
                                break;
                            case TextmapAttribute.Bold | TextmapAttribute.Underline:
                                c = Sprockets.Color.Lighten(c, 0.5f);
                                attributeUnderline = true;
                                break;
                            case TextmapAttribute.Blink | TextmapAttribute.Bold | TextmapAttribute.Underline:
                                if (!blink)
                                {
                                    c = Sprockets.Color.Lighten(c, 0.5f);
                                    attributeUnderline = true;
                                }

                                isAnyTileBlinking = true;
                                break;
                            default:  // None
                                break;
                        }

                        // start and dest are the tile's top-left pixel in the tileset texture and
                        // in the bitmap. The jumps skip to the next pixel row; for example, a
                        // 128-pixel-wide texture and 8-pixel tiles give sjump 120, and a 640-pixel
                        // bitmap gives djump 632.
                        var start = tile.Y1 * tile.Texture.Width + tile.X1;
                        var dest = dy * t.Width + dx;
                        var sjump = tile.Texture.Width - ts.TileWidth;
                        var djump = t.Width - ts.TileWidth;

                        for (var y = tile.Y1; y < tile.Y2; y++)
                        {
                            for (var x = tile.X1; x < tile.X2; x++)
                            {
                                var color = textureData[start];
                                
                                // Underline paints the tile's bottom pixel row fully in ink.
                                // Elsewhere, non-zero glyph pixels are mixed with the ink, and
                                // zero pixels, or all pixels while a blink hides the glyph, become
                                // fully transparent.
                                if (attributeUnderline && (y == tile.Y2 - 1))
                                {
                                    data[dest] = c;
                                }
                                else if (blinkShow && (color != 0))
                                {
                                    data[dest] = Sprockets.Color.Mix(color, c);
                                }
                                else
                                {
                                    data[dest] = 0x00000000;
                                }

                                start++;
                                dest++;
                            }

                            start += sjump;
                            dest += djump;
                        }
                    }

                    offset++;
                    dx += ts.TileWidth;
                }

                dx = x1;
                dy += ts.TileHeight;
            }

            // The cursor is drawn only while the game window has focus, this map holds the sandbox
            // focus and Sync found it visible. Insert mode fills the lower half of the cell and
            // overwrite mode fills the whole cell; for example, with 8-pixel tiles insert mode
            // fills the cell's pixel rows 4 to 7.
            if ((cursorShow > 0) && Program.GameWindow.Focused && (sandbox.Focus == this) && isCursorVisible)
            {
                var x = cursorX * tileWidth;
                var y = cursorY * tileHeight;
                bitmap.Ink = cursorColor;

                if (cursorInsertMode)
                {
                    bitmap.RectangleFill(x1 + x, y1 + y + tileHeight / 2, x1 + x + tileWidth - 1, y1 + y + tileHeight - 1);
                }
                else
                {
                    bitmap.RectangleFill(x1 + x, y1 + y, x1 + x + tileWidth - 1, y1 + y + tileHeight - 1);
                }
            }

            bitmap.IsModified = true;
            bitmap.IsRefreshed = false;
        }

        // M-Doc
        public override void onKeyDown(Object from, Object to, int key)
        {
            // BASIC mode has its own handler. In Text mode, keys do anything only during input,
            // and Alt or Control combinations are ignored.
            if (editMode == EditMode.BASIC)
            {
                onKeyDownBasic(from, to, key);

                return;
            }

            if (state != (int)TextState.Input)
            {
                return;
            }

            if (Input.AltKey || Input.ControlKey)
            {
                return;
            }

            // x is the cursor column before the key and i the matching index into inputBuffer.
            // Printing moves the cursor, so handlers reprint the changed tail and then set cursorX
            // back.
            var x = cursorX;
            var i = cursorX - cursorStart;

            if (key == (int)Keys.Tab)
            {
                // Inserts spaces up to the next multiple of 4; for example, from column 6 two
                // spaces move the cursor to 8. Each space is added only while the buffer has room,
                // and the tail after the cursor is reprinted one cell to the right.
                var tab = 4 - (cursorX % 4);

                for (var j = 0; j < tab; j++)
                {
                    if (inputBufferLength < maximumInputBufferLength)
                    {
                        Print(" " + inputBuffer.Substring(i));
                        cursorX = x + 1;
                        inputBuffer = inputBuffer.Substring(0, i) + " " + inputBuffer.Substring(i);
                        x = cursorX;
                        i = cursorX - cursorStart;
                    }
                }

                inputBufferLength = inputBuffer.Length;
            }
            else
            {
                switch ((LiquidKey)key)
                {
                    case LiquidKey.Insert:
                        cursorInsertMode = !cursorInsertMode;
                        break;
                    case LiquidKey.Delete:
                        // Only when there is a character under the cursor. The tail after it is
                        // reprinted one cell left with a trailing space that erases the old last
                        // character, then the character is cut from the buffer.
                        if (inputBufferLength >= i + 1)
                        {
                            Print(inputBuffer.Substring(i + 1) + " ");
                            cursorX = x;
                            inputBuffer = inputBuffer.Substring(0, i) + inputBuffer.Substring(i + 1);
                            inputBufferLength = inputBuffer.Length;
                        }
                        break;
                    case LiquidKey.Home:
                        cursorX = cursorStart;
                        break;
                    case LiquidKey.End:
                        // Moves to just after the last typed character.
                        if (cursorX < columns)
                        {
                            cursorX = cursorStart + inputBufferLength;
                        }
                        break;
                    case LiquidKey.Backspace:
                        // Only when there is a character before the cursor. The cursor steps back,
                        // the tail is reprinted there with a trailing space to erase the old last
                        // cell, and the character before the old position is cut from the buffer.
                        if ((inputBufferLength != 0) && (i != 0))
                        {
                            cursorX--;
                            Print(inputBuffer.Substring(i) + " ");
                            cursorX = x - 1;
                            inputBuffer = inputBuffer.Substring(0, i - 1) + inputBuffer.Substring(i);
                            inputBufferLength = inputBuffer.Length;
                        }
                        break;
                    case LiquidKey.Enter:
                        // Enter only ends the row and marks Submit; the waiting Input call sees
                        // Submit on its next call and sets the process running.
                        PrintLine();
                        state = (int)TextState.Submit;
                        break;
                    case LiquidKey.Left:
                        // Left and Right keep the cursor between cursorStart and the end of the
                        // typed text.
                        if (cursorX > cursorStart)
                        {
                            cursorX--;
                        }
                        break;
                    case LiquidKey.Right:
                        if (cursorX < cursorStart + inputBufferLength)
                        {
                            cursorX++;
                        }
                        break;
                }

                isModified = true;
            }

            base.onKeyDown(from, to, key);
        }

        // M-Doc
        public override void onKeyPress(Object from, Object to, int key)
        {
            if (editMode == EditMode.BASIC)
            {
                onKeyPressedBasic(from, to, key);

                return;
            }

            if (state != (int)TextState.Input)
            {
                return;
            }

            var x = cursorX;
            var i = cursorX - cursorStart;

            // Printable codes 32..255 are typed; anything else is passed to the base handler.
            if ((key >= 32) && (key <= 255))
            {
                if (numberMode)
                {
                    var c = false;

                    // In number mode only digits are taken, a minus only as the first character,
                    // and a decimal point only if there is none yet; any other key is dropped.
                    if (((key >= 48) && (key <= 57)) ||
                        ((key == 45) && (inputBufferLength == 0)) ||  // "-"
                        ((key == 46) && (inputBuffer.IndexOf('.') == -1)))  // "."
                    {
                        c = true;
                    }

                    if (!c)
                    {
                        return;
                    }
                }

                // Insert mode puts the character at the cursor and reprints the tail one cell to
                // the right, as long as the buffer is below the limit.
                if (cursorInsertMode)
                {
                    if (inputBufferLength < maximumInputBufferLength)
                    {
                        var ch = (char)key;
                        Print(ch + inputBuffer.Substring(i));
                        cursorX = x + 1;
                        inputBuffer = inputBuffer.Substring(0, i) + ch + inputBuffer.Substring(i);
                    }
                }
                else
                {
                    // Overwrite mode replaces the character under the cursor or, at the end,
                    // appends. Appending stops one short of the limit, so with a limit of 10 at
                    // most 9 characters can be typed this way.
                    if (i < inputBufferLength)
                    {
                        Print((char)key);
                        var ch = (char)key;
                        inputBuffer = inputBuffer.Substring(0, i) + ch + inputBuffer.Substring(i + 1);
                    }
                    else if (inputBufferLength < maximumInputBufferLength - 1)
                    {
                        Print((char)key);
                        var ch = (char)key;
                        inputBuffer = inputBuffer + ch;
                    }
                }

                inputBufferLength = inputBuffer.Length;
            }
            else
            {
                base.onKeyPress(from, to, key);
            }
        }

        // M-Textmap
        protected void onKeyDownBasic(Object from, Object to, int key)
        {
            // Screen-editor key handling, used while editMode is BASIC. It finds the logical line
            // under the cursor as Print does for backspace: start..end are its first and last
            // cells, and back is its last cell, which must be blank for an insert to have room.
            if (Input.AltKey || Input.ControlKey)
            {
                return;
            }

            var dest = cursorY * columns + cursorX;
            var first = cursorY;

            while ((first > 0) && logicalLine[first - 1])
            {
                first--;
            }

            var start = first * columns;
            var last = cursorY;

            while ((last < rows - 1) && logicalLine[last])
            {
                last++;
            }

            var end = last * columns + columns - 1;
            var back = screenData[end];

            if (key == (int)Keys.Tab)
            {
                // Inserts up to 4 spaces at the cursor, each by shifting the rest of the logical
                // line right one cell. It stops as soon as the line's last cell is no longer
                // blank, so no text is pushed off the end.
                var tab = 4;

                for (var i = 0; i < tab; i++)
                {
                    if (dest < end)
                    {
                        if (back != spaceTile)
                        {
                            break;
                        }

                        move(dest, end - 1, dest + 1);
                        Print(' ');
                        dest = cursorY * columns + cursorX;
                        back = screenData[end];
                    }
                }
            }
            else
            {
                switch ((LiquidKey)key)
                {
                    case LiquidKey.Insert:
                        cursorInsertMode = !cursorInsertMode;
                        break;
                    case LiquidKey.Delete:
                        // Shifts the rest of the logical line left over the cursor cell and blanks
                        // the line's last cell; the cursor does not move.
                        move(dest + 1, end, dest);
                        break;
                    case LiquidKey.Home:
                        // Home goes to column 0 of the logical line's first row.
                        cursorX = 0;
                        cursorY = first;
                        break;
                    case LiquidKey.End:
                        // End starts at the last cell of the logical line and, if that cell is
                        // blank, walks back over trailing spaces so the cursor lands just after
                        // the last character. For example, with PRINT on a 40-column row the
                        // cursor ends at column 5.
                        cursorX = columns - 1;
                        cursorY = last;

                        if (back == spaceTile)
                        {
                            while (end > start)
                            {
                                end--;

                                if (screenData[end] != spaceTile)
                                {
                                    break;
                                }

                                if (cursorX > 0)
                                {
                                    cursorX--;
                                }
                                else
                                {
                                    cursorX = columns - 1;
                                    cursorY--;
                                }
                            }
                        }

                        break;
                    case LiquidKey.Backspace:
                        // As with backspace in Print: nothing at the start of the logical line,
                        // otherwise the rest of the line moves left over the cursor cell, and the
                        // cursor steps back, wrapping to the end of the row above.
                        if (dest > start)
                        {
                            move(dest, end, dest - 1);

                            if (cursorX > 0)
                            {
                                cursorX--;
                            }
                            else
                            {
                                cursorX = columns - 1;
                                cursorY--;
                            }
                        }

                        break;
                    case LiquidKey.Enter:
                        // Enter reads every cell of the logical line into inputBuffer, whatever
                        // the cursor position, moves to the start of the row below the line
                        // (scrolling on the bottom row even when autoScroll is off), trims the
                        // trailing blank cells and marks Submit.
                        inputBuffer = "";

                        while (start <= end)
                        {
                            var c = screenData[start];
                            inputBuffer += (char)c;
                            start++;
                        }

                        cursorX = 0;
                        cursorY = last;

                        if (cursorY < rows - 1)
                        {
                            cursorY++;
                        }
                        else
                        {
                            scrollUp();
                        }

                        inputBuffer = inputBuffer.TrimEnd(spaceTile);
                        inputBufferLength = inputBuffer.Length;
                        state = (int)TextState.Submit;
                        break;
                    case LiquidKey.Left:
                        // Left and Right wrap across row ends. Right at the bottom-right cell
                        // scrolls the screen up and goes to column 0. Up stops at the top row,
                        // while Down on the bottom row scrolls.
                        if (cursorX > 0)
                        {
                            cursorX--;
                        }
                        else if (cursorY > 0)
                        {
                            cursorX = columns - 1;
                            cursorY--;
                        }

                        break;
                    case LiquidKey.Right:
                        if (cursorX < columns - 1)
                        {
                            cursorX++;
                        }
                        else if (cursorY < rows - 1)
                        {
                            cursorX = 0;
                            cursorY++;
                        }
                        else
                        {
                            cursorX = 0;
                            scrollUp();
                        }

                        break;
                    case LiquidKey.Up:
                        if (cursorY > 0)
                        {
                            cursorY--;
                        }

                        break;
                    case LiquidKey.Down:
                        if (cursorY < rows - 1)
                        {
                            cursorY++;
                        }
                        else
                        {
                            scrollUp();
                        }

                        break;
                }

                isModified = true;
            }

            base.onKeyDown(from, to, key);
        }

        // M-Textmap
        protected void onKeyPressedBasic(Object from, Object to, int key)
        {
            // Typed keys in BASIC mode. It finds the logical line under the cursor in the same way
            // as onKeyDownBasic; printable keys are written to the screen, and other keys go to
            // the base handler.
            var dest = cursorY * columns + cursorX;
            var first = cursorY;

            while ((first > 0) && logicalLine[first - 1])
            {
                first--;
            }

            var start = first * columns;
            var last = cursorY;

            while ((last < rows - 1) && logicalLine[last])
            {
                last++;
            }

            var end = last * columns + columns - 1;
            var back = screenData[end];

            if ((key >= 32) && (key <= 255))
            {
                if (cursorInsertMode)
                {
                    // Insert mode opens a gap at the cursor only when the line's last cell is
                    // blank; with no room the key is dropped.
                    if ((dest < end) && (back == spaceTile))
                    {
                        move(dest, end - 1, dest + 1);
                        Print((char)key);

                        return;
                    }
                }
                else
                {
                    // Typing in the last column extends the logical line before Print wraps. On
                    // the bottom row the row is only linked, since the wrap will scroll if
                    // autoScroll is on. Elsewhere, unless the row already links onward, a blank
                    // row is inserted below the cursor and linked to.
                    if (cursorX == columns - 1)
                    {
                        if (cursorY == rows - 1)
                        {
                            logicalLine[cursorY] = true;
                        }
                        else if (!logicalLine[cursorY])
                        {
                            // Because the row has no link here, end + 1 is the first cell of the
                            // next row. Rows from the cursor row down move one row lower, the
                            // bottom row is lost, and the row just below the cursor is then
                            // blanked by fill.
                            move(cursorY * columns, size - columns - 1, end + 1);
                            fill(end + 1, end + columns);

                            // The row links move down with the rows. The new blank row gets no
                            // link, and the cursor row is linked to it.
                            for (var j = rows - 1; j > cursorY + 1; j--)
                            {
                                logicalLine[j] = logicalLine[j - 1];
                            }

                            logicalLine[cursorY + 1] = false;
                            logicalLine[cursorY] = true;
                        }
                    }

                    Print((char)key);
                }

                return;
            }

            base.onKeyPress(from, to, key);
        }

        // M-Doc
        protected override void dispose()
        {
            // If no input has been submitted, the input is dropped and state becomes Submit before
            // the base dispose runs, so a later Input call would take the Submit branch and set
            // the process running again.
            if ((state == (int)TextState.Outside) || (state == (int)TextState.Input))
            {
                editMode = EditMode.Text;
                state = (int)TextState.Submit;
                numberMode = false;
                cursorStart = cursorX;
                inputBufferLength = 0;
                inputBuffer = "";
                maximumInputBufferLength = columns - cursorX;
            }

            base.dispose();
        }

        // M-Doc
        protected override void shutdown()
        {
            // The bitmaps and the tileset copy come from the object pool, so they are freed back
            // to it before the base shutdown; the cell arrays are dropped afterwards.
            sandbox.ObjectPool.Free(bitmap);
            bitmap = null;
            sandbox.ObjectPool.Free(background);
            background = null;
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
            base.shutdown();

            screenData = null;
            colorData = null;
            highlightData = null;
            attributeData = null;
            logicalLine = null;
        }
    }
}
