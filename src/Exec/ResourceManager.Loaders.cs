/*
 * Turns files into textures and fonts, and writes pixel arrays back out as image files. Images
 * come in through FreeImage as 32-bit bitmaps, which are flipped to top-row-first order with red
 * and blue swapped into the project's 0xAABBGGRR layout. SaveImage reverses both steps before
 * handing the bitmap to FreeImage. LoadFont rasterises each character through native FreeType
 * calls declared in the nested class. It keeps a texture per glyph and then copies every glyph
 * into one shared atlas that the font's tiles index by character code.
 */
using System.Runtime.InteropServices;
using FreeImageAPI;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Exec;

/// <summary>
/// The loaders that turn files into GL resources: images through FreeImage, fonts through
/// FreeType.
/// </summary>
public partial class ResourceManager
{
    /// <summary>
    /// Forwards the limit held by Sprockets.Graphics, so both names give the same value.
    /// </summary>
    public static int MaxTextureSize => Sprockets.Graphics.MaxTextureSize;

    /// <summary>
    /// Any format FreeImage reads, by content or else by extension. Returns null when the file
    /// cannot be read.
    /// </summary>
    public static GLTexture LoadImage(string path)
    {
        // The second argument 0 lets FreeImage choose how much of the file to read when it looks
        // for a format signature; only when that fails is the extension tried.
        FREE_IMAGE_FORMAT format = FreeImage.GetFileType(path, 0);
        if (format == FREE_IMAGE_FORMAT.FIF_UNKNOWN)
        {
            format = FreeImage.GetFIFFromFilename(path);
        }
        if (format == FREE_IMAGE_FORMAT.FIF_UNKNOWN)
        {
            return null;
        }
        FIBITMAP loaded = FreeImage.Load(format, path, FREE_IMAGE_LOAD_FLAGS.DEFAULT);
        if (loaded.IsNull)
        {
            return null;
        }
        // Converting to 32 bits gives every source format one pixel size, so each row is width*4
        // bytes. The original bitmap is freed at once, whether or not the conversion worked.
        FIBITMAP bitmap = FreeImage.ConvertTo32Bits(loaded);
        FreeImage.Unload(loaded);
        if (bitmap.IsNull)
        {
            return null;
        }
        int width = (int)FreeImage.GetWidth(bitmap);
        int height = (int)FreeImage.GetHeight(bitmap);
        uint[] data = new uint[width * height];
        // Marshal.Copy has no uint[] overload, so each row goes through an int[] buffer and is
        // cast per pixel.
        int[] row = new int[width];
        IntPtr bits = FreeImage.GetBits(bitmap);
        // FreeImage stores the bottom row first, and blue in the low byte.
        for (int y = 0; y < height; y++)
        {
            // Output row y reads source row height-1-y. With height 4, output row 0 comes from
            // source row 3.
            Marshal.Copy(bits + (height - 1 - y) * width * 4, row, 0, width);
            for (int x = 0; x < width; x++)
            {
                data[y * width + x] = Sprockets.Color.SwapRedBlue((uint)row[x]);
            }
        }
        FreeImage.Unload(bitmap);
        return new GLTexture(width, height, data);
    }

