/*
 * Cuts a sheet image into a grid of equal tiles and keeps, for each tile, its top-left pixel and
 * an availability flag. It also keeps a 256-color palette for drawing tiles from strings and a
 * 256-entry map from character codes to tile indexes. The Constructor overloads build it from an
 * image, a path (a .tsx XML file or the binary format) or another tileset; each fills the grid
 * fields, then creates a GLTileset over the image's texture and registers the rectangle of each
 * available tile with it. Serialize and Deserialize write and read the fields in one fixed order,
 * and Deserialize rebuilds the GLTileset from the loaded coordinates. Editing methods poke pixels
 * straight into the image and set isModified, and saveFile writes to path and broadcasts
 * "dataSaved".
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
    public class Tileset : Document
    {
        // Fields
        protected string name;
        protected Image image;
        protected GLTileset glTileset;
        protected int tileWidth;
        protected int tileHeight;
        protected int pixelWidth;
        protected int pixelHeight;
        protected int tileSpaceX;
        protected int tileSpaceY;
        /// <summary>
        /// Grid size is computed as (image size + spacing) / (tile size + spacing), so the last
        /// tile needs no trailing gap and a partial tile at the edge is dropped.
        /// </summary>
        protected int tilesAcross;
        protected int tilesDown;
        /// <summary>
        /// Length of isAvailable, x1 and y1; valid tile indexes run from 0 to maxTileCount - 1, and
        /// tile arguments are checked against it.
        /// </summary>
        protected int maxTileCount;
        /// <summary>
        /// Only available tiles are registered with the GLTileset when it is rebuilt from stored
        /// data, and the editing methods raise Denied for the rest; mapTiles marks every tile
        /// available.
        /// </summary>
        protected bool[] isAvailable;
        /// <summary>
        /// Top-left pixel of each tile in the image, filled row by row by mapTiles and used
        /// directly by the pixel operations.
        /// </summary>
        protected int[] x1;
        protected int[] y1;
        /// <summary>
        /// Indexed by character code when CustomTile turns a string into pixel colors.
        /// </summary>
        protected uint[] palette;
        /// <summary>
        /// Maps a character code to a tile index; entries start at 0 until mapped, and mapping to
        /// an unavailable tile also stores 0.
        /// </summary>
        protected int[] characterMap;
        /// <summary>
        /// Updated whenever character 32 is mapped.
        /// </summary>
        protected int spaceTile;

        // Properties
        public Image Image
        {
            get
            {
                return image;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public GLTileset GLTileset
        {
            get
            {
                return glTileset;
            }
        }

        public int TileWidth
        {
            get
            {
                return tileWidth;
            }
        }

        public int TileHeight
        {
            get
            {
                return tileHeight;
            }
        }

        public int PixelWidth
        {
            get
            {
                return pixelWidth;
            }
        }

        public int PixelHeight
        {
            get
            {
                return pixelHeight;
            }
        }

        public int MaxTileCount
        {
            get
            {
                return maxTileCount;
            }
        }

        /// <summary>
        /// Returns the array itself, so writes by a caller change this tileset's coordinates.
        /// </summary>
        public int[] X1
        {
            get
            {
                return x1;
            }
        }

        public int[] Y1
        {
            get
            {
                return y1;
            }
        }

        public int SpaceTile
        {
            get { return spaceTile; }
            set { spaceTile = value; }
        }

        // Constructor
        public Tileset(Exec.Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "Tileset (Name: \"" + name + "\")";
        }

        /// <summary>
        /// Leaves an empty tileset: maxTileCount is 0, so every tile-index check fails until data
        /// is loaded.
        /// </summary>
        public void Constructor()
        {
            base.Constructor();
            dataType = Liquid.DataType.Tileset;
            fileFilter = "Tileset files (*.lts)|*.lts";
            palette = null;
            image = null;
            tileWidth = 0;
            tileHeight = 0;
            pixelWidth = 0;
            pixelHeight = 0;
            tileSpaceX = 0;
            tileSpaceY = 0;
            tilesAcross = 0;
            tilesDown = 0;
            maxTileCount = 0;
            isAvailable = null;
            x1 = null;
            y1 = null;
            palette = null;
            characterMap = null;
            spaceTile = 0;
            glTileset = null;

            RegisterEvent("dispose");
        }

        public void Constructor(Image image, int tileWidth=0, int tileHeight=0, int pixelWidth=0, int pixelHeight=0, int tileSpaceX=0, int tileSpaceY=0)
        {
            if (image == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            base.Constructor();
            dataType = Liquid.DataType.Tileset;
            fileFilter = "Tileset files (*.lts)|*.lts";
            this.image = sandbox.ObjectPool.Copy(image) as Image;
            // A zero tile size defaults to an eighth of the image, and a zero pixel size to the
            // tile size. For a 100-pixel-wide image with tileWidth 8 and tileSpaceX 1, tilesAcross
            // is (100 + 1) / 9 = 11, and the 11 tiles span 11 * 8 + 10 = 98 pixels.
            tileWidth = tileWidth == 0 ? image.Width / 8 : tileWidth;
            tileHeight = tileHeight == 0 ? image.Height / 8 : tileHeight;
            pixelWidth = pixelWidth == 0 ? tileWidth : pixelWidth;
            pixelHeight = pixelHeight == 0 ? tileHeight : pixelHeight;
            this.tileWidth = tileWidth;
            this.tileHeight = tileHeight;
            this.pixelWidth = pixelWidth;
            this.pixelHeight = pixelHeight;
            this.tileSpaceX = tileSpaceX;
            this.tileSpaceY = tileSpaceY;
            tilesAcross = (image.Width + tileSpaceX) / (tileWidth + tileSpaceX);
            tilesDown = (image.Height + tileSpaceY) / (tileHeight + tileSpaceY);
            maxTileCount = tilesAcross * tilesDown;
            isAvailable = new bool[maxTileCount];
            x1 = new int[maxTileCount];
            y1 = new int[maxTileCount];
            palette = new uint[256];
            characterMap = new int[256];
            spaceTile = 0;
            glTileset = new GLTileset(image.GLTexture, tileWidth, tileHeight, pixelWidth, pixelHeight, maxTileCount);
            // Places every grid cell and marks all of them available; it also sets isModified, so
            // a freshly built tileset counts as modified.
            mapTiles();

            RegisterEvent("dispose");
        }

        public void Constructor(string path)
        {
            base.Constructor();
            dataType = Liquid.DataType.Tileset;
            fileFilter = "Tileset files (*.lts)|*.lts";

            // Files ending in .tsx are read as XML through LoadXML, and anything else through
            // loadFile's binary format.
            if (path.EndsWith(".tsx"))
            {
                if (process.IsErrorRaised)
                {
                    return;
                }

                LoadXML(path);
            }
            else
            {
                loadFile(path);
            }

            RegisterEvent("dispose");
        }

        public void Constructor(Tileset tileset)
        {
            if (tileset == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            base.Constructor();
            dataType = Liquid.DataType.Tileset;
            fileFilter = "Tileset files (*.lts)|*.lts";
            // The image is made anew from the source image and every array is cloned, so later
            // edits to either tileset leave the other untouched.
            image = sandbox.ObjectFactory.NewImage(tileset.Image, thisId);
            tileWidth = tileset.tileWidth;
            tileHeight = tileset.tileHeight;
            pixelWidth = tileset.pixelWidth;
            pixelHeight = tileset.pixelHeight;
            tileSpaceX = tileset.tileSpaceX;
            tileSpaceY = tileset.tileSpaceY;
            tilesAcross = tileset.tilesAcross;
            tilesDown = tileset.tilesDown;
            maxTileCount = tileset.maxTileCount;
            isAvailable = (bool[])tileset.isAvailable.Clone();
            x1 = (int[])tileset.x1.Clone();
            y1 = (int[])tileset.y1.Clone();
            palette = (uint[])tileset.palette.Clone();
            characterMap = (int[])tileset.characterMap.Clone();
            spaceTile = tileset.SpaceTile;
            glTileset = new GLTileset(image.GLTexture, tileWidth, tileHeight, pixelWidth, pixelHeight, maxTileCount);


            // Unlike mapTiles, only the tiles the source had available are registered, keeping its
            // availability pattern.
            for (int tile = 0; tile < isAvailable.Length; tile++)
            {
                if (isAvailable[tile])
                {
                    int x1 = this.x1[tile];
                    int x2 = x1 + tileWidth;
                    int y1 = this.y1[tile];
                    int y2 = y1 + tileHeight;
                    glTileset.AddTile(tile, x1, y1, x2, y2);
                }
            }

            RegisterEvent("dispose");
        }

        public override void Deserialize(Stream stream)
        {
            try
            {
                // The reader is opened with leaveOpen, so disposing it does not close the stream
                // the caller owns.
                using (BinaryReader reader = new BinaryReader(stream, Encoding.Default, true))
                {
                    if (image == null)
                    {
                        image = sandbox.ObjectFactory.NewImage(thisId);
                    }

                    // The read order (image first, then the sizes, the arrays and spaceTile) must
                    // match Serialize exactly. tileSpaceX and tileSpaceY are not in the stream;
                    // the rebuilt tile positions come from the stored x1 and y1.
                    image.Deserialize(stream);
                    tileWidth = Reader.ReadInt(reader);
                    tileHeight = Reader.ReadInt(reader);
                    pixelWidth = Reader.ReadInt(reader);
                    pixelHeight = Reader.ReadInt(reader);
                    tilesAcross = Reader.ReadInt(reader);
                    tilesDown = Reader.ReadInt(reader);
                    maxTileCount = Reader.ReadInt(reader);
                    isAvailable = Reader.ReadBoolArray(reader);
                    x1 = Reader.ReadIntArray(reader);
                    y1 = Reader.ReadIntArray(reader);
                    palette = Reader.ReadUIntArray(reader);
                    characterMap = Reader.ReadIntArray(reader);
                    // The cast keeps only the low 16 bits of the stored value.
                    spaceTile = (ushort)Reader.ReadInt(reader);
                }

                // The previous GLTileset is freed before a new one is built on the loaded image's
                // texture. Any exception during reading or rebuilding is reported as
                // BadFileFormat.
                glTileset?.Free();
                glTileset = null;
                glTileset = new GLTileset(image.GLTexture, tileWidth, tileHeight, pixelWidth, pixelHeight, maxTileCount);

                for (int tile = 0; tile < isAvailable.Length; tile++)
                {
                    if (isAvailable[tile])
                    {
                        int x1 = this.x1[tile];
                        int x2 = x1 + tileWidth;
                        int y1 = this.y1[tile];
                        int y2 = y1 + tileHeight;
                        glTileset.AddTile(tile, x1, y1, x2, y2);
                    }
                }
            }
            catch (Exception)
            {
                RaiseError(ErrorCode.BadFileFormat, "");
            }
        }


        public override void Serialize(Stream stream)
        {
            try
            {
                using (BinaryWriter writer = new BinaryWriter(stream, Encoding.Default, true))
                {
                    // The field order here defines the format that Deserialize reads; any
                    // exception while writing is reported as Denied.
                    image.Serialize(stream);
                    Writer.Write(writer, tileWidth);
                    Writer.Write(writer, tileHeight);
                    Writer.Write(writer, pixelWidth);
                    Writer.Write(writer, pixelHeight);
                    Writer.Write(writer, tilesAcross);
                    Writer.Write(writer, tilesDown);
                    Writer.Write(writer, maxTileCount);
                    Writer.Write(writer, isAvailable);
                    Writer.Write(writer, x1);
                    Writer.Write(writer, y1);
                    Writer.Write(writer, palette);
                    Writer.Write(writer, characterMap);
                    Writer.Write(writer, spaceTile);
                }
            }
            catch (Exception)
            {
                RaiseError(ErrorCode.Denied, "");
            }
        }

        // Private

        private void init()
        {
            // The current image is released first; the pool copy of the temporary image becomes
            // the new one, and the temporary image is freed at the end.
            sandbox.ObjectPool.Free(image);
            image = null;

            // Draws a 128x128 checkerboard. Colors swap at every eighth row and at every eighth
            // column. Each row makes 16 column swaps, an even number, so it ends on the colors it
            // began with. Only the row swap flips the pattern, which gives 8x8 squares that line
            // up with the tiles.
            Image tempImage = sandbox.ObjectFactory.NewImage(128, 128, thisId);
            uint colora = 0xff606060;
            uint colorb = 0xff404040;
            int index = 0;

            for (int yy = 0; yy < 128; yy++)
            {
                if (yy % 8 == 0)
                {
                    Util.Swap(ref colora, ref colorb);
                }

                for (int xx = 0; xx < 128; xx++)
                {
                    if (xx % 8 == 0)
                    {
                        Util.Swap(ref colora, ref colorb);
                    }

                    tempImage.FastPoke(index++, colora);
                }
            }

            tempImage.IsModified = true;
            tempImage.IsRefreshed = false;
            this.image = sandbox.ObjectPool.Copy(tempImage) as Image;
            tileWidth = 8;
            tileHeight = 8;
            pixelWidth = 8;
            pixelHeight = 8;
            // 128 / 8 gives 16 tiles each way, 256 in all, and every one is mapped and available.
            tilesAcross = tempImage.Width / tileWidth;
            tilesDown = tempImage.Height / tileHeight;
            maxTileCount = tilesAcross * tilesDown;
            isAvailable = new bool[maxTileCount];
            x1 = new int[maxTileCount];
            y1 = new int[maxTileCount];
            palette = new uint[256];
            characterMap = new int[256];
            spaceTile = 0;
            glTileset?.Free();
            glTileset = null;
            glTileset = new GLTileset(tempImage.GLTexture, tileWidth, tileHeight, pixelWidth, pixelHeight, maxTileCount);
            mapTiles();
            sandbox.ObjectPool.Free(tempImage);
            tempImage = null;
        }

        protected override void create()
        {
            // A new in-memory tileset is marked modified because it has not been saved; createFile
            // instead saves straight away.
            initFileStructure();
            init();
            isModified = true;
        }

        protected override void createFile(string path)
        {
            string fullPath = process.FileManager.GetFullPath(path);
            initFileStructure(fullPath);
            init();
            saveFile();
        }

        protected override void loadFile(string path)
        {
            // FindMedia returns an empty string when nothing is found, which is reported as
            // FileNotFound with only the file name.
            string tp = process.FileManager.FindMedia(path);
            if (tp == "")
            {
                RaiseError(ErrorCode.FileNotFound, Path.GetFileName(path));
                return;
            }

            initFileStructure(tp);

            using (FileStream stream = File.OpenRead(tp))
            {
                Deserialize(stream);
            }

            // Cleared after reading, even if Deserialize raised BadFileFormat.
            isModified = false;
        }

        protected override void saveFile()
        {
            // File.Create truncates any existing file at path before the data is written.
            using (FileStream stream = File.Create(this.path))
            {
                Serialize(stream);
            }

            isModified = false;
            BroadcastEvent("dataSaved", "");
        }

        private void mapTiles()
        {
            for (int tile = 0; tile < maxTileCount; tile++)
            {
                // Tiles are numbered row-major: tile n sits at column n % tilesAcross and row n /
                // tilesAcross. With tilesAcross 11, 8-pixel tiles and spacing 1, tile 13 is column
                // 2, row 1, so x1 = 18 and y1 = 9.
                int x1 = tile % tilesAcross * (tileWidth + tileSpaceX);
                int x2 = x1 + tileWidth;
                int y1 = tile / tilesAcross * (tileHeight + tileSpaceY);
                int y2 = y1 + tileHeight;
                glTileset.AddTile(tile, x1, y1, x2, y2);
                this.isAvailable[tile] = true;
                this.x1[tile] = x1;
                this.y1[tile] = y1;
            }

            isModified = true;
        }

        private bool mapCharacter(int ch, int tile)
        {
            // Returns false after raising IllegalQuantity, so batch callers stop at the first bad
            // pair.
            if (ch < 0 || ch > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return false;
            }

            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return false;
            }

            // Mapping to an unavailable tile stores 0, yet for character 32 spaceTile still takes
            // the requested tile.
            characterMap[ch] = isAvailable[tile] ? tile : 0;

            if (ch == 32)
            {
                spaceTile = tile;
            }

            return true;
        }

        public void ClearTile(int tile, uint color = 0x00000000)
        {
            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (!isAvailable[tile])
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            int x1 = this.x1[tile];
            int y1 = this.y1[tile];

            // Each tile row starts at row * image.Width + x1 in the flat pixel array; the default
            // fill color is 0.
            for (int yy = y1; yy < y1 + tileHeight; yy++)
            {
                int index = yy * image.Width + x1;

                for (int xx = x1; xx < x1 + tileWidth; xx++)
                {
                    image.FastPoke(index++, color);
                }
            }

            isModified = true;
        }

        public void CopyTile(int tile, int source)
        {
            if (tile < 0 || tile >= maxTileCount || source < 0 || source >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (!isAvailable[tile] || !isAvailable[source])
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            int x1 = this.x1[tile];
            int y1 = this.y1[tile];
            int x2 = this.x1[source];
            int y2 = this.y1[source];

            // The source row y2 advances together with the destination row, so source row k lands
            // on destination row k.
            for (int yy = y1; yy < y1 + tileHeight; yy++)
            {
                int indexA = yy * image.Width + x1;
                int indexB = y2 * image.Width + x2;

                for (int xx = x1; xx < x1 + tileWidth; xx++)
                {
                    uint color = image.Data[indexB++];
                    image.FastPoke(indexA++, color);
                }

                y2++;
            }

            isModified = true;
        }

        public void CustomTile(int tile, int scanLine, string data, uint[] palette = null)
        {
            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (!isAvailable[tile])
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            if (scanLine < 0 || scanLine >= tileHeight || data.Length != tileWidth)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            // A null palette argument falls back to the tileset's own palette, which is set
            // through Palette.
            if (palette == null)
            {
                palette = this.palette;
            }

            int x1 = this.x1[tile];
            // Each character of data is a palette index, so a character with code 3 writes
            // palette[3]. data must be exactly tileWidth long, and a character above 255 stops the
            // write after the earlier pixels are already set.
            int index = (y1[tile] + scanLine) * image.Width + x1;

            foreach (char ch in data)
            {
                if (ch < 0 || ch > 255)
                {
                    RaiseError(ErrorCode.IllegalQuantity, "");
                    return;
                }

                uint color = palette[ch];
                image.FastPoke(index++, color);
            }

            isModified = true;
        }

        public void CustomTile(int tile, string[] data, uint[] palette = null)
        {
            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (!isAvailable[tile])
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            // data must hold exactly tileHeight rows. A row of the wrong length or a character
            // above 255 stops the write, leaving the earlier rows already drawn.
            if (data.Length != tileHeight)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (palette == null)
            {
                palette = this.palette;
            }

            int x1 = this.x1[tile];
            int y1 = this.y1[tile];
            int yy = 0;

            foreach (string str in data)
            {
                if (str.Length != tileWidth)
                {
                    RaiseError(ErrorCode.IllegalQuantity, "");
                    return;
                }

                int index = (y1 + yy) * image.Width + x1;

                foreach (char ch in str)
                {
                    if (ch < 0 || ch > 255)
                    {
                        RaiseError(ErrorCode.IllegalQuantity, "");
                        return;
                    }

                    uint color = palette[ch];
                    image.FastPoke(index++, color);
                }

                yy++;
            }

            isModified = true;
        }

        public int GetWidth(string tiles)
        {
            // Each character of tiles is a tile index, in the form LookupChars produces. The width
            // is the count times pixelWidth, so five tiles at pixelWidth 8 give 40, and any
            // out-of-range or unavailable tile yields 0.
            int w = 0;

            for (int i = 0; i < tiles.Length; i++)
            {
                char ch = tiles[i];

                // A char is unsigned, so only the upper bound needs checking.
                if (ch >= maxTileCount)
                {
                    RaiseError(ErrorCode.IllegalQuantity, "");
                    return 0;
                }

                if (!isAvailable[ch])
                {
                    RaiseError(ErrorCode.Denied, "");
                    return 0;
                }

                w += pixelWidth;
            }

            return w;
        }

        public bool IsAvailable(int tile)
        {
            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return false;
            }

            return isAvailable[tile];
        }

        public int LookupChar(int ch)
        {
            if (ch < 0 || ch > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return 0;
            }

            return characterMap[ch];
        }

        public string LookupChars(string text)
        {
            // Builds a string whose characters are tile indexes, the form GetWidth takes; any code
            // above 255 returns an empty string.
            string str = "";

            foreach (char ch in text)
            {
                if (ch < 0 || ch > 255)
                {
                    RaiseError(ErrorCode.IllegalQuantity, "");
                    return "";
                }

                str += (char)characterMap[ch];
            }

            return str;
        }

        public void MapAll()
        {
            // Maps character n to tile n. With more than 256 tiles, the call at character 256
            // raises IllegalQuantity and stops, leaving 0 to 255 mapped.
            int ch = 0;

            for (int tile = 0; tile < maxTileCount; tile++)
            {
                if (!mapCharacter(ch, tile))
                {
                    return;
                }

                ch++;
            }
        }

        public void MapCharacter(int ch, int tile)
        {
            mapCharacter(ch, tile);
        }

        public void MapCharacters(int ch, int tile, int count)
        {
            // Maps count consecutive characters to consecutive tiles: ch 65, tile 10, count 26
            // sends 'A' to 'Z' to tiles 10 to 35. Mapping stops at the first out-of-range pair and
            // keeps the earlier ones.
            if (count < 1)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            for (int i = 1; i <= count; i++)
            {
                if (!mapCharacter(ch, tile))
                {
                    return;
                }

                ch++;
                tile++;
            }
        }

        public void MapTheseCharacters(string text, int tile)
        {
            // Characters of text get consecutive tiles starting at tile, in order. A repeated
            // character ends up on the tile of its last occurrence, and empty text maps nothing.
            foreach (char ch in text)
            {
                if (!mapCharacter(ch, tile))
                {
                    return;
                }

                tile++;
            }
        }

        public void Palette(int index, uint color)
        {
            if (index < 0 || index > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            // Entries set here are used by CustomTile when it is given no palette.
            palette[index] = color;
            isModified = true;
        }

        public void Roll(int tile, ScrollDirection scrollDirection, int count = 1)
        {
            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (!isAvailable[tile])
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            if (count < 0 || count > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            // The rectangle corners passed on are inclusive, hence the - 1; count must lie between
            // 0 and 255.
            int x1 = this.x1[tile];
            int y1 = this.y1[tile];
            image.Roll(scrollDirection, x1, y1, x1 + tileWidth - 1, y1 + tileHeight - 1, count);
            isModified = true;
        }

        public void Scroll(int tile, ScrollDirection scrollDirection, int count = 1)
        {
            if (tile < 0 || tile >= maxTileCount)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (!isAvailable[tile])
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            if (count < 0 || count > 255)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            // Uses the same inclusive tile rectangle and count range as Roll.
            int x1 = this.x1[tile];
            int y1 = this.y1[tile];
            image.Scroll(scrollDirection, x1, y1, x1 + tileWidth - 1, y1 + tileHeight - 1, count);
            isModified = true;
        }

        // Private

        private int getNamedInt(XmlAttributeCollection attributes, string name)
        {
            if (attributes == null)
            {
                RaiseError(ErrorCode.Denied, "");
                return 0;
            }

            // A missing attribute gives 0; only a missing attribute collection raises Denied.
            XmlNode node = attributes.GetNamedItem(name);

            if (node == null || node.Value == null)
            {
                return 0;
            }

            return Util.Int(node.Value);
        }

        private string getNamedString(XmlAttributeCollection attributes, string name)
        {
            if (attributes == null)
            {
                RaiseError(ErrorCode.Denied, "");
                return "";
            }

            // A missing attribute gives an empty string.
            XmlNode node = attributes.GetNamedItem(name);

            if (node == null || node.Value == null)
            {
                return "";
            }

            return node.Value;
        }

        // Public

        public void LoadXML(string path)
        {
            // Reads a .tsx tileset: tilewidth, tileheight and spacing come from the root tileset
            // element, and source from its first image child. Spacing applies on both axes, and
            // pixel size equals tile size. A missing node or a load failure raises Denied, and an
            // image source that FindMedia cannot resolve raises FileNotFound.
            string tp = process.FileManager.FindMedia(path);

            if (tp == "")
            {
                RaiseError(ErrorCode.FileNotFound, Path.GetFileName(path));
                return;
            }

            XmlDocument document = new XmlDocument();

            if (document == null)
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            try
            {
                document.Load(tp);
            }
            catch
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            if (document.DocumentElement == null)
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            // The absolute path /tileset requires tileset to be the document's root element.
            XmlNode tilesetNode = document.DocumentElement.SelectSingleNode("/tileset");

            if (tilesetNode == null)
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            XmlAttributeCollection attributes = tilesetNode.Attributes;
            int tilewidth = getNamedInt(attributes, "tilewidth");
            int tileheight = getNamedInt(attributes, "tileheight");
            int spacing = getNamedInt(attributes, "spacing");
            // image[1] is the XPath for the first image child.
            XmlNode imageNode = tilesetNode.SelectSingleNode("image[1]");

            if (imageNode == null)
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            attributes = imageNode.Attributes;
            string source = getNamedString(attributes, "source");
            string tempPath = process.FileManager.FindMedia(source);

            if (tempPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, Path.GetFileName(source));
                return;
            }

            image = sandbox.ObjectFactory.NewImage(tempPath, thisId);
            this.tileWidth = tilewidth;
            tileHeight = tileheight;
            pixelWidth = tilewidth;
            pixelHeight = tileheight;
            tileSpaceX = spacing;
            tileSpaceY = spacing;
            tilesAcross = (image.Width + tileSpaceX) / (tilewidth + tileSpaceX);
            tilesDown = (image.Height + tileSpaceY) / (tileheight + tileSpaceY);
            maxTileCount = tilesAcross * tilesDown;
            isAvailable = new bool[maxTileCount];
            x1 = new int[maxTileCount];
            y1 = new int[maxTileCount];
            palette = new uint[256];
            characterMap = new int[256];
            spaceTile = 0;
            glTileset = new GLTileset(image.GLTexture, tilewidth, tileheight, pixelWidth, pixelHeight, maxTileCount);
            // As with the image constructor, every tile is placed on the spacing grid and marked
            // available.
            mapTiles();
        }

        // Virtual

        protected override void dispose()
        {
            // GL resources are freed and listeners are told before the base dispose runs.
            glTileset?.Free();
            BroadcastEvent("dispose", "");
            base.dispose();
        }

        protected override void shutdown()
        {
            // The image goes back to the pool; glTileset is only dropped here, while dispose is
            // where it is freed.
            sandbox.ObjectPool.Free(image);
            image = null;
            glTileset = null;
            base.shutdown();

            isAvailable = null;
            x1 = null;
            y1 = null;
            palette = null;
            characterMap = null;
        }
    }
}
