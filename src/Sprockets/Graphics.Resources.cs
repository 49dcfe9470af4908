using OpenTK.Graphics.OpenGL;

namespace BrivoZo.Sprockets;

/// <summary>
/// The GL resources: framebuffers, textures, tile sets, fonts and shaders. Pixel data is a uint
/// per pixel with red in the low byte (0xAABBGGRR), so it goes to GL as RGBA bytes; row 0 is the
/// top row and texture coordinate 0 on both axes.
/// </summary>
public static partial class Graphics
{
    /// <summary>
    /// A GL framebuffer object rendering into a colour texture, with a depth and stencil buffer.
    /// </summary>
    public class GLFramebuffer
    {
        private int handle;
        private int colorTexture;
        private int depthStencil;
        private readonly int width;
        private readonly int height;

        public int Handle => handle;
        public int Width => width;
        public int Height => height;
        public int ColorTexture => colorTexture;

        /// <summary>
        /// linearFilter smooths the colour texture when it is drawn scaled; otherwise it is drawn
        /// with sharp pixels. The texture starts cleared to transparent black.
        /// </summary>
        public GLFramebuffer(int width, int height, bool linearFilter)
        {
            this.width = width;
            this.height = height;
            int previousTexture = GL.GetInteger(GetPName.TextureBinding2D);
            int previousFramebuffer = GL.GetInteger(GetPName.FramebufferBinding);

            colorTexture = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, colorTexture);
            setTextureParameters(TextureWrapMode.ClampToEdge, linearFilter);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, width, height, 0,
                PixelFormat.Rgba, PixelType.UnsignedByte, new uint[width * height]);