    /// <summary>
    /// data is read top row first, width*height pixels in 0xAABBGGRR, the layout LoadImage returns.
    /// </summary>
    public static bool SaveImage(FREE_IMAGE_FORMAT format, FREE_IMAGE_SAVE_FLAGS flags, string path,
        int width, int height, uint[] data)
    {
        FIBITMAP bitmap = FreeImage.Allocate(width, height, 32);
        int[] row = new int[width];
        IntPtr bits = FreeImage.GetBits(bitmap);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                row[x] = (int)Sprockets.Color.SwapRedBlue(data[y * width + x]);
            }
            // Rows go back bottom first, mirroring the flip in LoadImage.
            Marshal.Copy(row, 0, bits + (height - 1 - y) * width * 4, width);
        }
        // FreeImage writes JPEG only from 24-bit pixels and GIF only from 8-bit palettised ones;
        // both lose the alpha.
        if (format == FREE_IMAGE_FORMAT.FIF_JPEG || format == FREE_IMAGE_FORMAT.FIF_GIF)
        {
            FIBITMAP converted = FreeImage.ConvertTo24Bits(bitmap);
            FreeImage.Unload(bitmap);
            bitmap = converted;
        }
        if (format == FREE_IMAGE_FORMAT.FIF_GIF)
        {
            // Wu quantisation takes the 24-bit bitmap from the step above down to an 8-bit
            // palette. Every replaced bitmap is unloaded, so only one stays alive.
            FIBITMAP converted = FreeImage.ColorQuantize(bitmap, FREE_IMAGE_QUANTIZE.FIQ_WUQUANT);
            FreeImage.Unload(bitmap);
            bitmap = converted;
        }
        // The result is FreeImage's own success flag. The bitmap is freed whether or not the save
        // worked.
        bool saved = FreeImage.Save(format, bitmap, path, flags);
        FreeImage.Unload(bitmap);
        return saved;
    }

    /// <summary>
    /// Renders the characters first..last of a TrueType or OpenType file at size pixels per em.
    /// Each character gets its own glyph texture, and all glyphs are also packed into one atlas
    /// texture (one pixel apart, in rows 1024 pixels wide) that the font's tiles point into.
    /// </summary>
    public static GLFont LoadFont(string path, int size, int first, int last)
    {
        // This is only the starting row width; a single glyph wider than this widens the atlas.
        const int ATLAS_WIDTH = 1024;
        int error = FreeType.FT_Init_FreeType(out IntPtr library);
        if (error != 0)
        {
            throw new IOException($"FreeType cannot start (error {error})");
        }
        // The finally block releases the FreeType library on every path, including a failed
        // FT_New_Face.
        try
        {
            error = FreeType.FT_New_Face(library, path, IntPtr.Zero, out IntPtr face);
            if (error != 0)
            {
                throw new IOException($"Cannot load font {path} (FreeType error {error})");
            }
            FreeType.FaceRec faceRec = Marshal.PtrToStructure<FreeType.FaceRec>(face);
            string fontName = Marshal.PtrToStringAnsi(faceRec.family_name);
            // A width of 0 tells FreeType to use the height for both dimensions.
            FreeType.FT_Set_Pixel_Sizes(face, 0, (uint)size);

            Dictionary<int, GLCharacter> characters = new Dictionary<int, GLCharacter>();
            // Both arrays are indexed directly by character code, so slots below first stay
            // unused.
            int[] atlasX = new int[last + 1];
            int[] atlasY = new int[last + 1];
            int penX = 0;
            int penY = 0;
            int rowHeight = 0;
            int atlasWidth = ATLAS_WIDTH;
            for (int c = first; c <= last; c++)
            {
                FreeType.FT_Load_Char(face, (UIntPtr)c, FreeType.FT_LOAD_RENDER);
                // The slot is read again after every FT_Load_Char, because each load overwrites
                // the same glyph slot.
                FreeType.GlyphSlotRec glyph = Marshal.PtrToStructure<FreeType.GlyphSlotRec>(faceRec.glyph);
                int w = (int)glyph.bitmap.width;
                int h = (int)glyph.bitmap.rows;
                uint[] data = new uint[w * h];
                byte[] row = new byte[w];
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(glyph.bitmap.buffer + y * glyph.bitmap.pitch, row, 0, w);
                    for (int x = 0; x < w; x++)
                    {
                        // Coverage becomes alpha over white, so a coverage byte of 128 gives
                        // 0x80FFFFFF.
                        data[y * w + x] = ((uint)row[x] << 24) | 0x00FFFFFF;
                    }
                }
                // advance_x is in 26.6 fixed point, and adding 32 before the shift rounds to the
                // nearest pixel: 1000 gives (1032 >> 6) = 16.
                int advance = (int)(((long)glyph.advance_x + 32) >> 6);
                characters[c] = new GLCharacter(new GLTexture(w, h, data),
                    new System.Drawing.Point(glyph.bitmap_left, glyph.bitmap_top), advance);

                // A new row starts when the glyph would pass the right edge, unless the row is
                // still empty. With 300-wide glyphs at 0, 301 and 602, the next one at 903 would
                // end at 1203, so it wraps.
                if (penX + w > atlasWidth && penX > 0)
                {
                    penX = 0;
                    // Rows are also kept one pixel apart, and each row is as tall as its tallest
                    // glyph.
                    penY += rowHeight + 1;
                    rowHeight = 0;
                }
                atlasX[c] = penX;
                atlasY[c] = penY;
                // Earlier placements stay valid after widening, because the copy below uses the
                // final atlasWidth as its stride.
                atlasWidth = Math.Max(atlasWidth, w);
                penX += w + 1;
                rowHeight = Math.Max(rowHeight, h);
            }
            FreeType.FT_Done_Face(face);

            // The height is at least 1, so a range that places no glyph still gives a 1-pixel-high
            // atlas.
            int atlasHeight = Math.Max(1, penY + rowHeight);
            uint[] atlasData = new uint[atlasWidth * atlasHeight];
            // ClampToEdge stops sampling near a tile's edge from wrapping to the opposite side of
            // the atlas.
            GLTexture atlas = new GLTexture(atlasWidth, atlasHeight, atlasData,
                OpenTK.Graphics.OpenGL.TextureWrapMode.ClampToEdge, false);
            GLTile[] tiles = new GLTile[last + 1];
            for (int c = first; c <= last; c++)
            {
                GLTexture glyphTexture = characters[c].Texture;
                for (int y = 0; y < glyphTexture.Height; y++)
                {
                    // Each glyph row goes to its own atlas row. A glyph at (301, 0) puts its row 2
                    // at index 2*atlasWidth+301.
                    Array.Copy(glyphTexture.Data, y * glyphTexture.Width, atlasData,
                        (atlasY[c] + y) * atlasWidth + atlasX[c], glyphTexture.Width);
                }
                // Each tile is given its glyph's top-left corner in the atlas and that corner plus
                // the glyph's size.
                tiles[c] = new GLTile(atlas, atlasX[c], atlasY[c],
                    atlasX[c] + glyphTexture.Width, atlasY[c] + glyphTexture.Height);
            }
            return new GLFont(fontName, size, atlas, tiles, characters);
        }
        finally
        {
            FreeType.FT_Done_FreeType(library);
        }
    }

    /// <summary>
    /// The few FreeType 2 calls LoadFont makes (libfreetype.so.6). The records are read only up
    /// to the fields used; FT_Long, FT_Pos and FT_Fixed are C longs, pointer sized on Linux.
    /// </summary>
    private static class FreeType
    {
        /// <summary>
        /// Every import below binds to this shared object name.
        /// </summary>
        private const string LIB = "libfreetype.so.6";
        /// <summary>
        /// FreeType's FT_LOAD_RENDER flag makes FT_Load_Char also rasterise the glyph into the
        /// slot's bitmap.
        /// </summary>
        public const int FT_LOAD_RENDER = 4;

        [DllImport(LIB)]
        public static extern int FT_Init_FreeType(out IntPtr library);

        [DllImport(LIB)]
        public static extern int FT_Done_FreeType(IntPtr library);

        [DllImport(LIB)]
        public static extern int FT_New_Face(IntPtr library, string path, IntPtr faceIndex, out IntPtr face);

        [DllImport(LIB)]
        public static extern int FT_Done_Face(IntPtr face);

        [DllImport(LIB)]
        public static extern int FT_Set_Pixel_Sizes(IntPtr face, uint width, uint height);

        [DllImport(LIB)]
        public static extern int FT_Load_Char(IntPtr face, UIntPtr charCode, int loadFlags);

        [StructLayout(LayoutKind.Sequential)]
        public struct FaceRec
        {
            /// <summary>
            /// Sequential layout means each field must keep its native size and order, so that
            /// family_name and glyph land at the right offsets.
            /// </summary>
            public IntPtr num_faces, face_index, face_flags, style_flags, num_glyphs;
            public IntPtr family_name, style_name;
            public int num_fixed_sizes;
            public IntPtr available_sizes;
            public int num_charmaps;
            public IntPtr charmaps;
            public IntPtr generic_data, generic_finalizer;
            public IntPtr bbox_xMin, bbox_yMin, bbox_xMax, bbox_yMax;
            public ushort units_per_EM;
            public short ascender, descender, height, max_advance_width, max_advance_height;
            public short underline_position, underline_thickness;
            public IntPtr glyph;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Bitmap
        {
            public uint rows;
            public uint width;
            /// <summary>
            /// pitch is bytes per row; LoadFont steps by it but copies only width bytes, one
            /// coverage byte per pixel.
            /// </summary>
            public int pitch;
            public IntPtr buffer;
            public ushort num_grays;
            public byte pixel_mode, palette_mode;
            public IntPtr palette;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct GlyphSlotRec
        {
            public IntPtr library, face, next;
            public uint glyph_index;
            public IntPtr generic_data, generic_finalizer;
            /// <summary>
            /// The glyph metrics and advance vector are flattened into single fields so that the
            /// offsets of advance_x and bitmap stay correct.
            /// </summary>
            public IntPtr metrics_width, metrics_height, metrics_horiBearingX, metrics_horiBearingY;
            public IntPtr metrics_horiAdvance, metrics_vertBearingX, metrics_vertBearingY, metrics_vertAdvance;
            public IntPtr linearHoriAdvance, linearVertAdvance;
            public IntPtr advance_x, advance_y;
            public int format;
            public Bitmap bitmap;
            public int bitmap_left;
            public int bitmap_top;
        }
    }
}
