using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace BrivoZo.Sprockets
{
    /// <summary>
    /// Blend factor named by its GL value; scripts pass the raw GL constant (OpenTK 2.0 splits the
    /// factors into BlendingFactorSrc and BlendingFactorDest).
    /// </summary>
    public enum BlendingFactor
    {
        Zero = 0, One = 1, SrcColor = 0x0300, OneMinusSrcColor = 0x0301, SrcAlpha = 0x0302,
        OneMinusSrcAlpha = 0x0303, DstAlpha = 0x0304, OneMinusDstAlpha = 0x0305, DstColor = 0x0306,
        OneMinusDstColor = 0x0307, SrcAlphaSaturate = 0x0308
    }

    /// <summary>
    /// Static GL state shared by the 2D drawer (Ortho) and the 3D drawer (Perspective). Colours are
    /// packed with red in the low byte and alpha in the high byte (0xAABBGGRR), the layout of
    /// texture data, so 0xFF0000FF is opaque red.
    /// </summary>
    public static partial class Graphics
    {
        #region nested types

        public enum Tool
        {
            Sprite, Tile, Text, Line, Point, Rectangle, RectangleFill, Triangle, TriangleFill, Ellipse,
            EllipseFill, BezierCurve, GhostRectangle, ClipBegin, ClipEnd, DepthLink, DepthRegion
        }

        /// <summary>
        /// One recorded draw of a display list: Count vertices from vertex Index of the list's
        /// untextured (data1) or textured (data2) array.
        /// </summary>
        public class DrawInstruction
        {
            public Tool Tool { get; set; }
            public PrimitiveType PrimitiveType { get; set; }
            public int Index { get; set; }
            public int Count { get; set; }
            public bool IsTextureMapped { get; set; }
            public int Handle { get; set; }
        }

        #endregion

        #region fields

        const string VERTEX_SHADER = @"#version 120
varying vec4 color;
varying vec2 uv;
void main() {
  gl_Position = gl_ModelViewProjectionMatrix * gl_Vertex;
  color = gl_Color;
  uv = gl_MultiTexCoord0.xy;
}";

        const string FRAGMENT_SHADER = @"#version 120
uniform sampler2D texture0;
uniform bool textured;
uniform vec4 tint;
varying vec4 color;
varying vec2 uv;
void main() {
  vec4 c = color * tint;
  if (textured)
    c *= texture2D(texture0, uv);
  gl_FragColor = c;
}";

        static int program;
        static int tintLocation;
        static int texturedLocation;
        static int[] buffers = new int[2];

        static GLFramebuffer bound;
        static int targetWidth;
        static int targetHeight;
        static bool orthoLoaded;

        #endregion

        #region properties

        public static int MaxTextureSize { get; private set; } = 4096;

        /// <summary>
        /// Colour of the 2D primitives, and the modulation of sprites, tiles and text.
        /// </summary>
        public static uint Ink { get; set; } = 0xFFFFFFFF;

        /// <summary>
        /// Multiplies every colour drawn by either drawer.
        /// </summary>
        public static uint GlobalTint { get; set; } = 0xFFFFFFFF;

        #endregion

        #region setup

        public static void InitGL()
        {
            MaxTextureSize = GL.GetInteger(GetPName.MaxTextureSize);

            program = linkProgram(VERTEX_SHADER, FRAGMENT_SHADER);
            tintLocation = GL.GetUniformLocation(program, "tint");
            texturedLocation = GL.GetUniformLocation(program, "textured");
            GL.UseProgram(program);
            GL.Uniform1(GL.GetUniformLocation(program, "texture0"), 0);
            GL.GenBuffers(2, buffers);

            GL.Enable(EnableCap.Blend);
            GL.BlendFuncSeparate(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha, BlendingFactorSrc.One, BlendingFactorDest.OneMinusSrcAlpha);
            GL.Enable(EnableCap.DepthTest);
            GL.Enable(EnableCap.AlphaTest);
            GL.Disable(EnableCap.CullFace);
            GL.ClearDepth(1.0);
            GL.ClearStencil(0);
            GL.PixelStore(PixelStoreParameter.PackAlignment, 1);

            bound = null;
            targetWidth = 0;
            Bind(null);
        }

        /// <summary>
        /// Program calls this after the window (and so the GL context) is gone; GL objects are only
        /// deleted while a context is still current.
        /// </summary>
        public static void FreeGL()
        {
            if (OpenTK.Graphics.GraphicsContext.CurrentContext != null)
            {
                GL.DeleteBuffers(2, buffers);
                GL.DeleteProgram(program);
            }
            program = 0;
            bound = null;
            targetWidth = 0;
        }

        public static OpenTK.Graphics.OpenGL.ErrorCode GetError()
        {
            return GL.GetError();
        }

        /// <summary>
        /// Makes a framebuffer (null: the window) the drawing target, with the clips open on it. A
        /// new target, or a new window size, resets the 2D view to the target's pixels.
        /// </summary>
        public static void Bind(GLFramebuffer framebuffer)
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer == null ? 0 : framebuffer.Handle);
            int w = framebuffer == null ? Program.GameWindow.Width : framebuffer.Width;
            int h = framebuffer == null ? Program.GameWindow.Height : framebuffer.Height;
            if (framebuffer != bound || w != targetWidth || h != targetHeight)
            {
                bound = framebuffer;
                targetWidth = w;
                targetHeight = h;
                Ortho.View(w, h);
            }
            Ortho.applyClips();
        }

        /// <summary>
        /// Scales a w x h picture into maxW x maxH keeping its aspect, enlarging or shrinking it.
        /// </summary>
        public static void CalcImageScale(int w, int h, int maxW, int maxH, out int width, out int height, out double scaleX, out double scaleY)
        {
            CalcImageScale(w, h, maxW, maxH, out width, out height, out scaleX, out scaleY, Fit.Fit);
        }

        /// <summary>
        /// Stretch fills the box exactly, Fit keeps the aspect inside it, Fill keeps the aspect and
        /// covers it; None, Center and Tile keep the picture's own size.
        /// </summary>
        public static void CalcImageScale(int w, int h, int maxW, int maxH, out int width, out int height, out double scaleX, out double scaleY, Fit fit)
        {
            double rx = (double)maxW / w;
            double ry = (double)maxH / h;
            switch (fit)
            {
                case Fit.Stretch:
                    scaleX = rx;
                    scaleY = ry;
                    break;
                case Fit.Fit:
                    scaleX = scaleY = Math.Min(rx, ry);
                    break;
                case Fit.Fill:
                    scaleX = scaleY = Math.Max(rx, ry);
                    break;
                default:
                    scaleX = scaleY = 1.0;
                    break;
            }
            width = (int)Math.Round(w * scaleX);
            height = (int)Math.Round(h * scaleY);
        }

        #endregion

        #region state

        public static void Blend()
        {
            GL.Enable(EnableCap.Blend);
        }

        public static void NoBlend()
        {
            GL.Disable(EnableCap.Blend);
        }

        public static void BlendFunc(BlendingFactor sFactor, BlendingFactor dFactor)
        {
            GL.BlendFunc((BlendingFactorSrc)sFactor, (BlendingFactorDest)dFactor);
        }

        /// <summary>
        /// The depth function of the 3D drawer. The 2D drawer always writes (its depth is the pick
        /// value, see Ortho.DepthLink).
        /// </summary>
        public static void DepthFunc(DepthFunction function)
        {
            Perspective.depthFunction = function;
        }

        /// <summary>
        /// With the depth test off nothing writes depth, so 2D drawing leaves the pick unchanged.
        /// </summary>
        public static void DepthTest()
        {
            GL.Enable(EnableCap.DepthTest);
        }

        public static void NoDepthTest()
        {
            GL.Disable(EnableCap.DepthTest);
        }

        public static void ClearColor(uint color)
        {
            Vector4 c = toVector(color);
            GL.ClearColor(c.X, c.Y, c.Z, c.W);
        }

        public static void Clear()
        {
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
            Ortho.clearClips();
        }

        public static void ClearColorBuffer()
        {
            GL.Clear(ClearBufferMask.ColorBufferBit);
        }

        public static void ClearDepth(float depth)
        {
            GL.ClearDepth(depth);
        }

        public static void ClearDepthBuffer()
        {
            GL.Clear(ClearBufferMask.DepthBufferBit);
        }

        public static void ClearStencilBuffer()
        {
            GL.Clear(ClearBufferMask.StencilBufferBit);
            Ortho.clearClips();
        }

        public static void LineWidth(float width)
        {
            GL.LineWidth(width);
        }

        public static void PointSize(float size)
        {
            GL.PointSize(size);
        }

        public static void LoadIdentity()
        {
            GL.LoadIdentity();
        }

        public static void PushMatrix()
        {
            GL.PushMatrix();
        }

        public static void PopMatrix()
        {
            GL.PopMatrix();
        }

        /// <summary>
        /// Degrees about the z axis (the 2D rotation).
        /// </summary>
        public static void Rotate(float angle)
        {
            GL.Rotate(angle, 0.0f, 0.0f, 1.0f);
        }

        /// <summary>
        /// Degrees about x, then y, then z.
        /// </summary>
        public static void Rotate(float x, float y, float z)
        {
            GL.Rotate(x, 1.0f, 0.0f, 0.0f);
            GL.Rotate(y, 0.0f, 1.0f, 0.0f);
            GL.Rotate(z, 0.0f, 0.0f, 1.0f);
        }

        public static void Scale(float x, float y, float z)
        {
            GL.Scale(x, y, z);
        }

        public static void Translate(float x, float y, float z)
        {
            GL.Translate(x, y, z);
        }

        /// <summary>
        /// Clips drawing to a rectangle given from the top left of the target; an empty rectangle
        /// turns clipping off.
        /// </summary>
        public static void Scissor(int x, int y, int w, int h)
        {
            if (w <= 0 || h <= 0)
            {
                GL.Disable(EnableCap.ScissorTest);
                return;
            }
            GL.Enable(EnableCap.ScissorTest);
            GL.Scissor(x, targetHeight - y - h, w, h);
        }

        #endregion

        #region helpers

        static Vector4 toVector(uint color)
        {
            return new Vector4((color & 0xFF) / 255.0f, ((color >> 8) & 0xFF) / 255.0f, ((color >> 16) & 0xFF) / 255.0f, (color >> 24) / 255.0f);
        }

        static int compileShader(ShaderType type, string source)
        {
            int shader = GL.CreateShader(type);
            GL.ShaderSource(shader, source);
            GL.CompileShader(shader);
            GL.GetShader(shader, ShaderParameter.CompileStatus, out int status);
            if (status == 0)
            {
                string log = GL.GetShaderInfoLog(shader);
                GL.DeleteShader(shader);
                throw new InvalidOperationException(log);
            }
            return shader;
        }

        /// <summary>
        /// Without a vertex stage the fixed-function vertex processing feeds the fragment shader.
        /// Throws with the GL log when a stage does not compile or the program does not link.
        /// </summary>
        static int linkProgram(string vertexSource, string fragmentSource)
        {
            int vs = vertexSource == null ? 0 : compileShader(ShaderType.VertexShader, vertexSource);
            int fs = compileShader(ShaderType.FragmentShader, fragmentSource);
            int p = GL.CreateProgram();
            if (vs != 0)
                GL.AttachShader(p, vs);
            GL.AttachShader(p, fs);
            GL.LinkProgram(p);
            GL.GetProgram(p, GetProgramParameterName.LinkStatus, out int status);
            if (vs != 0)
                GL.DeleteShader(vs);
            GL.DeleteShader(fs);
            if (status == 0)
            {
                string log = GL.GetProgramInfoLog(p);
                GL.DeleteProgram(p);
                throw new InvalidOperationException(log);
            }
            return p;
        }

        /// <summary>
        /// Selects the built-in program (or a shader's program) with its texture and tint.
        /// </summary>
        static void useProgram(int shaderProgram, int texture, uint tint)
        {
            GL.UseProgram(shaderProgram == 0 ? program : shaderProgram);
            if (shaderProgram == 0)
            {
                Vector4 t = toVector(tint);
                GL.Uniform4(tintLocation, t.X, t.Y, t.Z, t.W);
                GL.Uniform1(texturedLocation, texture != 0 ? 1 : 0);
            }
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, texture);
        }

        /// <summary>
        /// Interleaved vertices: position (posSize floats), colour (4), texture coordinate (2) and,
        /// when the stride leaves room, a normal (3).
        /// </summary>
        static void vertexArrays(int buffer, int stride, int posSize)
        {
            int s = stride * 4;
            GL.BindBuffer(BufferTarget.ArrayBuffer, buffer);
            GL.VertexPointer(posSize, VertexPointerType.Float, s, IntPtr.Zero);
            GL.ColorPointer(4, ColorPointerType.Float, s, (IntPtr)(posSize * 4));
            GL.TexCoordPointer(2, TexCoordPointerType.Float, s, (IntPtr)((posSize + 4) * 4));
            if (stride >= posSize + 9)
                GL.NormalPointer(NormalPointerType.Float, s, (IntPtr)((posSize + 6) * 4));
        }

        static void upload(int buffer, float[] data)
        {
            GL.BindBuffer(BufferTarget.ArrayBuffer, buffer);
            GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(data.Length * 4), data, BufferUsageHint.StreamDraw);
        }

        static void clientArrays(bool enable, bool normals)
        {
            ArrayCap[] caps = normals
                ? new[] { ArrayCap.VertexArray, ArrayCap.ColorArray, ArrayCap.TextureCoordArray, ArrayCap.NormalArray }
                : new[] { ArrayCap.VertexArray, ArrayCap.ColorArray, ArrayCap.TextureCoordArray };
            foreach (ArrayCap cap in caps)
            {
                if (enable)
                    GL.EnableClientState(cap);
                else
                    GL.DisableClientState(cap);
            }
            if (!enable)
                GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }

        #endregion
    }
}