            depthStencil = GL.GenRenderbuffer();
            GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depthStencil);
            GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.Depth24Stencil8, width, height);
            GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, 0);

            handle = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, handle);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                TextureTarget.Texture2D, colorTexture, 0);
            GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthStencilAttachment,
                RenderbufferTarget.Renderbuffer, depthStencil);

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, previousFramebuffer);
            GL.BindTexture(TextureTarget.Texture2D, previousTexture);
        }

        public void Free()
        {
            if (handle != 0)
            {
                GL.DeleteFramebuffer(handle);
                GL.DeleteRenderbuffer(depthStencil);
                GL.DeleteTexture(colorTexture);
            }
            handle = 0;
            depthStencil = 0;
            colorTexture = 0;
        }
    }

    /// <summary>
    /// Pixel data kept on the CPU side (Data, which drawing code writes) and mirrored in a GL
    /// texture. The array passed in is kept, not copied. The GL texture is made and filled when
    /// Handle is first read; after that Update sends Data again.
    /// </summary>
    public class GLTexture
    {
        private int handle;
        private readonly int width;
        private readonly int height;
        private readonly uint[] data;
        private readonly TextureWrapMode textureWrapMode;
        private bool linearFilter;

        public int Width => width;
        public int Height => height;
        public int Size => width * height;
        public uint[] Data => data;
        public TextureWrapMode TextureWrapMode => textureWrapMode;
        public bool LinearFilter => linearFilter;

        public int Handle
        {
            get
            {
                if (handle == 0)
                {
                    create();
                }
                return handle;
            }
        }

        /// <summary>
        /// A new texture is transparent black.
        /// </summary>
        public GLTexture(int width, int height) : this(width, height, new uint[width * height])
        {
        }

        public GLTexture(int width, int height, uint[] data) : this(width, height, data, TextureWrapMode.Repeat, false)
        {
        }

        public GLTexture(int width, int height, uint[] data, TextureWrapMode textureWrapMode, bool linearFilter)
        {
            this.width = width;
            this.height = height;
            this.data = data;
            this.textureWrapMode = textureWrapMode;
            this.linearFilter = linearFilter;
        }

        /// <summary>
        /// Copies the pixels into Data; Update sends them to GL.
        /// </summary>
        public void Set(uint[] data)
        {
            Array.Copy(data, this.data, Size);
        }

        public void Smooth(bool linearFilter)
        {
            this.linearFilter = linearFilter;
            if (handle != 0)
            {
                int previous = GL.GetInteger(GetPName.TextureBinding2D);
                GL.BindTexture(TextureTarget.Texture2D, handle);
                setTextureParameters(textureWrapMode, linearFilter);
                GL.BindTexture(TextureTarget.Texture2D, previous);
            }
        }

        /// <summary>
        /// Sends Data to the GL texture.
        /// </summary>
        public void Update()
        {
            if (handle == 0)
            {
                create();
                return;
            }
            int previous = GL.GetInteger(GetPName.TextureBinding2D);
            GL.BindTexture(TextureTarget.Texture2D, handle);
            GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, width, height, PixelFormat.Rgba, PixelType.UnsignedByte, data);
            GL.BindTexture(TextureTarget.Texture2D, previous);
        }

        /// <summary>
        /// Deletes the GL texture; Data stays.
        /// </summary>
        public void Free()
        {
            if (handle != 0)
            {
                GL.DeleteTexture(handle);
            }
            handle = 0;
        }

        private void create()
        {
            int previous = GL.GetInteger(GetPName.TextureBinding2D);
            handle = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, handle);
            setTextureParameters(textureWrapMode, linearFilter);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, width, height, 0,
                PixelFormat.Rgba, PixelType.UnsignedByte, data);
            GL.BindTexture(TextureTarget.Texture2D, previous);
        }
    }

    /// <summary>
    /// One tile of a texture: its pixel rectangle (X2, Y2 exclusive) and texture coordinates. A
    /// tile never added has a null Texture.
    /// </summary>
    public struct GLTile
    {
        public float TX1;
        public float TY1;
        public float TX2;
        public float TY2;
        public int X1;
        public int Y1;
        public int X2;
        public int Y2;
        public GLTexture Texture;

        public GLTile(GLTexture texture, int x1, int y1, int x2, int y2)
        {
            Texture = texture;
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
            TX1 = (float)x1 / texture.Width;
            TY1 = (float)y1 / texture.Height;
            TX2 = (float)x2 / texture.Width;
            TY2 = (float)y2 / texture.Height;
        }
    }

    /// <summary>
    /// Tiles cut from one texture, which stays owned by its image. Tiles of TileWidth x
    /// TileHeight source pixels are drawn PixelWidth x PixelHeight.
    /// </summary>
    public class GLTileset
    {
        private GLTexture texture;
        private GLTile[] tiles;
        private readonly int tileWidth;
        private readonly int tileHeight;
        private readonly int pixelWidth;
        private readonly int pixelHeight;

        public GLTexture Texture => texture;
        public GLTile[] Tiles => tiles;
        public int TileWidth => tileWidth;
        public int TileHeight => tileHeight;
        public int PixelWidth => pixelWidth;
        public int PixelHeight => pixelHeight;

        public GLTileset(GLTexture texture, int tileWidth, int tileHeight, int pixelWidth, int pixelHeight, int maxTiles)
        {
            this.texture = texture;
            this.tileWidth = tileWidth;
            this.tileHeight = tileHeight;
            this.pixelWidth = pixelWidth;
            this.pixelHeight = pixelHeight;
            tiles = new GLTile[maxTiles];
        }

        public void AddTile(int tile, int x1, int y1, int x2, int y2)
        {
            tiles[tile] = new GLTile(texture, x1, y1, x2, y2);
        }

        /// <summary>
        /// Drops the tiles; the texture belongs to the image and is not deleted.
        /// </summary>
        public void Free()
        {
            tiles = null;
            texture = null;
        }
    }

    /// <summary>
    /// One rendered glyph. Texture holds its pixels (white, the coverage in the alpha), Size is
    /// the texture's size, Bearing the offset of its top-left corner from the pen position on the
    /// baseline (Y counts up from the baseline) and Advance the pen movement to the next glyph.
    /// </summary>
    public class GLCharacter
    {
        public GLTexture Texture { get; }
        public System.Drawing.Point Bearing { get; }
        public int Advance { get; }
        public System.Drawing.Point Size => new System.Drawing.Point(Texture.Width, Texture.Height);

        public GLCharacter(GLTexture texture, System.Drawing.Point bearing, int advance)
        {
            Texture = texture;
            Bearing = bearing;
            Advance = advance;
        }
    }

    /// <summary>
    /// A font rendered at one size: a GLCharacter per character code, and all glyphs packed into
    /// Texture, where Tiles[code] is the glyph's rectangle.
    /// </summary>
    public class GLFont
    {
        public string FontName { get; }
        public int FontSize { get; }
        public GLTexture Texture { get; private set; }
        public GLTile[] Tiles { get; private set; }
        public Dictionary<int, GLCharacter> Characters { get; private set; }

        public GLFont(string fontName, int fontSize, GLTexture texture, GLTile[] tiles, Dictionary<int, GLCharacter> characters)
        {
            FontName = fontName;
            FontSize = fontSize;
            Texture = texture;
            Tiles = tiles;
            Characters = characters;
        }

        public void Free()
        {
            Texture?.Free();
            Texture = null;
            Tiles = null;
            Characters = null;
        }
    }

    /// <summary>
    /// A linked GL shader program.
    /// </summary>
    public class GLShader
    {
        private int handle;

        public int Handle => handle;

        public GLShader(int handle)
        {
            this.handle = handle;
        }

        public void Free()
        {
            if (handle != 0)
            {
                GL.DeleteProgram(handle);
            }
            handle = 0;
        }
    }

    /// <summary>
    /// Filter and wrap parameters of the bound 2D texture.
    /// </summary>
    private static void setTextureParameters(TextureWrapMode textureWrapMode, bool linearFilter)
    {
        int filter = (int)(linearFilter ? TextureMinFilter.Linear : TextureMinFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, filter);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, filter);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)textureWrapMode);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)textureWrapMode);
    }
}
