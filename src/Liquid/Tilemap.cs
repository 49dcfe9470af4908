/*
 * Keeps a grid of cells in four parallel row-major arrays (tile index, ink, highlight, attribute
 * flags) and renders it into a pixel bitmap from tileset textures, plus a background bitmap with
 * one pixel per cell for highlights. Most edits (printing, poking, filling, scrolling, rolling,
 * pasting) change the arrays and set isModified; Sync later turns that flag, an unrefreshed
 * tileset image or a cursor blink change into a full redraw. Line and number input run as a
 * three-state machine: InputLine or InputNumber starts it and puts the process into Waiting,
 * onKeyPress and onKeyDown edit the buffer on screen, Enter sets the finished state, and the next
 * Input call returns false and resumes the process. Maps are saved as a binary stream with the
 * tileset first, or loaded as one layer of TMX-style XML; the held tileset and bitmaps are freed
 * in shutdown.
 */
using FreeImageAPI;

using BrivoZo.Exec;
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

using System;
using System.IO;
using System.Xml;

using Bitmap = BrivoZo.Liquid.Bitmap;
using Math = System.Math;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A Document whose editable content is the cell grid; error raising, the isModified flag, file
    /// structure set-up and event broadcast come from the base class.
    /// </summary>
    public class Tilemap : Document
    {
        /// <summary>
        /// Grid-width unit: init makes a default map ZONE * 10 = 80 columns wide.
        /// </summary>
        public const int ZONE = 8;

        /// <summary>
        /// Pixel size of one cell, taken from the tileset; width = columns * tileWidth and height =
        /// rows * tileHeight, so 40 columns of 8-pixel tiles give 320 pixels.
        /// </summary>
        protected int tileWidth;
        protected int tileHeight;
        protected int width;
        protected int height;
        /// <summary>
        /// Grid size in cells; size = columns * rows is the length of each of the four cell arrays.
        /// </summary>
        protected int columns;
        protected int rows;
        protected int size;
        /// <summary>
        /// Color written into the background bitmap for cells whose highlight is 0; Serialize and
        /// Deserialize do not include it.
        /// </summary>
        protected uint background;
        /// <summary>
        /// Current pen, applied by Print, Fill, and PutTile or PutTiles with writeColors: ink tints
        /// non-zero tile texels, highlight fills the cell background, and attributes holds value 1
        /// for mirror, 2 for flip and 4 for rotate.
        /// </summary>
        protected uint ink;
        protected uint highlight;
        protected int attributes;
        /// <summary>
        /// When true, a line break on the last row scrolls the whole map up one row; when false the
        /// cursor stays on the last row and later text overwrites it.
        /// </summary>
        protected bool autoScroll;
        /// <summary>
        /// Pixel shift set by Shift, kept as a remainder of the pixel width and height; this class
        /// only stores it.
        /// </summary>
        protected int scx;
        protected int scy;
        /// <summary>
        /// In double-buffered mode SwapBuffers clears the grid after each Sync, so every frame is
        /// drawn from an empty map.
        /// </summary>
        protected bool doubleBuffered;
        /// <summary>
        /// 0 never draws the cursor, 1 draws it at all times, 2 draws it only while input is active
        /// (state 1); cursorBlink makes modes 1 and 2 follow the blink phase.
        /// </summary>
        protected int cursorShow;
        protected bool cursorBlink;
        protected uint cursorColor;
        /// <summary>
        /// Cursor cell position in columns and rows; Print writes at index cursorY * columns +
        /// cursorX.
        /// </summary>
        protected int cursorX;
        protected int cursorY;
        /// <summary>
        /// isCursorVisible is the visibility worked out by the latest Sync; lastCursorVisible keeps
        /// the previous value so Sync can spot a change.
        /// </summary>
        protected bool isCursorVisible;
        protected bool lastCursorVisible;
        /// <summary>
        /// Input state machine: 0 idle, 1 collecting keys, 2 Enter pressed and waiting for
        /// InputLine or InputNumber to finish.
        /// </summary>
        protected int state;
        /// <summary>
        /// Toggled by the Insert key: insert mode pushes the rest of the input right and shows a
        /// half-height cursor, while overwrite mode replaces the character under the cursor.
        /// </summary>
        protected bool cursorInsertMode;
        /// <summary>
        /// Set by InputNumber so that onKeyPress accepts only digits, a leading '-' and a single
        /// '.'.
        /// </summary>
        protected bool numberMode;
        /// <summary>
        /// Screen column where the input began; the cursor's offset into the buffer is cursorX -
        /// cursorStart.
        /// </summary>
        protected int cursorStart;
        /// <summary>
        /// Mirrors inputBuffer.Length and is refreshed after each edit.
        /// </summary>
        protected int inputBufferLength;
        protected string inputBuffer;
        /// <summary>
        /// Room left on the row when input began, columns - cursorX; starting at column 10 of 80
        /// allows 70.
        /// </summary>
        protected int maximumInputBufferLength;
        /// <summary>
        /// Text preloaded into the next input and then cleared, so it applies to one input only.
        /// </summary>
        protected string defaultInputBuffer;
        /// <summary>
        /// Blink phase: true while (process.Clock / 1000) % 1000 is at least 500, so it flips every
        /// 500 steps of Clock / 1000. lastBlink is the phase recorded at the last cursor-driven
        /// redraw.
        /// </summary>
        protected bool blink;
        protected bool lastBlink;
        /// <summary>
        /// Tile index per cell, row-major at y * columns + x; with 80 columns, cell (3, 2) is index
        /// 163. A negative index, such as an empty XML cell, is skipped when drawing.
        /// </summary>
        protected int[] screenData;
        /// <summary>
        /// Ink per cell, mixed into the tile's non-zero texels; a masked PasteTiles skips source
        /// cells whose ink is 0.
        /// </summary>
        protected uint[] colorData;
        /// <summary>
        /// Highlight per cell; 0 means none and lets the background color show in the background
        /// bitmap.
        /// </summary>
        protected uint[] highlightData;
        /// <summary>
        /// Mirror, flip and rotate bits per cell, using the same encoding as attributes.
        /// </summary>
        protected int[] attributeData;
        /// <summary>
        /// Pixel image of the whole map, width x height, rebuilt by refreshBitmap.
        /// </summary>
        protected Bitmap bitmap;
        /// <summary>
        /// One pixel per cell (columns x rows), holding each cell's highlight or the background
        /// color.
        /// </summary>
        protected Bitmap backgroundBitmap;
        /// <summary>
        /// Tileset held by this map; replaced in SetTileset and released in shutdown.
        /// </summary>
        protected Tileset tileset;
        /// <summary>
        /// Pixel rectangle of the map inside bitmap, as set by calcCoordinates; drawing starts at
        /// (x1, y1).
        /// </summary>
        protected int x1;
        protected int y1;
        protected int x2;
        protected int y2;
        /// <summary>
        /// Center pixel of that rectangle, rounded up.
        /// </summary>
        protected int cx;
        protected int cy;
        /// <summary>
        /// False when the bitmaps are stale; Sync then redraws them and sets it back to true.
        /// </summary>
        protected bool inSync;

        public int Width
        {
            get { return width; }
        }

        public int Height
        {
            get { return height; }
        }

        public int Columns
        {
            get { return columns; }
        }

        public int Rows
        {
            get { return rows; }
        }

        public int Size
        {
            get { return size; }
        }

        public uint Background
        {
            set { background = value; }
            get { return background; }
        }

        public uint Ink
        {
            set { ink = value; }
            get { return ink; }
        }

        public uint Highlight
        {
            set { highlight = value; }
            get { return highlight; }
        }

        /// <summary>
        /// Reads the mirror bit (value 1) of the pen attributes, which Mirror sets.
        /// </summary>
        public bool IsMirror
        {
            get { return (attributes & 1) != 0; }
        }

        /// <summary>
        /// Reads the flip bit (value 2), which Flip sets.
        /// </summary>
        public bool IsFlip
        {
            get { return (attributes & 2) != 0; }
        }

        public bool AutoScroll
        {
            set { autoScroll = value; }
            get { return autoScroll; }
        }

        public int SCX
        {
            get { return scx; }
        }

        public int SCY
        {
            get { return scy; }
        }

        public bool DoubleBuffered
        {
            get { return doubleBuffered; }
        }

        public int CursorShow
        {
            set { cursorShow = value; }
            get { return cursorShow; }
        }

        public bool CursorBlink
        {
            set { cursorBlink = value; }
            get { return cursorBlink; }
        }

        public uint CursorColor
        {
            set { cursorColor = value; }
            get { return cursorColor; }
        }

        public int CursorX
        {
            get { return cursorX; }
        }

        public int CursorY
        {
            get { return cursorY; }
        }

        public int State
        {
            get { return state; }
        }

        public bool CursorInsertMode
        {
            get { return cursorInsertMode; }
        }

        public string InputBuffer
        {
            get { return inputBuffer; }
        }

        /// <summary>
        /// Write-only; the next InputLine or InputNumber consumes it.
        /// </summary>
        public string DefaultInputBuffer
        {
            set { defaultInputBuffer = value; }
        }

        /// <summary>
        /// Returns the live array, so writing through it changes the map without setting
        /// isModified.
        /// </summary>
        public int[] ScreenData
        {
            get { return screenData; }
        }

        public uint[] ColorData
        {
            get { return colorData; }
        }

        public uint[] HighlightData
        {
            get { return highlightData; }
        }

        public int[] AttributeData
        {
            get { return attributeData; }
        }

        public Bitmap Bitmap
        {
            get { return bitmap; }
        }

        public Bitmap BackgroundBitmap
        {
            get { return backgroundBitmap; }
        }

        public Tileset Tileset
        {
            get { return tileset; }
        }

        public Tilemap(Sandbox sandbox, int id) :
            base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            // Reports the grid size in cells, for example "Tilemap (Resolution: 80x50)".
            return "Tilemap (Resolution: " + columns.ToString() + "x" + rows.ToString() + ")";
        }

        /// <summary>
        /// Resets every field to its default but leaves the cell arrays null and the tileset unset;
        /// the path constructors call it first and then fill them by loading.
        /// </summary>
        public void Constructor()
        {
            base.Constructor();
            dataType = DataType.Tilemap;
            fileFilter = "Tilemap files (*.ltm)|*.ltm";
            tileset = null;
            tileWidth = 0;
            tileHeight = 0;
            width = 0;
            height = 0;
            columns = 0;
            rows = 0;
            size = 0;
            background = 0u;
            ink = 0xffffffff;
            highlight = 0u;
            attributes = 0;
            scx = 0;
            scy = 0;
            doubleBuffered = false;
            autoScroll = true;
            cursorShow = 2;
            cursorBlink = true;
            cursorColor = 0xff00ffff;
            cursorX = 0;
            cursorY = 0;
            isCursorVisible = false;
            state = 0;
            numberMode = false;
            cursorStart = 0;
            inputBufferLength = 0;
            inputBuffer = "";
            maximumInputBufferLength = 0;
            defaultInputBuffer = "";
            // Seeds the blink phase from the process clock, so the first Sync starts in step with
            // it.
            blink = (process.Clock / 1000 % 1000) >= 500;
            lastBlink = false;
            screenData = null;
            colorData = null;
            highlightData = null;
            attributeData = null;
        }

        /// <summary>
        /// Builds an empty map of columns x rows cells, each count in 1..256, using the tileset's
        /// tile size: 40 x 25 cells of 8 x 8 tiles give 320 x 200 pixels. Errors return before
        /// base.Constructor runs, so the object is left unbuilt.
        /// </summary>
        public void Constructor(int columns, int rows, Tileset tileset)
        {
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
            base.Constructor();
            dataType = DataType.Tilemap;
            fileFilter = "Tilemap files (*.ltm)|*.ltm";
            tileWidth = tileset.TileWidth;
            tileHeight = tileset.TileHeight;
            width = columns * tileWidth;
            height = rows * tileHeight;
            this.columns = columns;
            this.rows = rows;
            size = columns * rows;
            background = 0u;
            ink = 0xffffffff;
            highlight = 0u;
            attributes = 0;
            scx = 0;
            scy = 0;
            doubleBuffered = false;
            autoScroll = true;
            cursorShow = 2;
            cursorBlink = true;
            cursorColor = 0xff00ffff;
            cursorX = 0;
            cursorY = 0;
            isCursorVisible = false;
            state = 0;
            numberMode = false;
            cursorStart = 0;
            inputBufferLength = 0;
            inputBuffer = "";
            maximumInputBufferLength = 0;
            defaultInputBuffer = "";
            blink = (process.Clock / 1000 % 1000) >= 500;
            lastBlink = false;
            screenData = new int[size];
            colorData = new uint[size];
            highlightData = new uint[size];
            attributeData = new int[size];
            // Every cell starts as the tileset's space tile with white ink, no highlight and no
            // attributes.
            int tile = tileset.SpaceTile;
            Extensions.Fill(screenData, tile);
            Extensions.Fill(colorData, 0xffffffff);
            Extensions.Fill(highlightData, 0u);
            // Stores the object returned by ObjectPool.Copy, not the argument itself.
            this.tileset = sandbox.ObjectPool.Copy(tileset) as Tileset;
            // alloc comes last because it sizes the bitmaps from the width and height set above.
            alloc();
            isModified = true;
        }

        /// <summary>
        /// Chooses the loader by extension: a path ending in ".tmx" (case-sensitive) is read as
        /// XML, and anything else as the binary format.
        /// </summary>
        public void Constructor(string path)
        {
            Constructor();
            dataType = DataType.Tilemap;
            fileFilter = "Tilemap files (*.ltm)|*.ltm";
            if (path.EndsWith(".tmx"))
                LoadXML(path);
            else
                loadFile(path);
        }

        /// <summary>
        /// Always loads XML, taking the layer whose id attribute equals layer.
        /// </summary>
        public void Constructor(string path, int layer)
        {
            Constructor();
            dataType = DataType.Tilemap;
            fileFilter = "Tilemap files (*.ltm)|*.ltm";
            LoadXML(path, layer);
        }

        /// <summary>
        /// Copies geometry and the four cell arrays from another map; pen, cursor and input state
        /// are reset to defaults rather than copied.
        /// </summary>
        public void Constructor(Tilemap tilemap)
        {
            if (tilemap == null)
            {
                RaiseError(ErrorCode.NullObject);
                return;
            }
            base.Constructor();
            dataType = DataType.Tilemap;
            fileFilter = "Tilemap files (*.ltm)|*.ltm";
            tileWidth = tilemap.tileWidth;
            tileHeight = tilemap.tileHeight;
            width = tilemap.width;
            height = tilemap.height;
            columns = tilemap.columns;
            rows = tilemap.rows;
            size = tilemap.size;
            background = 0u;
            ink = 0xffffffff;
            highlight = 0u;
            attributes = 0;
            scx = 0;
            scy = 0;
            doubleBuffered = false;
            autoScroll = true;
            cursorShow = 2;
            cursorBlink = true;
            cursorColor = 0xff00ffff;
            cursorX = 0;
            cursorY = 0;
            isCursorVisible = false;
            state = 0;
            numberMode = false;
            cursorStart = 0;
            inputBufferLength = 0;
            inputBuffer = "";
            maximumInputBufferLength = 0;
            defaultInputBuffer = "";
            blink = (process.Clock / 1000 % 1000) >= 500;
            lastBlink = false;
            // Clone gives this map its own arrays, so later edits to either map leave the other
            // untouched.
            screenData = (int[])tilemap.screenData.Clone();
            colorData = (uint[])tilemap.colorData.Clone();
            highlightData = (uint[])tilemap.highlightData.Clone();
            attributeData = (int[])tilemap.attributeData.Clone();
            // The tileset and main bitmap are made by the factory from the source map's objects;
            // the background bitmap is created fresh at one pixel per cell.
            tileset = sandbox.ObjectFactory.NewTileset(tilemap.tileset, thisId);
            bitmap = sandbox.ObjectFactory.NewBitmap(tilemap.bitmap, thisId);
            bitmap.Reset();
            bitmap.Blend();
            backgroundBitmap = sandbox.ObjectFactory.NewBitmap(columns, rows, thisId);
            backgroundBitmap.Reset();
            backgroundBitmap.Write();
            // inSync false makes the first Sync redraw both bitmaps.
            inSync = false;
            isModified = true;
        }

        /// <summary>
        /// Reads fields in exactly the order Serialize writes them, with the tileset's own data
        /// first in the same stream, so any change to one method must be mirrored in the other.
        /// background is not in the stream and keeps its current value.
        /// </summary>
        public override void Deserialize(Stream stream)
        {
            try
            {
                // Disposing the BinaryReader at the end of this block also closes the stream.
                using (BinaryReader r = new BinaryReader(stream))
                {
                    // A tileset is created only when none is held yet, otherwise the existing one
                    // is filled from the stream.
                    if (tileset == null)
                        tileset = sandbox.ObjectFactory.NewTileset(thisId);
                    tileset.Deserialize(stream);
                    tileWidth = Reader.ReadInt(r);
                    tileHeight = Reader.ReadInt(r);
                    width = Reader.ReadInt(r);
                    height = Reader.ReadInt(r);
                    columns = Reader.ReadInt(r);
                    rows = Reader.ReadInt(r);
                    size = Reader.ReadInt(r);
                    ink = Reader.ReadUInt(r);
                    highlight = Reader.ReadUInt(r);
                    attributes = Reader.ReadInt(r);
                    autoScroll = Reader.ReadBool(r);
                    scx = Reader.ReadInt(r);
                    scy = Reader.ReadInt(r);
                    cursorShow = Reader.ReadInt(r);
                    cursorColor = Reader.ReadUInt(r);
                    cursorX = Reader.ReadInt(r);
                    cursorY = Reader.ReadInt(r);
                    screenData = Reader.ReadIntArray(r);
                    colorData = Reader.ReadUIntArray(r);
                    highlightData = Reader.ReadUIntArray(r);
                    attributeData = Reader.ReadIntArray(r);
                }
            }
            catch (Exception)
            {
                // Any read failure, including a truncated stream, is reported as BadFileFormat.
                RaiseError(ErrorCode.BadFileFormat);
            }
        }

        /// <summary>
        /// Writes the tileset, then geometry, pen, cursor and the four cell arrays; this order is
        /// the file format that Deserialize expects.
        /// </summary>
        public override void Serialize(Stream stream)
        {
            try
            {
                using (BinaryWriter w = new BinaryWriter(stream))
                {
                    tileset.Serialize(stream);
                    Writer.Write(w, tileWidth);
                    Writer.Write(w, tileHeight);
                    Writer.Write(w, width);
                    Writer.Write(w, height);
                    Writer.Write(w, columns);
                    Writer.Write(w, rows);
                    Writer.Write(w, size);
                    Writer.Write(w, ink);
                    Writer.Write(w, highlight);
                    Writer.Write(w, attributes);
                    Writer.Write(w, autoScroll);
                    Writer.Write(w, scx);
                    Writer.Write(w, scy);
                    Writer.Write(w, cursorShow);
                    Writer.Write(w, cursorColor);
                    Writer.Write(w, cursorX);
                    Writer.Write(w, cursorY);
                    Writer.Write(w, screenData);
                    Writer.Write(w, colorData);
                    Writer.Write(w, highlightData);
                    Writer.Write(w, attributeData);
                }
            }
            catch (Exception)
            {
                // Any write failure is reported as Denied.
                RaiseError(ErrorCode.Denied);
            }
        }

        /// <summary>
        /// Sets up the default 80 x 50 grid (ZONE * 10 columns) filled with space tiles. The
        /// tileset must already be set, because the tile size and the space tile come from it; with
        /// 8 x 8 tiles the map is 640 x 400 pixels.
        /// </summary>
        private void init()
        {
            tileWidth = tileset.TileWidth;
            tileHeight = tileset.TileHeight;
            columns = ZONE * 10;
            rows = 50;
            width = columns * tileWidth;
            height = rows * tileHeight;
            size = columns * rows;
            ink = 0xffffffff;
            highlight = 0u;
            attributes = 0;
            autoScroll = true;
            scx = 0;
            scy = 0;
            doubleBuffered = false;
            screenData = new int[size];
            colorData = new uint[size];
            highlightData = new uint[size];
            attributeData = new int[size];
            int tile = tileset.SpaceTile;
            Extensions.Fill(screenData, tile);
            Extensions.Fill(colorData, 0xffffffff);
            Extensions.Fill(highlightData, 0u);
            Extensions.Fill(attributeData, 0);
            alloc();
            isModified = true;
        }

        /// <summary>
        /// Loads the built-in C64 tileset, lets SetTileset store its own copy, and then frees the
        /// loaded one.
        /// </summary>
        private void initTileset()
        {
            Tileset tileset = sandbox.ResourceManager.LoadC64Tileset(thisId);
            SetTileset(tileset);
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
        }

        /// <summary>
        /// Order matters: the tileset must exist before init reads its tile size and space tile.
        /// </summary>
        protected override void create()
        {
            initFileStructure();
            initTileset();
            init();
            isModified = true;
        }

        /// <summary>
        /// Same set-up as create, after which the new map is written straight to disk.
        /// </summary>
        protected override void createFile(string path)
        {
            string fullPath = process.FileManager.GetFullPath(path);
            initFileStructure(fullPath);
            initTileset();
            init();
            saveFile();
        }

        /// <summary>
        /// FindMedia returns an empty string when no file matches; the error carries only the file
        /// name.
        /// </summary>
        protected override void loadFile(string path)
        {
            string fullPath = process.FileManager.FindMedia(path);
            if (fullPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, Path.GetFileName(path));
                return;
            }
            initFileStructure(fullPath);
            using (FileStream fs = File.OpenRead(fullPath))
            {
                Deserialize(fs);
            }
            // alloc sizes the bitmaps to the dimensions just read, and isModified is cleared
            // because the content now matches the file.
            alloc();
            isModified = false;
        }

        /// <summary>
        /// File.Create truncates any existing file; listeners get a dataSaved event after the
        /// write.
        /// </summary>
        protected override void saveFile()
        {
            using (FileStream fs = File.Create(path))
            {
                Serialize(fs);
            }
            isModified = false;
            BroadcastEvent("dataSaved");
        }

        /// <summary>
        /// Sets the map's pixel rectangle to the full bitmap and its center rounded up: for 320 x
        /// 200 pixels, x2 = 319, y2 = 199, cx = ceil(159.5) = 160 and cy = ceil(99.5) = 100.
        /// </summary>
        protected void calcCoordinates()
        {
            x1 = 0;
            y1 = 0;
            x2 = width - 1;
            y2 = height - 1;
            cx = (int)Math.Ceiling((double)(x1 + x2) / 2);
            cy = (int)Math.Ceiling((double)(y1 + y2) / 2);
        }

        /// <summary>
        /// Creates both bitmaps on first use, resizes them when the pixel size has changed, and
        /// otherwise just clears them to 0; on every path inSync is cleared so the next Sync
        /// repaints.
        /// </summary>
        protected void alloc()
        {
            if (bitmap == null)
            {
                bitmap = sandbox.ObjectFactory.NewBitmap(width, height, thisId);
                backgroundBitmap = sandbox.ObjectFactory.NewBitmap(columns, rows, thisId);
                calcCoordinates();
            }
            else if (width != bitmap.Width || height != bitmap.Height)
            {
                bitmap.Resize(width, height);
                backgroundBitmap.Resize(columns, rows);
                calcCoordinates();
            }
            else
            {
                bitmap.Clear(0u);
                backgroundBitmap.Clear(0u);
            }
            // Runs after all three branches, so the bitmaps get the same Reset and mode calls
            // whether they were just made, resized or cleared.
            bitmap.Reset();
            bitmap.Blend();
            backgroundBitmap.Reset();
            backgroundBitmap.Write();
            inSync = false;
        }

        /// <summary>
        /// Blanks cells start through end inclusive to the space tile, white ink, no highlight and
        /// no attributes.
        /// </summary>
        protected void fill(int start, int end)
        {
            int tile = tileset.SpaceTile;
            for (int i = start; i <= end; i++)
            {
                screenData[i] = tile;
                colorData[i] = 0xffffffff;
                highlightData[i] = 0u;
                attributeData[i] = 0;
            }
            isModified = true;
        }

        /// <summary>
        /// Copies cells start..end inclusive so they begin at dest. The copy runs forward when
        /// moving left and backward when moving right, so overlapping cells are read before they
        /// are overwritten.
        /// </summary>
        protected void move(int start, int end, int dest)
        {
            int tile = tileset.SpaceTile;
            if (dest < start)
            {
                for (int i = start; i <= end; i++)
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
                // The backward copy starts at the last destination cell: start 2, end 4, dest 3
                // begins writing at 5 and finishes with dest at 2.
                dest += end - start;
                for (int i = end; i >= start; i--)
                {
                    screenData[dest] = screenData[i];
                    colorData[dest] = colorData[i];
                    highlightData[dest] = highlightData[i];
                    attributeData[dest] = attributeData[i];
                    dest--;
                }
            }
            // Blanks the one cell where dest stopped. For a one-cell move left that is end, for a
            // one-cell move right it is start; in both cases it is the cell left vacant.
            screenData[dest] = tile;
            colorData[dest] = 0xffffffff;
            highlightData[dest] = 0u;
            attributeData[dest] = 0;
            isModified = true;
        }

        /// <summary>
        /// Shifts the whole grid up one row and blanks the bottom row: with 80 x 50 cells, indices
        /// 0..3919 take the values 80 further on and 3920..3999 are cleared.
        /// </summary>
        protected void scrollUp()
        {
            int tile = tileset.SpaceTile;
            for (int i = 0; i < size - columns; i++)
            {
                screenData[i] = screenData[i + columns];
                colorData[i] = colorData[i + columns];
                highlightData[i] = highlightData[i + columns];
                attributeData[i] = attributeData[i + columns];
            }
            for (int i = size - columns; i < size; i++)
            {
                screenData[i] = tile;
                colorData[i] = 0xffffffff;
                highlightData[i] = 0u;
                attributeData[i] = 0;
            }
            isModified = true;
        }

        /// <summary>
        /// Rotates each column of the inclusive rectangle down one cell with wrap-around, so a
        /// column A, B, C becomes C, A, B. A rectangle one cell high skips the inner loop and
        /// writes the cell back unchanged.
        /// </summary>
        protected void rollDown(int x1, int y1, int x2, int y2)
        {
            for (int x = x1; x <= x2; x++)
            {
                int src = (y2 - 1) * columns + x;
                int dst = y2 * columns + x;
                // The bottom cell is saved first because the loop overwrites it; after the loop,
                // dst points at row y1, where it is put back.
                int firstScreen = screenData[dst];
                uint firstColor = colorData[dst];
                uint firstHighlight = highlightData[dst];
                int firstAttribute = attributeData[dst];
                for (int y = y2; y >= y1 + 1; y--)
                {
                    screenData[dst] = screenData[src];
                    colorData[dst] = colorData[src];
                    highlightData[dst] = highlightData[src];
                    attributeData[dst] = attributeData[src];
                    src -= columns;
                    dst -= columns;
                }
                screenData[dst] = firstScreen;
                colorData[dst] = firstColor;
                highlightData[dst] = firstHighlight;
                attributeData[dst] = firstAttribute;
            }
            isModified = true;
        }

        /// <summary>
        /// Rotates each row left one cell, so A, B, C becomes B, C, A; the saved leftmost cell ends
        /// up at x2.
        /// </summary>
        protected void rollLeft(int x1, int y1, int x2, int y2)
        {
            for (int y = y1; y <= y2; y++)
            {
                int src = y * columns + x1 + 1;
                int dst = y * columns + x1;
                int firstScreen = screenData[dst];
                uint firstColor = colorData[dst];
                uint firstHighlight = highlightData[dst];
                int firstAttribute = attributeData[dst];
                for (int x = x1; x <= x2 - 1; x++)
                {
                    screenData[dst] = screenData[src];
                    colorData[dst] = colorData[src];
                    highlightData[dst] = highlightData[src];
                    attributeData[dst] = attributeData[src];
                    src++;
                    dst++;
                }
                screenData[dst] = firstScreen;
                colorData[dst] = firstColor;
                highlightData[dst] = firstHighlight;
                attributeData[dst] = firstAttribute;
            }
            isModified = true;
        }

        /// <summary>
        /// Rotates each row right one cell, so A, B, C becomes C, A, B; the saved rightmost cell
        /// ends up at x1.
        /// </summary>
        protected void rollRight(int x1, int y1, int x2, int y2)
        {
            for (int y = y1; y <= y2; y++)
            {
                int src = y * columns + x2 - 1;
                int dst = y * columns + x2;
                int firstScreen = screenData[dst];
                uint firstColor = colorData[dst];
                uint firstHighlight = highlightData[dst];
                int firstAttribute = attributeData[dst];
                for (int x = x2; x >= x1 + 1; x--)
                {
                    screenData[dst] = screenData[src];
                    colorData[dst] = colorData[src];
                    highlightData[dst] = highlightData[src];
                    attributeData[dst] = attributeData[src];
                    src--;
                    dst--;
                }
                screenData[dst] = firstScreen;
                colorData[dst] = firstColor;
                highlightData[dst] = firstHighlight;
                attributeData[dst] = firstAttribute;
            }
            isModified = true;
        }

        /// <summary>
        /// Rotates each column up one cell, so A, B, C becomes B, C, A; the saved top cell ends up
        /// at row y2.
        /// </summary>
        protected void rollUp(int x1, int y1, int x2, int y2)
        {
            for (int x = x1; x <= x2; x++)
            {
                int src = (y1 + 1) * columns + x;
                int dst = y1 * columns + x;
                int firstScreen = screenData[dst];
                uint firstColor = colorData[dst];
                uint firstHighlight = highlightData[dst];
                int firstAttribute = attributeData[dst];
                for (int y = y1 + 1; y <= y2; y++)
                {
                    screenData[dst] = screenData[src];
                    colorData[dst] = colorData[src];
                    highlightData[dst] = highlightData[src];
                    attributeData[dst] = attributeData[src];
                    src += columns;
                    dst += columns;
                }
                screenData[dst] = firstScreen;
                colorData[dst] = firstColor;
                highlightData[dst] = firstHighlight;
                attributeData[dst] = firstAttribute;
            }
            isModified = true;
        }

        /// <summary>
        /// Like rollDown, but the vacated top cell of each column is blanked instead of receiving
        /// the wrapped bottom cell; a rectangle one row high just blanks that row.
        /// </summary>
        protected void scrollDown(int x1, int y1, int x2, int y2)
        {
            int tile = tileset.SpaceTile;
            for (int x = x1; x <= x2; x++)
            {
                int src = (y2 - 1) * columns + x;
                int dst = y2 * columns + x;
                for (int y = y2; y >= y1 + 1; y--)
                {
                    screenData[dst] = screenData[src];
                    colorData[dst] = colorData[src];
                    highlightData[dst] = highlightData[src];
                    attributeData[dst] = attributeData[src];
                    src -= columns;
                    dst -= columns;
                }
                screenData[dst] = tile;
                colorData[dst] = 0xffffffff;
                highlightData[dst] = 0u;
                attributeData[dst] = 0;
            }
            isModified = true;
        }

        /// <summary>
        /// Shifts each row left one cell and blanks the cell at x2, so A, B, C becomes B, C, blank.
        /// </summary>
        protected void scrollLeft(int x1, int y1, int x2, int y2)
        {
            int tile = tileset.SpaceTile;
            for (int y = y1; y <= y2; y++)
            {
                int src = y * columns + x1 + 1;
                int dst = y * columns + x1;
                for (int x = x1; x <= x2 - 1; x++)
                {
                    screenData[dst] = screenData[src];
                    colorData[dst] = colorData[src];
                    highlightData[dst] = highlightData[src];
                    attributeData[dst] = attributeData[src];
                    src++;
                    dst++;
                }
                screenData[dst] = tile;
                colorData[dst] = 0xffffffff;
                highlightData[dst] = 0u;
                attributeData[dst] = 0;
            }
            isModified = true;
        }

        /// <summary>
        /// Shifts each row right one cell and blanks the cell at x1, so A, B, C becomes blank, A,
        /// B.
        /// </summary>
        protected void scrollRight(int x1, int y1, int x2, int y2)
        {
            int tile = tileset.SpaceTile;
            for (int y = y1; y <= y2; y++)
            {
                int src = y * columns + x2 - 1;
                int dst = y * columns + x2;
                for (int x = x2; x >= x1 + 1; x--)
                {
                    screenData[dst] = screenData[src];
                    colorData[dst] = colorData[src];
                    highlightData[dst] = highlightData[src];
                    attributeData[dst] = attributeData[src];
                    src--;
                    dst--;
                }
                screenData[dst] = tile;
                colorData[dst] = 0xffffffff;
                highlightData[dst] = 0u;
                attributeData[dst] = 0;
            }
            isModified = true;
        }

        /// <summary>
        /// Shifts each column up one cell and blanks the cell at row y2.
        /// </summary>
        protected void scrollUp(int x1, int y1, int x2, int y2)
        {
            int tile = tileset.SpaceTile;
            for (int x = x1; x <= x2; x++)
            {
                int src = (y1 + 1) * columns + x;
                int dst = y1 * columns + x;
                for (int y = y1 + 1; y <= y2; y++)
                {
                    screenData[dst] = screenData[src];
                    colorData[dst] = colorData[src];
                    highlightData[dst] = highlightData[src];
                    attributeData[dst] = attributeData[src];
                    src += columns;
                    dst += columns;
                }
                screenData[dst] = tile;
                colorData[dst] = 0xffffffff;
                highlightData[dst] = 0u;
                attributeData[dst] = 0;
            }
            isModified = true;
        }

        /// <summary>
        /// Puts each coordinate pair in order and clips the rectangle to the grid, returning true
        /// when it lies wholly outside and there is nothing to do. On 80 columns, x from -5 to 10
        /// becomes 0 to 10, while 90 to 100 returns true; y is examined only once x has passed.
        /// </summary>
        private bool window(ref int x1, ref int y1, ref int x2, ref int y2)
        {
            if (x1 > x2)
                Util.Swap(ref x1, ref x2);
            if (x2 >= 0 && x1 < columns)
            {
                x1 = Math.Max(x1, 0);
                x2 = Math.Min(x2, columns - 1);
            }
            else
                return true;
            if (y1 > y2)
                Util.Swap(ref y1, ref y2);
            if (y2 >=0 && y1 < rows)
            {
                y1 = Math.Max(y1, 0);
                y2 = Math.Min(y2, rows - 1);
            }
            else
                return true;
            return false;
        }

        /// <summary>
        /// Raises an error when the text is wider than the map. It blanks the tile indices of the
        /// cursor row (ink and highlight stay), starts at column (columns - length) / 2, for
        /// example (80 - 5) / 2 = 37, and prints with autoScroll off so text reaching the last
        /// column of the last row cannot scroll the map.
        /// </summary>
        public void Center(string text)
        {
            if (text.Length > columns)
            {
                RaiseError(ErrorCode.Denied);
                return;
            }
            int start = cursorY * columns;
            int end = start + columns;
            for (int i = start; i < end; i++)
                screenData[i] = tileset.SpaceTile;
            // autoScroll is restored afterwards, and the cursor is left just after the text.
            bool save = autoScroll;
            int mid = (columns - text.Length) / 2;
            cursorX = mid;
            autoScroll = false;
            Print(text);
            autoScroll = save;
        }

        /// <summary>
        /// Centers the text, then highlights row cursorY as it stands after printing.
        /// </summary>
        public void Center(string text, uint highlight)
        {
            if (text.Length > columns)
            {
                RaiseError(ErrorCode.Denied);
                return;
            }
            Center(text);
            HighlightLine(cursorY, highlight);
        }

        /// <summary>
        /// A tile of -1 means the tileset's space tile; other values are stored without checking.
        /// Colors and attributes are reset to defaults rather than the current pen, and the cursor
        /// goes home.
        /// </summary>
        public void Clear(int tile = -1)
        {
            if (tile == -1)
                tile = tileset.SpaceTile;
            Extensions.Fill(screenData, tile);
            Extensions.Fill(colorData, 0xffffffff);
            Extensions.Fill(highlightData, 0u);
            Extensions.Fill(attributeData, 0);
            cursorX = 0;
            cursorY = 0;
            isModified = true;
        }

        /// <summary>
        /// Blanks only the tile indices of one row, which is expected to be in 0..rows-1; ink,
        /// highlight and attributes stay.
        /// </summary>
        public void ClearLine(int row)
        {
            int start = row * columns;
            int end = start + columns;
            for (int i = start; i < end; i++)
                screenData[i] = tileset.SpaceTile;
            isModified = true;
        }

        /// <summary>
        /// Turns on double buffering; SwapBuffers then draws the current grid and clears it for the
        /// next frame.
        /// </summary>
        public void DoubleBuffer()
        {
            doubleBuffered = true;
            SwapBuffers();
        }

        /// <summary>
        /// Fills every cell with one tile using the current pen, unlike Clear, which uses default
        /// colors.
        /// </summary>
        public void Fill(int tile)
        {
            if (tile < 0 || tile >= tileset.MaxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            Extensions.Fill(screenData, tile);
            Extensions.Fill(colorData, ink);
            Extensions.Fill(highlightData, highlight);
            Extensions.Fill(attributeData, attributes);
            isModified = true;
        }

        /// <summary>
        /// Rectangle form: the coordinates may come in any order and are clipped by window, and a
        /// rectangle wholly off the map does nothing.
        /// </summary>
        public void Fill(int tile, int x1, int y1, int x2, int y2)
        {
            if (tile < 0 || tile >= tileset.MaxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (window(ref x1, ref y1, ref x2, ref y2))
                return;
            for (int y = y1; y <= y2; y++)
            {
                int i = y * columns + x1;
                for (int x = x1; x <= x2; x++)
                {
                    screenData[i] = tile;
                    colorData[i] = ink;
                    highlightData[i] = highlight;
                    attributeData[i] = attributes;
                    i++;
                }
            }
            isModified = true;
        }

        /// <summary>
        /// Sets or clears value 2 in the pen attributes; this affects cells written afterwards, not
        /// existing ones.
        /// </summary>
        public void Flip(bool flip)
        {
            if (flip)
                attributes |= 2;
            else
                attributes &= ~2;
        }

        /// <summary>
        /// Sets the ink of every cell in the row; row is expected to be in 0..rows-1.
        /// </summary>
        public void InkLine(int row, uint ink)
        {
            int start = row * columns;
            int end = start + columns;
            for (int i = start; i < end; i++)
                colorData[i] = ink;
            isModified = true;
        }

        /// <summary>
        /// Sets the highlight of every cell in the row, which shows through the background bitmap.
        /// </summary>
        public void HighlightLine(int row, uint highlight)
        {
            int start = row * columns;
            int end = start + columns;
            for (int i = start; i < end; i++)
                highlightData[i] = highlight;
        }

        /// <summary>
        /// Moves the cursor to the top-left cell without touching any cells.
        /// </summary>
        public void Home()
        {
            cursorX = 0;
            cursorY = 0;
        }

        /// <summary>
        /// Called repeatedly until it returns false. The first call (state 0) starts input, calls
        /// made while keys are being typed (state 1) return true, and the call after Enter (state
        /// 2) ends it, returns false and lets the process run again. The typed text stays in
        /// InputBuffer.
        /// </summary>
        public bool InputLine()
        {
            switch (state)
            {
                case 0:
                // Begin input.
                state = 1;
                numberMode = false;
                // Input is limited to the rest of the row: starting at column 10 of 80 leaves 70
                // cells, and a longer default is cut to that length.
                cursorStart = cursorX;
                maximumInputBufferLength = columns - cursorX;
                if (defaultInputBuffer.Length > maximumInputBufferLength)
                    defaultInputBuffer = defaultInputBuffer.Substring(0, maximumInputBufferLength);
                inputBufferLength = defaultInputBuffer.Length;
                inputBuffer = defaultInputBuffer;
                defaultInputBuffer = "";
                // Printing the default moves the cursor to its end, so typing continues after it.
                if (inputBufferLength > 0)
                    Print(inputBuffer);
                // Focus routes onKeyDown and onKeyPress to this map, and Waiting holds the process
                // until the input ends.
                sandbox.Focus = this;
                inSync = false;
                process.SetState(ProcessState.Waiting);
                return true;
                case 1:
                // Continue input.
                return true;
                // Reached after Enter sets state 2 in onKeyDown, or after dispose forces that
                // state.
                case 2:
                // End input.
                state = 0;
                isModified = true;
                inSync = false;
                process.SetState(ProcessState.Running);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Same three-step protocol as InputLine, but numberMode limits typed keys to those that
        /// can form a number.
        /// </summary>
        public bool InputNumber()
        {
            switch (state)
            {
                case 0:
                // Begin input.
                state = 1;
                numberMode = true;
                cursorStart = cursorX;
                maximumInputBufferLength = columns - cursorX;
                if (defaultInputBuffer.Length > maximumInputBufferLength)
                    defaultInputBuffer = defaultInputBuffer.Substring(0, maximumInputBufferLength);
                inputBufferLength = defaultInputBuffer.Length;
                inputBuffer = defaultInputBuffer;
                defaultInputBuffer = "";
                if (inputBufferLength > 0)
                    Print(inputBuffer);
                sandbox.Focus = this;
                inSync = false;
                process.SetState(ProcessState.Waiting);
                return true;
                case 1:
                // Continue input.
                return true;
                case 2:
                // End input.
                state = 0;
                isModified = true;
                inSync = false;
                process.SetState(ProcessState.Running);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Moves the cursor after checking both coordinates; an out-of-range position raises
        /// IllegalQuantity and leaves the cursor where it was.
        /// </summary>
        public void Locate(int x, int y)
        {
            if (x < 0 || x >= columns || y < 0 || y >= rows)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            cursorX = x;
            cursorY = y;
        }

        public void LocateX(int x)
        {
            if (x < 0 || x >= columns)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            cursorX = x;
        }

        public void LocateY(int y)
        {
            if (y < 0 || y >= rows)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            cursorY = y;
        }

        /// <summary>
        /// Sets or clears value 1 in the pen attributes for cells written afterwards.
        /// </summary>
        public void Mirror(bool mirror)
        {
            if (mirror)
                attributes |= 1;
            else
                attributes &= ~1;
        }

        /// <summary>
        /// Writes one character at the cursor and advances it. Codes 32..255 map through the
        /// tileset; backspace, tab, line feed and carriage return move or edit; any other code
        /// stores the '?' character code as the tile. Reaching the end of a row wraps through
        /// PrintLine.
        /// </summary>
        public void Print(char ch)
        {
            if (ch >= 32 && ch <= 255)
            {
                int i = cursorY * columns + cursorX;
                // If the tileset has no tile for the character, the character code of '?' itself
                // is stored as the tile index, with default colors.
                int tile = tileset.LookupChar(ch);
                if (tileset.IsAvailable(tile))
                {
                    screenData[i] = tile;
                    colorData[i] = ink;
                    highlightData[i] = highlight;
                    attributeData[i] = attributes;
                }
                else
                {
                    screenData[i] = '?';
                    colorData[i] = 0xffffffff;
                    highlightData[i] = 0u;
                    attributeData[i] = 0;
                }
                cursorX++;
            }
            else if (ch == '\b')
            {
                // Backspace pulls the rest of the row left by one into the previous cell and
                // blanks the last cell of the row; at column 0 it does nothing.
                int i = cursorY * columns + cursorX;
                int x1 = cursorY * columns;
                int x2 = cursorY * columns + columns - 1;
                if (i > x1)
                {
                    move(i, x2, i - 1);
                    if (cursorX > 0)
                        cursorX--;
                    else
                    {
                        cursorX = columns - 1;
                        cursorY--;
                    }
                }
            }
            else if (ch == '\t')
            {
                // Advances to the next multiple of 8, always by at least one: column 5 goes to 8,
                // and column 8 goes to 16. Going past the end of the row wraps below.
                int tab = 8 - cursorX % 8;
                cursorX += tab;
            }
            else if (ch == '\n')
            {
                // Line feed moves down a row and keeps the column; on the last row it scrolls only
                // when autoScroll is on.
                if (cursorY < rows - 1)
                    cursorY++;
                else if (autoScroll)
                    scrollUp();
            }
            else if (ch == '\r')
                PrintLine();
            else
            {
                int i = cursorY * columns + cursorX;
                int tile = tileset.LookupChar(ch);
                screenData[i] = '?';
                colorData[i] = 0xffffffff;
                highlightData[i] = 0u;
                attributeData[i] = 0;
                cursorX++;
            }
            // Wrap: with 80 columns, printing at column 79 leaves cursorX at 80, which moves the
            // cursor to column 0 of the next row.
            if (cursorX >= columns)
                PrintLine();
            isModified = true;
        }

        public void Print(string text)
        {
            foreach (char ch in text)
                Print(ch);
            isModified = true;
        }

        /// <summary>
        /// Moves to column 0 of the next row; on the last row it scrolls when autoScroll is on, and
        /// otherwise stays on that row so the next text overwrites it.
        /// </summary>
        public void PrintLine()
        {
            cursorX = 0;
            if (cursorY < rows - 1)
                cursorY++;
            else if (autoScroll)
                scrollUp();
            isModified = true;
        }

        /// <summary>
        /// The appended carriage return makes Print finish with PrintLine.
        /// </summary>
        public void PrintLine(string text)
        {
            Print(text + "\r");
        }

        /// <summary>
        /// Writes one row without moving the cursor: the cursor and autoScroll are saved and
        /// restored. A null row means the cursor row; a null align keeps the current column,
        /// negative means left, positive right and zero centered. ink and highlight, when given,
        /// recolor the whole row.
        /// </summary>
        public void PrintLine(int? align, int? row, string text, uint? ink, uint? highlight)
        {
            if (text.Length > columns)
            {
                RaiseError(ErrorCode.Denied);
                return;
            }
            int saveX = cursorX;
            int saveY = cursorY;
            bool saveScroll = autoScroll;
            if (row != null)
            {
                if (row < 0 || row >= rows)
                {
                    RaiseError(ErrorCode.IllegalQuantity);
                    return;
                }
                cursorY = (int)row;
            }
            // Only the row's tile indices are cleared; cells keep their old colors unless ink or
            // highlight is given.
            ClearLine(cursorY);
            autoScroll = false;
            if (align != null)
            {
                if (align < 0)
                    cursorX = 0;
                else if (align > 0)
                {
                    // Right alignment puts the last character in the last column, so 5 characters
                    // on 80 columns start at 75; centering gives (80 - 5) / 2 = 37.
                    int mid = columns - text.Length;
                    cursorX = mid;
                }
                else
                {
                    int mid = (columns - text.Length) / 2;
                    cursorX = mid;
                }
            }
            Print(text);
            if (ink != null)
                InkLine(cursorY, (uint)ink);
            if (highlight != null)
                HighlightLine(cursorY, (uint)highlight);
            cursorX = saveX;
            cursorY = saveY;
            autoScroll = saveScroll;
        }

        /// <summary>
        /// basic mode accepts 0..255 and wraps: on 80 columns, tab 170 emits two line breaks and
        /// leaves tab 10, and the cursor only ever moves right. Otherwise tab is an absolute column
        /// in 0..columns-1.
        /// </summary>
        public void PrintTab(int tab, bool basic = false)
        {
            if (basic)
            {
                if (tab < 0 || tab > 255)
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
                    cursorX = tab;
            }
            else
            {
                if (tab < 0 || tab >= columns)
                {
                    RaiseError(ErrorCode.IllegalQuantity);
                    return;
                }
                cursorX = tab;
            }
        }

        /// <summary>
        /// Moves the cursor to an absolute cell and rejects either coordinate when it is out of
        /// range.
        /// </summary>
        public void PrintTab(int tabX, int tabY)
        {
            if (tabX < 0 || tabX >= columns)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (tabY < 0 || tabY >= rows)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            cursorX = tabX;
            cursorY = tabY;
        }

        /// <summary>
        /// Abandons an active input: the state returns to idle with an empty buffer, and its limits
        /// restart at the current cursor column. The process state is left as it is.
        /// </summary>
        public void ResetInputState()
        {
            if (state != 0)
            {
                state = 0;
                numberMode = false;
                cursorStart = cursorX;
                inputBufferLength = 0;
                inputBuffer = "";
                maximumInputBufferLength = columns - cursorX;
            }
        }

        /// <summary>
        /// Restores the default cursor settings; lastCursorVisible is set to the opposite of
        /// isCursorVisible so the next Sync sees the visibility as changed.
        /// </summary>
        public void ResetCursor()
        {
            cursorShow = 2;
            cursorBlink = true;
            cursorColor = 0xff00ffff;
            lastCursorVisible = !isCursorVisible;
        }

        /// <summary>
        /// Swaps tile indices only, and both must be valid tiles; colors and attributes stay.
        /// </summary>
        public void ReplaceTiles(int oldTile, int newTile)
        {
            if (oldTile < 0 || oldTile >= tileset.MaxTileCount ||
                newTile < 0 || newTile >= tileset.MaxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            for (int i = 0; i < size; i++)
            {
                if (screenData[i] == oldTile)
                    screenData[i] = newTile;
            }
            isModified = true;
        }

        /// <summary>
        /// Rectangle form, clipped by window; a rectangle wholly off the map does nothing.
        /// </summary>
        public void ReplaceTiles(int oldTile, int newTile, int x1, int y1, int x2, int y2)
        {
            if (oldTile < 0 || oldTile >= tileset.MaxTileCount ||
                newTile < 0 || newTile >= tileset.MaxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (window(ref x1, ref y1, ref x2, ref y2))
                return;
            for (int y = y1; y <= y2; y++)
            {
                int i = y * columns + x1;
                for (int x = x1; x <= x2; x++)
                {
                    if (screenData[i] == oldTile)
                        screenData[i] = newTile;
                    i++;
                }
            }
            isModified = true;
        }

        /// <summary>
        /// Sets or clears value 4 in the pen attributes; refreshBitmap ignores rotation for tiles
        /// that are not square.
        /// </summary>
        public void Rotate(bool rotate)
        {
            if (rotate)
                attributes |= 4;
            else
                attributes &= ~4;
        }

        /// <summary>
        /// Returns the tile at (x, y), or 0 after raising IllegalQuantity for a cell off the map.
        /// </summary>
        public int GetTile(int x, int y)
        {
            if (x < 0 || x >= columns || y < 0 || y >= rows)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return 0;
            }
            int i = y * columns + x;
            return screenData[i];
        }

        /// <summary>
        /// Tileset lookup from a character code to its tile index.
        /// </summary>
        public int LookupChar(int ch)
        {
            return tileset.LookupChar(ch);
        }

        /// <summary>
        /// Converts a whole string, giving one tile index per character, in the form PutTiles uses.
        /// </summary>
        public string LookupChar(string text)
        {
            return tileset.LookupChars(text);
        }

        /// <summary>
        /// The Peek methods take a linear index y * columns + x and return 0 after raising an error
        /// when it is outside 0..size-1.
        /// </summary>
        public int PeekAttributes(int index)
        {
            if (index < 0 || index >= size)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return 0;
            }
            return attributeData[index];
        }

        public uint PeekHighlight(int index)
        {
            if (index < 0 || index >= size)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return 0;
            }
            return highlightData[index];
        }

        public uint PeekInk(int index)
        {
            if (index < 0 || index >= size)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return 0;
            }
            return colorData[index];
        }

        public int PeekTile(int index)
        {
            if (index < 0 || index >= size)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return 0;
            }
            return screenData[index];
        }

        /// <summary>
        /// Sets all four values of one cell by linear index; the index and tile are checked, and
        /// the rest are stored as given.
        /// </summary>
        public void Poke(int index, int tile, uint ink, uint highlight, int attribute)
        {
            if (index < 0 || index >= size)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (tile < 0 || tile >= tileset.MaxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            screenData[index] = tile;
            colorData[index] = ink;
            highlightData[index] = highlight;
            attributeData[index] = attribute;
            isModified = true;
        }

        /// <summary>
        /// The attributes must fit the three flag bits, 0..7.
        /// </summary>
        public void PokeAttributes(int index, int attributes)
        {
            if (index < 0 || index >= size)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (attributes < 0 || attributes > 7)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            attributeData[index] = attributes;
            isModified = true;
        }

        public void PokeHighlight(int index, uint highlight)
        {
            if (index < 0 || index >= size)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            highlightData[index] = highlight;
            isModified = true;
        }

        public void PokeInk(int index, uint ink)
        {
            if (index < 0 || index >= size)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            colorData[index] = ink;
            isModified = true;
        }

        public void PokeTile(int index, int tile)
        {
            if (index < 0 || index >= size)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (tile < 0 || tile >= tileset.MaxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            screenData[index] = tile;
            isModified = true;
        }

        /// <summary>
        /// Validates the tile first, then silently ignores positions off the map. With writeColors
        /// the current pen is applied; otherwise the cell keeps its colors and attributes.
        /// </summary>
        public void PutTile(int x, int y, int tile, bool writeColors = false)
        {
            if (tile < 0 || tile >= tileset.MaxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (x >= 0 && x < columns && y >= 0 && y < rows)
            {
                int i = y * columns + x;
                screenData[i] = tile;
                if (writeColors)
                {
                    colorData[i] = ink;
                    highlightData[i] = highlight;
                    attributeData[i] = attributes;
                }
                isModified = true;
            }
        }

        /// <summary>
        /// Writes a run of tiles along row y from column x, converting the text through the tileset
        /// and storing each resulting char code as a tile index. Cells off the left or right edge
        /// are skipped but still consumed, so x = -2 with four characters puts the third at column
        /// 0. A row off the map writes nothing.
        /// </summary>
        public void PutTiles(int x, int y, string text, bool writeColors = false)
        {
            string ascii = tileset.LookupChars(text);
            if (y >= 0 && y < rows)
            {
                int i = y * columns + x;
                foreach (char ch in ascii)
                {
                    if (x >= 0 && x < columns)
                    {
                        screenData[i] = ch;
                        if (writeColors)
                        {
                            colorData[i] = ink;
                            highlightData[i] = highlight;
                            attributeData[i] = attributes;
                        }
                        isModified = true;
                    }
                    x++;
                    i++;
                }
            }
        }

        /// <summary>
        /// Rolls the whole map.
        /// </summary>
        public void Roll(ScrollDirection scrollDirection, int count = 1)
        {
            Roll(scrollDirection, 0, 0, columns - 1, rows - 1, count);
        }

        /// <summary>
        /// Rotates a rectangle count times with wrap-around. Unlike Fill, the coordinates are
        /// checked strictly rather than clipped, though they may come in either order. A count of 0
        /// does nothing, and an unknown direction raises IllegalQuantity on the first step.
        /// </summary>
        public void Roll(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1)
        {
            if (x1 < 0 || x1 >= columns || x2 < 0 || x2 >= columns)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (y1 < 0 || y1 >= rows || y2 < 0 || y2 >= rows)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (count < 0 || count > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (x1 > x2)
                Util.Swap(ref x1, ref x2);
            if (y1 > y2)
                Util.Swap(ref y1, ref y2);
            while (count-- > 0)
            {
                switch (scrollDirection)
                {
                    case ScrollDirection.Up:
                    rollUp(x1, y1, x2, y2);
                    break;
                    case ScrollDirection.Down:
                    rollDown(x1, y1, x2, y2);
                    break;
                    case ScrollDirection.Left:
                    rollLeft(x1, y1, x2, y2);
                    break;
                    case ScrollDirection.Right:
                    rollRight(x1, y1, x2, y2);
                    break;
                    default:
                    RaiseError(ErrorCode.IllegalQuantity);
                    return;
                }
            }
        }

        /// <summary>
        /// Scrolls the whole map.
        /// </summary>
        public void Scroll(ScrollDirection scrollDirection, int count = 1)
        {
            Scroll(scrollDirection, 0, 0, columns - 1, rows - 1, count);
        }

        /// <summary>
        /// Same checks as Roll, but each step blanks the vacated edge instead of wrapping, so count
        /// steps blank count rows or columns, up to the size of the rectangle.
        /// </summary>
        public void Scroll(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1)
        {
            if (x1 < 0 || x1 >= columns || x2 < 0 || x2 >= columns)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (y1 < 0 || y1 >= rows || y2 < 0 || y2 >= rows)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (count < 0 || count > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return;
            }
            if (x1 > x2)
                Util.Swap(ref x1, ref x2);
            if (y1 > y2)
                Util.Swap(ref y1, ref y2);
            while (count-- > 0)
            {
                switch (scrollDirection)
                {
                    case ScrollDirection.Up:
                    scrollUp(x1, y1, x2, y2);
                    break;
                    case ScrollDirection.Down:
                    scrollDown(x1, y1, x2, y2);
                    break;
                    case ScrollDirection.Left:
                    scrollLeft(x1, y1, x2, y2);
                    break;
                    case ScrollDirection.Right:
                    scrollRight(x1, y1, x2, y2);
                    break;
                    default:
                    RaiseError(ErrorCode.IllegalQuantity);
                    return;
                }
            }
        }

        /// <summary>
        /// Switches to a copy of another tileset, recomputes the pixel size for the same grid and
        /// resizes the bitmaps through alloc; cells keep their tile indices. Passing the tileset
        /// already held does nothing.
        /// </summary>
        public void SetTileset(Tileset tileset)
        {
            if (tileset == null)
            {
                RaiseError(ErrorCode.NullObject);
                return;
            }
            if (this.tileset != tileset)
            {
                // The tileset currently held is freed before the copy is taken.
                sandbox.ObjectPool.Free(this.tileset);
                this.tileset = null;
                this.tileset = sandbox.ObjectPool.Copy(tileset) as Tileset;
                tileWidth = tileset.TileWidth;
                tileHeight = tileset.TileHeight;
                width = columns * tileWidth;
                height = rows * tileHeight;
                alloc();
                isModified = true;
            }
        }

        /// <summary>
        /// Stores the pixel shift as a remainder of the pixel size: 330 on a 320-pixel-wide map
        /// gives 10. C#'s % keeps the sign, so -10 stays -10.
        /// </summary>
        public void Shift(int scx, int scy)
        {
            scx %= width;
            scy %= height;
            this.scx = scx;
            this.scy = scy;
        }

        /// <summary>
        /// Turns off double buffering; SwapBuffers still syncs but no longer clears.
        /// </summary>
        public void SingleBuffer()
        {
            doubleBuffered = false;
            SwapBuffers();
        }

        /// <summary>
        /// Brings the bitmaps up to date, then in double-buffered mode clears the grid and homes
        /// the cursor, so the next frame is drawn on an empty map.
        /// </summary>
        public void SwapBuffers(bool clearScreen = true)
        {
            Sync();
            if (clearScreen)
            {
                if (doubleBuffered)
                    Clear();
            }
        }

        /// <summary>
        /// Turns a rectangle into hex text: 8 digits of width, 8 of height, then 32 digits per cell
        /// (tile, ink, highlight, attributes), row by row. A 2 x 1 region gives 16 + 2 * 32 = 80
        /// characters, and a negative tile appears in two's complement, -1 as FFFFFFFF. A bad
        /// coordinate raises an error and returns an empty string.
        /// </summary>
        public string CopyTiles(int x1, int y1, int x2, int y2)
        {
            if (x1 < 0 || x1 >= columns || x2 < 0 || x2 >= columns)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return "";
            }
            if (y1 < 0 || y1 >= rows || y2 < 0 || y2 >= rows)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return "";
            }
            if (x1 > x2)
                Util.Swap(ref x1, ref x2);
            if (y1 > y2)
                Util.Swap(ref y1, ref y2);
            int width = x2 - x1 + 1;
            int height = y2 - y1 + 1;
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append(width.ToString("X8"));
            text.Append(height.ToString("X8"));
            for (int y = y1; y <= y2; y++)
            {
                int i = y * columns + x1;
                for (int x = x1; x <= x2; x++)
                {
                    int screen = screenData[i];
                    uint color = colorData[i];
                    uint highlight = highlightData[i];
                    int attribute = attributeData[i];
                    i++;
                    text.Append(screen.ToString("X8"));
                    text.Append(color.ToString("X8"));
                    text.Append(highlight.ToString("X8"));
                    text.Append(attribute.ToString("X8"));
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Reads text made by CopyTiles and writes it anchored at (cx, cy); an empty string does
        /// nothing.
        /// </summary>
        public void PasteTiles(int cx, int cy, string data, bool mask = false,
            HorizontalAlignment hAlign = HorizontalAlignment.Left,
            VerticalAlignment vAlign = VerticalAlignment.Top)
        {
            if (data.Length == 0)
                return;
            int width = Convert.ToInt32(data.Substring(0, 8), 16);
            int height = Convert.ToInt32(data.Substring(8, 8), 16);
            // Alignment moves the anchor: Center subtracts half the width (a block 5 wide moves 2
            // left), and Right subtracts the full width so the block ends just left of cx.
            // Vertical alignment works the same way.
            switch (hAlign)
            {
                case HorizontalAlignment.Center:
                cx -= width / 2;
                break;
                case HorizontalAlignment.Right:
                cx -= width;
                break;
                default:
                case HorizontalAlignment.Left:
                break;
            }
            switch (vAlign)
            {
                case VerticalAlignment.Center:
                cy -= height / 2;
                break;
                case VerticalAlignment.Bottom:
                cy -= height;
                break;
                default:
                case VerticalAlignment.Top:
                break;
            }
            // Cell data begins after the 16 header digits, and each cell advances pos by 32
            // whether or not it lands on the map.
            int pos = 16;
            int ox = cx;
            if (mask == false)
            {
                for (int y = 0; y < height; y++)
                {
                    int i = cy * columns + ox;
                    for (int x = 0; x < width; x++)
                    {
                        int screen = Convert.ToInt32(data.Substring(pos, 8), 16);
                        uint color = Convert.ToUInt32(data.Substring(pos + 8, 8), 16);
                        uint highlight = Convert.ToUInt32(data.Substring(pos + 16, 8), 16);
                        int attribute = Convert.ToInt32(data.Substring(pos + 24, 8), 16);
                        pos += 32;
                        // Cells off the map are skipped. A bad tile or attribute stops the paste
                        // with an error and leaves cells already written in place.
                        if (cx >= 0 && cx < columns && cy >= 0 && cy < rows)
                        {
                            if (screen < 0 || screen >= tileset.MaxTileCount)
                            {
                                RaiseError(ErrorCode.IllegalQuantity);
                                return;
                            }
                            if (attribute < 0 || attribute > 7)
                            {
                                RaiseError(ErrorCode.IllegalQuantity);
                                return;
                            }
                            screenData[i] = screen;
                            colorData[i] = color;
                            highlightData[i] = highlight;
                            attributeData[i] = attribute;
                            isModified = true;
                        }
                        i++;
                        cx++;
                    }
                    cx = ox;
                    cy++;
                }
            }
            else
            {
                // Masked paste: source cells whose ink is 0 count as transparent and leave the map
                // cell unchanged.
                for (int y = 0; y < height; y++)
                {
                    int i = cy * columns + ox;
                    for (int x = 0; x < width; x++)
                    {
                        int screen = Convert.ToInt32(data.Substring(pos, 8), 16);
                        uint color = Convert.ToUInt32(data.Substring(pos + 8, 8), 16);
                        uint highlight = Convert.ToUInt32(data.Substring(pos + 16, 8), 16);
                        int attribute = Convert.ToInt32(data.Substring(pos + 24, 8), 16);
                        pos += 32;
                        if (color != 0 && cx >= 0 && cx < columns && cy >= 0 && cy < rows)
                        {
                            if (screen < 0 || screen >= tileset.MaxTileCount)
                            {
                                RaiseError(ErrorCode.IllegalQuantity);
                                return;
                            }
                            if (attribute < 0 || attribute > 7)
                            {
                                RaiseError(ErrorCode.IllegalQuantity);
                                return;
                            }
                            screenData[i] = screen;
                            colorData[i] = color;
                            highlightData[i] = highlight;
                            attributeData[i] = attribute;
                            isModified = true;
                        }
                        i++;
                        cx++;
                    }
                    cx = ox;
                    cy++;
                }
            }
        }

        /// <summary>
        /// Redraws the bitmaps only when something has changed: an unrefreshed tileset image,
        /// isModified (cleared here, so it also serves as the redraw flag), or a cursor visibility
        /// change that coincides with a blink phase change. Does nothing while the tileset has no
        /// image.
        /// </summary>
        public void Sync()
        {
            if (tileset.Image == null)
                return;
            if (tileset.Image.IsRefreshed == false)
            {
                inSync = false;
                tileset.Image.Sync();
            }
            if (isModified)
            {
                inSync = false;
                isModified = false;
            }
            blink = (process.Clock / 1000 % 1000) >= 500;
            // Mode 1 follows the blink phase when cursorBlink is on and stays lit otherwise; mode
            // 2 does the same only while input is active.
            switch (cursorShow)
            {
                case 0:
                isCursorVisible = false;
                break;
                case 1:
                isCursorVisible = !cursorBlink || blink;
                break;
                case 2:
                isCursorVisible = state == 1 ? !cursorBlink || blink : false;
                break;
            }
            // A cursor change forces a redraw only together with a blink change, which also
            // records the new phase.
            if (isCursorVisible != lastCursorVisible && blink != lastBlink)
            {
                inSync = false;
                lastBlink = blink;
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
        /// Writes one pixel per cell: its highlight, or the background color when the highlight is
        /// 0.
        /// </summary>
        protected void refreshBackground()
        {
            for (int i = 0; i < size; i++)
            {
                if (highlightData[i] == 0u)
                    backgroundBitmap.Data[i] = background;
                else
                    backgroundBitmap.Data[i] = highlightData[i];
            }
            backgroundBitmap.IsModified = true;
            backgroundBitmap.IsRefreshed = false;
        }

        /// <summary>
        /// Draws every cell's tile into the map bitmap at pixel (x1 + x * tile width, y1 + y * tile
        /// height), tinting non-zero texels with the cell's ink and writing 0 for zero texels.
        /// Cells whose index is outside the tileset, or whose tile has no texture, are left as they
        /// were. The cursor block is then drawn over the result.
        /// </summary>
        protected void refreshBitmap()
        {
            GLTexture bitmap = this.bitmap.GLTexture;
            GLTileset tileset = this.tileset.GLTileset;
            uint[] tilesetData = tileset.Texture.Data;
            uint[] bitmapData = bitmap.Data;
            int i = 0;
            int px1 = x1;
            int py = y1;
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    int screen = screenData[i];
                    uint color = colorData[i];
                    uint highlight = highlightData[i];
                    int attribute = attributeData[i];
                    // Negative indices, such as empty XML cells, fail this test.
                    if (screen >= 0 && screen < tileset.Tiles.Length)
                    {
                        GLTile tile = tileset.Tiles[screen];
                        if (tile.Texture != null)
                        {
                            int tilePos = tile.Y1 * tile.Texture.Width + tile.X1;
                            int bitmapPos = py * bitmap.Width + px1;
                            // Pixels to skip from the end of one tile row to the start of the next
                            // inside the bitmap: a 640-pixel-wide bitmap with 8-pixel tiles skips
                            // 632.
                            int bitmapDelta = bitmap.Width - tileset.TileWidth;
                            int tileWidth = tileset.TileWidth;
                            int tileHeight = tileset.TileHeight;
                            // Rotation swaps tile rows and columns, which fits only square tiles,
                            // so otherwise bit index 2 (the rotate value 4) is cleared.
                            if (tileWidth != tileHeight)
                                attribute = (int)Util.BitReset((uint)attribute, 2);
                            for (int ty = 0; ty < tileHeight; ty++)
                            {
                                for (int tx = 0; tx < tileWidth; tx++)
                                {
                                    // Picks the source texel for the target (tx, ty). Mirror reads
                                    // column tileWidth-1-tx, Flip reads row tileHeight-1-ty,
                                    // Rotate reads row tx and column ty (a transpose), and
                                    // combinations apply both. For an 8-pixel tile, Mirror maps tx
                                    // 0 to source column 7.
                                    switch ((TilemapAttribute)(attribute & 7))
                                    {
                                        case TilemapAttribute.None:
                                        tilePos = (tile.Y1 + ty) * tile.Texture.Width + (tile.X1 + tx);
                                        break;
                                        case TilemapAttribute.Mirror:
                                        tilePos = (tile.Y1 + ty) * tile.Texture.Width + (tile.X1 + (tileWidth - 1 - tx));
                                        break;
                                        case TilemapAttribute.Flip:
                                        tilePos = (tile.Y1 + (tileHeight - 1 - ty)) * tile.Texture.Width + (tile.X1 + tx);
                                        break;
                                        case TilemapAttribute.Mirror | TilemapAttribute.Flip:
                                        tilePos = (tile.Y1 + (tileHeight - 1 - ty)) * tile.Texture.Width + (tile.X1 + (tileWidth - 1 - tx));
                                        break;
                                        case TilemapAttribute.Rotate:
                                        tilePos = (tile.Y1 + tx) * tile.Texture.Width + (tile.X1 + ty);
                                        break;
                                        case TilemapAttribute.Mirror | TilemapAttribute.Rotate:
                                        tilePos = (tile.Y1 + (tileHeight - 1 - tx)) * tile.Texture.Width + (tile.X1 + ty);
                                        break;
                                        case TilemapAttribute.Flip | TilemapAttribute.Rotate:
                                        tilePos = (tile.Y1 + tx) * tile.Texture.Width + (tile.X1 + (tileWidth - 1 - ty));
                                        break;
                                        case TilemapAttribute.All:
                                        tilePos = (tile.Y1 + (tileHeight - 1 - tx)) * tile.Texture.Width + (tile.X1 + (tileWidth - 1 - ty));
                                        break;
                                    }
                                    // A texel of 0 is written as 0 rather than tinted.
                                    uint texel = tilesetData[tilePos];
                                    if (texel != 0u)
                                        bitmapData[bitmapPos] = BrivoZo.Sprockets.Color.Mix(texel, color);
                                    else
                                        bitmapData[bitmapPos] = 0u;
                                    bitmapPos++;
                                }
                                bitmapPos += bitmapDelta;
                            }
                        }
                    }
                    i++;
                    px1 += tileset.TileWidth;
                }
                px1 = x1;
                py += tileset.TileHeight;
            }
            // The cursor is drawn only when cursorShow is on, the game window has focus, this map
            // holds sandbox focus and the blink state is visible. Insert mode fills the lower half
            // of the cell (rows 4..7 of an 8-pixel cell), and overwrite mode fills the whole cell.
            if (cursorShow > 0 && Program.GameWindow.Focused &&
                sandbox.Focus == this && isCursorVisible)
            {
                int cx = cursorX * tileWidth;
                int cy = cursorY * tileHeight;
                this.bitmap.Ink = cursorColor;
                if (cursorInsertMode)
                    this.bitmap.RectangleFill(x1 + cx, y1 + cy + tileHeight / 2, x1 + cx + tileWidth - 1, y1 + cy + tileHeight - 1);
                else
                    this.bitmap.RectangleFill(x1 + cx, y1 + cy, x1 + cx + tileWidth - 1, y1 + cy + tileHeight - 1);
            }
            this.bitmap.IsModified = true;
            this.bitmap.IsRefreshed = false;
        }

        /// <summary>
        /// Handles editing keys while input is active (state 1) and neither Alt nor Control is
        /// held; printable characters arrive through onKeyPress instead. printX is the cursor
        /// column, and writeX is the matching offset into inputBuffer.
        /// </summary>
        public override void onKeyDown(Object from, Object to, int key)
        {
            if (state != 1)
                return;
            if (Input.AltKey || Input.ControlKey)
                return;
            int printX = cursorX;
            int writeX = cursorX - cursorStart;
            // Key 9 (Tab) inserts spaces up to the next multiple of 4 of the screen column, for
            // example 2 spaces at column 10, each by reprinting the tail shifted right one cell.
            // Spaces stop being added once the buffer is full.
            if (key == 9)
            {
                int limit = 4 - cursorX % 4;
                for (int i = 0; i < limit; i++)
                {
                    if (inputBufferLength < maximumInputBufferLength)
                    {
                        Print(" " + inputBuffer.Substring(writeX));
                        cursorX = printX + 1;
                        inputBuffer = inputBuffer.Substring(0, writeX) + " " + inputBuffer.Substring(writeX);
                        printX = cursorX;
                        writeX = cursorX - cursorStart;
                    }
                }
                // Tab edits the buffer directly, so its length is refreshed once after the loop.
                inputBufferLength = inputBuffer.Length;
            }
            else
            {
                LiquidKey liquidKey = (LiquidKey)key;
                switch (liquidKey)
                {
                    // Toggle insert mode on/off.
                    case LiquidKey.Insert:
                    cursorInsertMode = !cursorInsertMode;
                    break;
                    // Delete character at write position.
                    case LiquidKey.Delete:
                    {
                        // Delete removes the character under the cursor: the tail is reprinted one
                        // cell left with a trailing space that erases the old last character, then
                        // the cursor returns to where it was.
                        if (inputBufferLength > 0 && writeX < inputBufferLength)
                        {
                            Print(inputBuffer.Substring(writeX + 1) + " ");
                            cursorX = printX;
                            inputBuffer = inputBuffer.Substring(0, writeX) + inputBuffer.Substring(writeX + 1);
                            inputBufferLength = inputBuffer.Length;
                        }
                    }
                    break;
                    // Move to start of line.
                    case LiquidKey.Home:
                    cursorX = cursorStart;
                    break;
                    // Move caret to end of line.
                    case LiquidKey.End:
                    if (cursorX < columns)
                        cursorX = cursorStart + inputBufferLength;
                    break;
                    case LiquidKey.Backspace:
                    {
                        // Backspace removes the character before the cursor with the same reprint,
                        // leaving the cursor one cell further left.
                        if (inputBufferLength > 0 && writeX > 0)
                        {
                            cursorX--;
                            Print(inputBuffer.Substring(writeX) + " ");
                            cursorX = printX - 1;
                            inputBuffer = inputBuffer.Substring(0, writeX - 1) + inputBuffer.Substring(writeX);
                            inputBufferLength = inputBuffer.Length;
                        }
                    }
                    break;
                    // Enter moves to the next line and sets state 2, so the next InputLine or
                    // InputNumber call completes.
                    case LiquidKey.Enter:
                    PrintLine();
                    state = 2;
                    break;
                    // Left and Right stay within the typed text, from cursorStart to cursorStart +
                    // inputBufferLength.
                    case LiquidKey.Left:
                    {
                        if (cursorX > cursorStart)
                            cursorX--;
                    }
                    break;
                    case LiquidKey.Right:
                    {
                        if (cursorX < cursorStart + inputBufferLength)
                            cursorX++;
                    }
                    break;
                }
                isModified = true;
            }
            // The base handler receives every key that got past the state and modifier checks, Tab
            // included.
            base.onKeyDown(from, to, key);
        }

        /// <summary>
        /// Takes printable keys 32..255 while input is active and returns without passing them on;
        /// other keys go to the base handler.
        /// </summary>
        public override void onKeyPress(Object from, Object to, int key)
        {
            if (state != 1)
                return;
            int printX = cursorX;
            int writeX = cursorX - cursorStart;
            if (key >= 32 && key <= 255)
            {
                if (numberMode)
                {
                    bool validKey = false;
                    // Number mode accepts digits, '-' only as the first character, and '.' only
                    // while the buffer has none.
                    if ((key >= '0' && key <= '9') || (key == '-' && inputBufferLength == 0) ||
                        (key == '.' && inputBuffer.IndexOf('.') == -1))
                        validKey = true;
                    if (!validKey)
                        return;
                }
                if (cursorInsertMode)
                {
                    // Insert mode reprints the key plus the rest of the buffer, then puts the
                    // cursor one past the key. Typed input stops at maximumInputBufferLength - 1
                    // characters, for example 69 of a 70-cell limit.
                    if (inputBufferLength < maximumInputBufferLength - 1)
                    {
                        Print((char)key + inputBuffer.Substring(writeX));
                        cursorX = printX + 1;
                        inputBuffer = inputBuffer.Substring(0, writeX) + (char)key + inputBuffer.Substring(writeX);
                    }
                }
                else
                {
                    // Overwrite mode replaces the character under the cursor, or appends at the
                    // end while there is room; Print moves the cursor on.
                    if (writeX < inputBufferLength)
                    {
                        Print((char)key);
                        inputBuffer = inputBuffer.Substring(0, writeX) + (char)key + inputBuffer.Substring(writeX + 1);
                    }
                    else if (inputBufferLength < maximumInputBufferLength - 1)
                    {
                        Print((char)key);
                        inputBuffer = inputBuffer + (char)key;
                    }
                }
                // The length is recomputed after any printable key, even when nothing was added.
                inputBufferLength = inputBuffer.Length;
                return;
            }
            base.onKeyPress(from, to, key);
        }

        /// <summary>
        /// Reads an integer attribute and gives 0 when it is missing; a null collection raises
        /// Denied and also gives 0.
        /// </summary>
        private int getNamedInt(XmlAttributeCollection attributes, string name)
        {
            if (attributes == null)
            {
                RaiseError(ErrorCode.Denied);
                return 0;
            }
            XmlNode namedItem = attributes.GetNamedItem(name);
            if (namedItem == null || namedItem.Value == null)
                return 0;
            return Util.Int(namedItem.Value);
        }

        /// <summary>
        /// String counterpart of getNamedInt: a missing attribute gives an empty string.
        /// </summary>
        private string getNamedString(XmlAttributeCollection attributes, string name)
        {
            if (attributes == null)
            {
                RaiseError(ErrorCode.Denied);
                return "";
            }
            XmlNode namedItem = attributes.GetNamedItem(name);
            if (namedItem == null || namedItem.Value == null)
                return "";
            return namedItem.Value;
        }

        /// <summary>
        /// Loads a map from XML in the TMX layout: a root map element with width, height, tilewidth
        /// and tileheight, a first tileset element naming its source, and layer elements holding
        /// comma-separated tile values. Header problems raise Denied or BadFileFormat and leave the
        /// map unchanged; the state is replaced only after a layer is found.
        /// </summary>
        public void LoadXML(string path, int? layer = null)
        {
            string fullPath = process.FileManager.FindMedia(path);
            if (fullPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, Path.GetFileName(path));
                return;
            }
            XmlDocument xml = new XmlDocument();
            if (xml == null)
            {
                RaiseError(ErrorCode.Denied);
                return;
            }
            try { xml.Load(fullPath); }
            catch
            {
                RaiseError(ErrorCode.Denied);
                return;
            }
            if (xml.DocumentElement == null)
            {
                RaiseError(ErrorCode.Denied);
                return;
            }
            XmlNode map = xml.DocumentElement.SelectSingleNode("/map");
            if (map == null)
            {
                RaiseError(ErrorCode.Denied);
                return;
            }
            XmlAttributeCollection attributes = map.Attributes;
            int mapWidth = getNamedInt(attributes, "width");
            int mapHeight = getNamedInt(attributes, "height");
            int tileWidth = getNamedInt(attributes, "tilewidth");
            int tileHeight = getNamedInt(attributes, "tileheight");
            if (mapWidth < 1 || mapHeight < 1 || tileWidth < 1 || tileHeight < 1)
            {
                RaiseError(ErrorCode.BadFileFormat);
                return;
            }
            // 64-bit products catch overflow: 100000 x 100000 cells of 32-pixel tiles give
            // 3,200,000 pixels a side, whose product exceeds int.MaxValue, so the file is
            // rejected.
            long pixelWidth = (long)mapWidth * tileWidth;
            long pixelHeight = (long)mapHeight * tileHeight;
            if (pixelWidth > int.MaxValue || pixelHeight > int.MaxValue ||
                pixelWidth * pixelHeight > int.MaxValue)
            {
                RaiseError(ErrorCode.BadFileFormat);
                return;
            }
            XmlNode tilesetSource = map.SelectSingleNode("tileset[1]");
            if (tilesetSource == null)
            {
                RaiseError(ErrorCode.Denied);
                return;
            }
            attributes = tilesetSource.Attributes;
            string tilesetPath = getNamedString(attributes, "source");
            XmlNodeList layerList = map.SelectNodes("layer");
            if (layerList == null)
            {
                RaiseError(ErrorCode.Denied);
                return;
            }
            XmlNode searchLayer = null;
            // With no layer argument the first layer element is taken; XmlNodeList gives null when
            // there is none, which raises KeyNotFound below.
            if (layer == null)
            {
                // If no layer is passed, just select the first one.
                searchLayer = layerList[0];
            }
            else
            {
                // Search for layer.
                foreach (XmlNode xmlLayer in layerList)
                {
                    // A layer without an id attribute reads as id 0.
                    attributes = xmlLayer.Attributes;
                    int xmlLayerId = getNamedInt(attributes, "id");
                    if (layer == xmlLayerId)
                    {
                        searchLayer = xmlLayer;
                        break;
                    }
                }
            }
            if (searchLayer == null)
            {
                RaiseError(ErrorCode.KeyNotFound);
                return;
            }
            XmlNode layerData = searchLayer;
            // The layer's whole inner text is taken as CSV, with CRLF pairs removed.
            string csv = layerData.InnerText.Replace("\r\n", "");
            // The tileset is loaded from the path in the tileset element's source attribute.
            tileset = sandbox.ObjectFactory.NewTileset(tilesetPath, thisId);
            this.columns = mapWidth;
            this.rows = mapHeight;
            this.tileWidth = tileWidth;
            this.tileHeight = tileHeight;
            width = this.columns * tileWidth;
            height = this.rows * tileHeight;
            size = this.columns * this.rows;
            background = 0u;
            ink = 0xffffffff;
            highlight = 0u;
            this.attributes = 0;
            scx = 0;
            scy = 0;
            doubleBuffered = false;
            autoScroll = true;
            cursorShow = 2;
            cursorBlink = true;
            cursorColor = 0xff00ffff;
            cursorX = 0;
            cursorY = 0;
            isCursorVisible = false;
            state = 0;
            numberMode = false;
            cursorStart = 0;
            inputBufferLength = 0;
            inputBuffer = "";
            maximumInputBufferLength = 0;
            defaultInputBuffer = "";
            blink = (process.Clock / 1000 % 1000) >= 500;
            lastBlink = false;
            screenData = new int[size];
            colorData = new uint[size];
            highlightData = new uint[size];
            attributeData = new int[size];
            int tile = tileset.SpaceTile;
            Extensions.Fill(screenData, tile);
            Extensions.Fill(colorData, 0xffffffff);
            Extensions.Fill(highlightData, 0u);
            Extensions.Fill(attributeData, 0);
            alloc();
            isModified = true;
            // Values beyond size are ignored, and cells with no value keep the space tile.
            string[] values = csv.Split(',');
            int valueCount = Math.Min(values.Length, size);
            for (int i = 0; i < valueCount; i++)
            {
                uint value = Util.UInt(values[i]);
                TilemapAttribute attribute = TilemapAttribute.None;
                // The top bits of each value are TMX flip flags: bit 31 horizontal (Mirror), bit
                // 30 vertical (Flip) and bit 29 diagonal (Rotate).
                if (Util.BitGet(value, 31))
                    attribute |= TilemapAttribute.Mirror;
                if (Util.BitGet(value, 30))
                    attribute |= TilemapAttribute.Flip;
                if (Util.BitGet(value, 29))
                    attribute |= TilemapAttribute.Rotate;
                // Masking keeps the low 28 bits, and the 1-based id becomes 0-based: 0x80000005
                // gives Mirror with tile 4, while 0 (empty) gives -1, which refreshBitmap skips.
                value &= 0x0fffffff;
                screenData[i] = (int)value - 1;   // screenIndex
                attributeData[i] = (int)attribute;   // attributeIndex
            }
        }


        /// <summary>
        /// Forces any idle or active input to state 2 with an empty buffer, so a pending InputLine
        /// or InputNumber call takes its ending branch, then disposes the base.
        /// </summary>
        protected override void dispose()
        {
            if (state == 0 || state == 1)
            {
                state = 2;
                numberMode = false;
                cursorStart = cursorX;
                inputBufferLength = 0;
                inputBuffer = "";
                maximumInputBufferLength = columns - cursorX;
            }
            base.dispose();
        }

        /// <summary>
        /// Frees the bitmaps and tileset this map holds through the object pool and drops the cell
        /// arrays, after which the map cannot be drawn.
        /// </summary>
        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(bitmap);
            bitmap = null;
            sandbox.ObjectPool.Free(backgroundBitmap);
            backgroundBitmap = null;
            sandbox.ObjectPool.Free(tileset);
            tileset = null;
            base.shutdown();
            screenData = null;
            colorData = null;
            highlightData = null;
            attributeData = null;
        }
    }
}
