using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace BrivoZo.Sprockets
{
    public static partial class Graphics
    {
        /// <summary>
        /// Static 2D drawer over the bound target: pixel coordinates with the origin at the top
        /// left. Besides colour, every draw writes the current pick value into the depth buffer:
        /// DepthLink gives each (object id, region) pair a depth value, and ReadPick turns the
        /// depth under a pixel back into that pair.
        /// </summary>
        public static class Ortho
        {
            #region fields

            const float PIXEL_CENTER = 0.375f;
            /// <summary>
            /// Largest value a 24-bit depth buffer holds; it is the cleared depth (1.0), so it and 0
            /// never name a link.
            /// </summary>
            const int DEPTH_MAX = 0xFFFFFF;

            static int viewWidth;
            static int viewHeight;

            static int linkId;
            static int depth;
            static int[] pickIds = new int[1024];
            static int[] pickRegions = new int[1024];

            /// <summary>
            /// Open clips per framebuffer handle (0: the window); the stencil value inside the
            /// innermost clip is the number of clips open.
            /// </summary>
            static readonly Dictionary<int, Stack<Clip>> clipStacks = new Dictionary<int, Stack<Clip>>();

            class Clip
            {
                public int X1, Y1, X2, Y2;
                public float[] Matrix;
            }

            #endregion

            /// <summary>
            /// The last depth value handed out. Each DepthLink or DepthRegion takes the next one;
            /// the render engine sets it back to 0 when a frame begins.
            /// </summary>
            public static int DepthValue { get; set; }

            #region pick

            /// <summary>
            /// Everything drawn from here on is picked as (id, region).
            /// </summary>
            public static void DepthLink(int id, int region = 0)
            {
                DepthValue = DepthValue >= DEPTH_MAX - 1 ? 1 : DepthValue + 1;
                if (DepthValue >= pickIds.Length)
                {
                    Array.Resize(ref pickIds, pickIds.Length * 2);
                    Array.Resize(ref pickRegions, pickRegions.Length * 2);
                }
                pickIds[DepthValue] = id;
                pickRegions[DepthValue] = region;
                linkId = id;
                depth = DepthValue;
            }

            /// <summary>
            /// A new region of the object last linked.
            /// </summary>
            public static void DepthRegion(int region = 0)
            {
                DepthLink(linkId, region);
            }

            /// <summary>
            /// Reads the depth at (x, y) of a framebuffer (null: the window; pixels from its top
            /// left) and returns the object id and region drawn there last; id is -1 where no
            /// linked drawing is, or outside the framebuffer.
            /// </summary>
            public static void ReadPick(GLFramebuffer framebuffer, int x, int y, out int id, out int region)
            {
                id = -1;
                region = 0;
                int w = width(framebuffer);
                int h = height(framebuffer);
                if (x < 0 || y < 0 || x >= w || y >= h)
                    return;

                float d = 1.0f;
                GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, framebuffer == null ? 0 : framebuffer.Handle);
                GL.ReadPixels(x, h - 1 - y, 1, 1, PixelFormat.DepthComponent, PixelType.Float, ref d);
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, bound == null ? 0 : bound.Handle);

                int value = (int)Math.Round(d * DEPTH_MAX);
                if (value <= 0 || value >= DEPTH_MAX || value >= pickIds.Length)
                    return;
                id = pickIds[value];
                region = pickRegions[value];
            }

            #endregion

            #region view

            /// <summary>
            /// Maps width x height pixels (origin top left) onto the whole bound target.
            /// </summary>
            public static void View(int width, int height)
            {
                viewWidth = width;
                viewHeight = height;
                GL.Viewport(0, 0, targetWidth, targetHeight);
                loadProjection();
            }

            /// <summary>
            /// Restores the drawing defaults an element starts from: white ink and one-pixel lines
            /// and points. The transform is kept, so an element is placed relative to its parent
            /// (a view moves its children by its position and scroll offset).
            /// </summary>
            public static void Reset()
            {
                Ink = 0xFFFFFFFF;
                LineWidth(1f);
                PointSize(1f);
            }

            static void loadProjection()
            {
                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadIdentity();
                GL.Ortho(0, viewWidth, viewHeight, 0, -1, 1);
                GL.MatrixMode(MatrixMode.Modelview);
                orthoLoaded = true;
            }

            /// <summary>
            /// Readies a 2D draw: the 2D projection, the pick value as a constant depth (written
            /// whatever is below, except under a fully transparent texel, so the mouse reaches
            /// what shows through), the built-in program with the global tint, and the texture.
            /// </summary>
            static void prepare(int texture, int shaderProgram = 0)
            {
                if (!orthoLoaded)
                    loadProjection();
                double z = (double)depth / DEPTH_MAX;
                GL.DepthRange(z, z);
                GL.DepthFunc(DepthFunction.Always);
                GL.AlphaFunc(texture != 0 ? AlphaFunction.Greater : AlphaFunction.Always, 0f);
                useProgram(shaderProgram, texture, GlobalTint);
            }

            static void color(uint ink)
            {
                Vector4 c = toVector(ink);
                GL.Color4(c.X, c.Y, c.Z, c.W);
            }

            static void vertex(float x, float y, float u, float v)
            {
                GL.TexCoord2(u, v);
                GL.Vertex2(x, y);
            }

            /// <summary>
            /// Two triangles covering the pixels x1..x2, y1..y2 (any corner order).
            /// </summary>
            static void fill(int x1, int y1, int x2, int y2)
            {
                if (x1 > x2)
                    Util.Swap(ref x1, ref x2);
                if (y1 > y2)
                    Util.Swap(ref y1, ref y2);
                x2++;
                y2++;
                GL.Begin(PrimitiveType.Triangles);
                GL.Vertex2(x1, y2);
                GL.Vertex2(x2, y1);
                GL.Vertex2(x1, y1);
                GL.Vertex2(x1, y2);
                GL.Vertex2(x2, y2);
                GL.Vertex2(x2, y1);
                GL.End();
            }

            static void shape(PrimitiveType type, float offset, params float[] xy)
            {
                prepare(0);
                color(Ink);
                GL.Begin(type);
                for (int i = 0; i < xy.Length; i += 2)
                    GL.Vertex2(xy[i] + offset, xy[i + 1] + offset);
                GL.End();
            }

            static float[] ellipse(int cx, int cy, int xRadius, int yRadius, bool fan)
            {
                List<float> xy = new List<float>();
                if (fan)
                {
                    xy.Add(cx);
                    xy.Add(cy);
                }
                for (int i = 0; i < (fan ? 73 : 72); i++)
                {
                    xy.Add(cx + (float)(xRadius * Math.Cos(i * 2.0 * Math.PI / 72)));
                    xy.Add(cy + (float)(yRadius * Math.Sin(i * 2.0 * Math.PI / 72)));
                }
                return xy.ToArray();
            }

            static float[] roundedRectangle(int x1, int y1, int x2, int y2, int radius)
            {
                if (x1 > x2)
                    Util.Swap(ref x1, ref x2);
                if (y1 > y2)
                    Util.Swap(ref y1, ref y2);
                radius = Math.Max(0, Math.Min(radius, Math.Min(x2 - x1, y2 - y1) / 2));
                // Corner centres clockwise from the top left, each swept through a quarter turn.
                int[] cx = { x1 + radius, x2 - radius, x2 - radius, x1 + radius };
                int[] cy = { y1 + radius, y1 + radius, y2 - radius, y2 - radius };
                List<float> xy = new List<float>();
                for (int corner = 0; corner < 4; corner++)
                {
                    for (int i = 0; i <= 18; i++)
                    {
                        double a = (180 + corner * 90 + i * 5) * Math.PI / 180;
                        xy.Add(cx[corner] + (float)(radius * Math.Cos(a)));
                        xy.Add(cy[corner] + (float)(radius * Math.Sin(a)));
                    }
                }
                return xy.ToArray();
            }

            #endregion

            #region primitives

            public static void Point(int x, int y)
            {
                shape(PrimitiveType.Points, PIXEL_CENTER, x, y);
            }

            public static void Line(int x1, int y1, int x2, int y2)
            {
                shape(PrimitiveType.Lines, PIXEL_CENTER, x1, y1, x2, y2);
            }

            public static void Triangle(int x1, int y1, int x2, int y2, int x3, int y3)
            {
                shape(PrimitiveType.LineLoop, PIXEL_CENTER, x1, y1, x2, y2, x3, y3);
            }

            public static void TriangleFill(int x1, int y1, int x2, int y2, int x3, int y3)
            {
                shape(PrimitiveType.Triangles, 0, x1, y1, x2, y2, x3, y3);
            }

            public static void Rectangle(int x1, int y1, int x2, int y2)
            {
                shape(PrimitiveType.LineLoop, PIXEL_CENTER, x1, y1, x1, y2, x2, y2, x2, y1);
            }

            /// <summary>
            /// Inclusive corners: (2, 3)-(5, 7) covers a 4 x 5 pixel block.
            /// </summary>
            public static void RectangleFill(int x1, int y1, int x2, int y2)
            {
                prepare(0);
                color(Ink);
                fill(x1, y1, x2, y2);
            }

            /// <summary>
            /// An invisible RectangleFill: it writes only the pick value (a hit area).
            /// </summary>
            public static void GhostRectangle(int x1, int y1, int x2, int y2)
            {
                prepare(0);
                GL.ColorMask(false, false, false, false);
                fill(x1, y1, x2, y2);
                GL.ColorMask(true, true, true, true);
            }

            public static void RoundedRectangle(int x1, int y1, int x2, int y2, int radius)
            {
                shape(PrimitiveType.LineLoop, PIXEL_CENTER, roundedRectangle(x1, y1, x2, y2, radius));
            }

            public static void RoundedRectangleFill(int x1, int y1, int x2, int y2, int radius)
            {
                shape(PrimitiveType.Polygon, 0, roundedRectangle(x1, y1, x2 + 1, y2 + 1, radius));
            }

            /// <summary>
            /// A raised frame depth pixels thick inside the corners: the top and left edges in a
            /// lighter, the bottom and right edges in a darker shade of color.
            /// </summary>
            public static void Frame(int x1, int y1, int x2, int y2, uint color, int depth)
            {
                uint ink = Ink;
                uint light = Color.Lighten(color, 1);
                uint dark = Color.Darken(color, 1);
                for (int i = 0; i < depth; i++)
                {
                    Ink = light;
                    RectangleFill(x1 + i, y1 + i, x2 - i, y1 + i);
                    RectangleFill(x1 + i, y1 + i, x1 + i, y2 - i);
                    Ink = dark;
                    RectangleFill(x2 - i, y1 + i + 1, x2 - i, y2 - i);
                    RectangleFill(x1 + i + 1, y2 - i, x2 - i, y2 - i);
                }
                Ink = ink;
            }

            public static void Circle(int cx, int cy, int radius)
            {
                Ellipse(cx, cy, radius, radius);
            }

            public static void CircleFill(int cx, int cy, int radius)
            {
                EllipseFill(cx, cy, radius, radius);
            }

            public static void Ellipse(int cx, int cy, int xRadius, int yRadius)
            {
                shape(PrimitiveType.LineLoop, 0, ellipse(cx, cy, xRadius, yRadius, false));
            }

            public static void EllipseFill(int cx, int cy, int xRadius, int yRadius)
            {
                shape(PrimitiveType.TriangleFan, 0, ellipse(cx, cy, xRadius, yRadius, true));
            }

            /// <summary>
            /// A cubic Bezier from P0 to P3 in 31 segments.
            /// </summary>
            public static void BezierCurve(int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3)
            {
                float[] xy = new float[64];
                for (int i = 0; i < 32; i++)
                {
                    double t = i / 31.0;
                    double s = 1 - t;
                    xy[i * 2] = (float)(s * s * s * x0 + 3 * s * s * t * x1 + 3 * s * t * t * x2 + t * t * t * x3);
                    xy[i * 2 + 1] = (float)(s * s * s * y0 + 3 * s * s * t * y1 + 3 * s * t * t * y2 + t * t * t * y3);
                }
                shape(PrimitiveType.LineStrip, 0, xy);
            }

            #endregion

            #region clipping

            static Stack<Clip> clips
            {
                get
                {
                    int key = bound == null ? 0 : bound.Handle;
                    if (!clipStacks.TryGetValue(key, out Stack<Clip> stack))
                        clipStacks[key] = stack = new Stack<Clip>();
                    return stack;
                }
            }

            /// <summary>
            /// Sets the stencil test for the clips open on the bound target.
            /// </summary>
            internal static void applyClips()
            {
                int level = clips.Count;
                if (level == 0)
                {
                    GL.Disable(EnableCap.StencilTest);
                    return;
                }
                GL.Enable(EnableCap.StencilTest);
                GL.StencilFunc(StencilFunction.Equal, level, 0xFF);
            }

            /// <summary>
            /// A cleared stencil buffer holds no clips.
            /// </summary>
            internal static void clearClips()
            {
                clips.Clear();
                applyClips();
            }

            /// <summary>
            /// Fills the rectangle in color as a hit area of (id, node) and clips what follows to
            /// it (and to any clip around it) until ClipEnd. The clip is kept in the stencil buffer,
            /// so it follows the current transform.
            /// </summary>
            public static void ClipBegin(int x1, int y1, int x2, int y2, uint color, int id, int node = 0)
            {
                int level = clips.Count;
                float[] matrix = new float[16];
                GL.GetFloat(GetPName.ModelviewMatrix, matrix);
                clips.Push(new Clip { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Matrix = matrix });

                GL.Enable(EnableCap.StencilTest);
                GL.StencilFunc(StencilFunction.Equal, level, 0xFF);
                GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Incr);
                DepthLink(id, node);
                prepare(0);
                Ortho.color(color);
                fill(x1, y1, x2, y2);
                GL.StencilFunc(StencilFunction.Equal, level + 1, 0xFF);
                GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Keep);
            }

            /// <summary>
            /// Takes the last clip's rectangle back out of the stencil buffer.
            /// </summary>
            public static void ClipEnd()
            {
                if (clips.Count == 0)
                    return;
                Clip clip = clips.Pop();
                int level = clips.Count;

                prepare(0);
                GL.PushMatrix();
                GL.LoadMatrix(clip.Matrix);
                GL.StencilFunc(StencilFunction.Equal, level + 1, 0xFF);
                GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Decr);
                GL.ColorMask(false, false, false, false);
                GL.DepthMask(false);
                fill(clip.X1, clip.Y1, clip.X2, clip.Y2);
                GL.DepthMask(true);
                GL.ColorMask(true, true, true, true);
                GL.PopMatrix();

                GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Keep);
                applyClips();
            }

            #endregion

            #region framebuffers

            static void blit(GLFramebuffer source, int x1, int y1, int x2, int y2, GLFramebuffer dest, int dx, int dy, int dw, int dh, ClearBufferMask mask)
            {
                int ox = dx - dw / 2;
                int oy = dy - dh / 2;
                BlitFramebufferFilter filter = (mask == ClearBufferMask.ColorBufferBit && (x2 - x1 != dw || y2 - y1 != dh))
                    ? BlitFramebufferFilter.Linear : BlitFramebufferFilter.Nearest;
                GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, source == null ? 0 : source.Handle);
                GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, dest == null ? 0 : dest.Handle);
                GL.BlitFramebuffer(x1, y1, x2, y2, ox, oy, ox + dw, oy + dh, mask, filter);
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, bound == null ? 0 : bound.Handle);
            }

            /// <summary>
            /// Copies the source rectangle (GL pixels, origin bottom left) into a dw x dh rectangle
            /// of dest centred on (dx, dy) (GL pixels); null is the window. With allBuffers the
            /// depth (the pick) and stencil come along.
            /// </summary>
            public static void BlitFramebuffer(GLFramebuffer source, int x1, int y1, int x2, int y2, GLFramebuffer dest, int dx, int dy, int dw, int dh, bool allBuffers = true)
            {
                blit(source, x1, y1, x2, y2, dest, dx, dy, dw, dh, ClearBufferMask.ColorBufferBit);
                if (allBuffers)
                    blit(source, x1, y1, x2, y2, dest, dx, dy, dw, dh, ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
            }

            public static void BlitFramebuffer(GLFramebuffer source, GLFramebuffer dest, int dx, int dy, int dw, int dh, bool allBuffers = true)
            {
                BlitFramebuffer(source, 0, 0, width(source), height(source), dest, dx, dy, dw, dh, allBuffers);
            }

            /// <summary>
            /// Copies only the pick (depth, and with allBuffers the stencil), for when the colour
            /// was drawn another way (e.g. through a shader).
            /// </summary>
            public static void BlitFramebufferAlt(GLFramebuffer source, int x1, int y1, int x2, int y2, GLFramebuffer dest, int dx, int dy, int dw, int dh, bool allBuffers = true)
            {
                blit(source, x1, y1, x2, y2, dest, dx, dy, dw, dh, allBuffers ? ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit : ClearBufferMask.DepthBufferBit);
            }

            public static void BlitFramebufferAlt(GLFramebuffer source, GLFramebuffer dest, int dx, int dy, int dw, int dh, bool allBuffers = true)
            {
                BlitFramebufferAlt(source, 0, 0, width(source), height(source), dest, dx, dy, dw, dh, allBuffers);
            }

            static int width(GLFramebuffer framebuffer)
            {
                return framebuffer == null ? Program.GameWindow.Width : framebuffer.Width;
            }

            static int height(GLFramebuffer framebuffer)
            {
                return framebuffer == null ? Program.GameWindow.Height : framebuffer.Height;
            }

            #endregion

            #region sprites, tiles and text

            /// <summary>
            /// A w x h textured quad with (tx1, ty1) at the top left, tinted by Ink; centred on
            /// (x, y) when isCentered. A shader program replaces the built-in one (it gets the
            /// tinted ink as gl_Color and the texture on unit 0).
            /// </summary>
            static void quad(int program, int x, int y, int handle, int w, int h, float tx1, float ty1, float tx2, float ty2, bool isCentered)
            {
                int x1 = isCentered ? x - w / 2 : x;
                int y1 = isCentered ? y - h / 2 : y;
                int x2 = x1 + w;
                int y2 = y1 + h;
                prepare(handle, program);
                color(program == 0 ? Ink : Color.Mix(Ink, GlobalTint));
                GL.Begin(PrimitiveType.Triangles);
                vertex(x1, y2, tx1, ty2);
                vertex(x2, y1, tx2, ty1);
                vertex(x1, y1, tx1, ty1);
                vertex(x1, y2, tx1, ty2);
                vertex(x2, y2, tx2, ty2);
                vertex(x2, y1, tx2, ty1);
                GL.End();
            }

            public static void Sprite(int x, int y, int handle, int w, int h, float tx1, float ty1, float tx2, float ty2, bool isCentered = false)
            {
                quad(0, x, y, handle, w, h, tx1, ty1, tx2, ty2, isCentered);
            }

            public static void Sprite(GLShader shader, int x, int y, int handle, int w, int h, float tx1, float ty1, float tx2, float ty2, bool isCentered = false)
            {
                quad(shader.Handle, x, y, handle, w, h, tx1, ty1, tx2, ty2, isCentered);
            }

            public static void Sprite(int x, int y, GLTexture texture, bool isCentered = false)
            {
                quad(0, x, y, texture.Handle, texture.Width, texture.Height, 0, 0, 1, 1, isCentered);
            }

            public static void Sprite(int x, int y, GLTexture texture, int w, int h, bool isCentered = false)
            {
                quad(0, x, y, texture.Handle, w, h, 0, 0, 1, 1, isCentered);
            }

            public static void Sprite(int x, int y, GLTexture texture, float tx1, float ty1, float tx2, float ty2, bool isCentered = false)
            {
                quad(0, x, y, texture.Handle, texture.Width, texture.Height, tx1, ty1, tx2, ty2, isCentered);
            }

            public static void Sprite(GLShader shader, int x, int y, GLTexture texture, bool isCentered = false)
            {
                quad(shader.Handle, x, y, texture.Handle, texture.Width, texture.Height, 0, 0, 1, 1, isCentered);
            }

            public static void Sprite(GLShader shader, int x, int y, GLTexture texture, int w, int h, bool isCentered = false)
            {
                quad(shader.Handle, x, y, texture.Handle, w, h, 0, 0, 1, 1, isCentered);
            }

            public static void Tile(int x, int y, GLTileset tileset, int index)
            {
                GLTile tile = tileset.Tiles[index];
                quad(0, x, y, tileset.Texture.Handle, tileset.PixelWidth, tileset.PixelHeight, tile.TX1, tile.TY1, tile.TX2, tile.TY2, false);
            }

            /// <summary>
            /// Each character is a tile index; tiles run left to right.
            /// </summary>
            public static void Tiles(int x, int y, GLTileset tileset, string tiles)
            {
                foreach (char c in tiles)
                {
                    GLTile tile = tileset.Tiles[c];
                    quad(0, x, y, tileset.Texture.Handle, tileset.PixelWidth, tileset.PixelHeight, tile.TX1, tile.TY1, tile.TX2, tile.TY2, false);
                    x += tileset.PixelWidth;
                }
            }

            /// <summary>
            /// Glyphs from the font's atlas, placed by bearing and advance, all on the baseline of
            /// 'H'; characters the font lacks are skipped.
            /// </summary>
            public static void Text(int x, int y, GLFont font, string text)
            {
                int top = font.Characters[0x48].Bearing.Y;
                foreach (char c in text)
                {
                    if (!font.Characters.TryGetValue(c, out GLCharacter glc))
                        continue;
                    GLTile tile = font.Tiles[c];
                    quad(0, x + glc.Bearing.X, y + top - glc.Bearing.Y, font.Texture.Handle, glc.Texture.Width, glc.Texture.Height, tile.TX1, tile.TY1, tile.TX2, tile.TY2, false);
                    x += glc.Advance;
                }
            }

            #endregion

            #region shaders

            /// <summary>
            /// Compiles and links GLSL files (a fragment stage alone keeps the fixed vertex stage).
            /// Throws when a file cannot be read or the source does not compile or link.
            /// </summary>
            public static GLShader LoadShader(string fragmentPath)
            {
                return new GLShader(linkProgram(null, File.ReadAllText(fragmentPath)));
            }

            public static GLShader LoadShader(string vertexPath, string fragmentPath)
            {
                return new GLShader(linkProgram(File.ReadAllText(vertexPath), File.ReadAllText(fragmentPath)));
            }

            #endregion

            #region collision

            /// <summary>
            /// Corners (clockwise from the top left) of a w x h rectangle centred on (x, y), scaled
            /// by (sx, sy) and turned by rotation degrees about its centre.
            /// </summary>
            public static Vector2[] GetVertices(int w, int h, int x, int y, float sx, float sy, double rotation)
            {
                double a = rotation * Math.PI / 180;
                float cos = (float)Math.Cos(a);
                float sin = (float)Math.Sin(a);
                float hw = w * sx / 2;
                float hh = h * sy / 2;
                float[] cx = { -hw, hw, hw, -hw };
                float[] cy = { -hh, -hh, hh, hh };
                Vector2[] v = new Vector2[4];
                for (int i = 0; i < 4; i++)
                    v[i] = new Vector2(x + cx[i] * cos - cy[i] * sin, y + cx[i] * sin + cy[i] * cos);
                return v;
            }

            /// <summary>
            /// Separating-axis test over the edges of a: false when one of them separates the two
            /// polygons. Two convex polygons overlap when this holds both ways round.
            /// </summary>
            public static bool IsColliding(Vector2[] a, Vector2[] b)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    Vector2 edge = a[(i + 1) % a.Length] - a[i];
                    Vector2 axis = new Vector2(-edge.Y, edge.X);
                    float minA = float.MaxValue, maxA = float.MinValue, minB = float.MaxValue, maxB = float.MinValue;
                    foreach (Vector2 p in a)
                    {
                        float d = Vector2.Dot(axis, p);
                        minA = Math.Min(minA, d);
                        maxA = Math.Max(maxA, d);
                    }
                    foreach (Vector2 p in b)
                    {
                        float d = Vector2.Dot(axis, p);
                        minB = Math.Min(minB, d);
                        maxB = Math.Max(maxB, d);
                    }
                    if (maxA < minB || maxB < minA)
                        return false;
                }
                return true;
            }

            #endregion

            #region display lists

            /// <summary>
            /// Draws a DisplayList chunk: data1 holds untextured and data2 textured vertices of 8
            /// floats (x, y, r, g, b, a, u, v); marker instructions (links, ghost rectangles,
            /// clips) keep their arguments in 8-float slots of data1.
            /// </summary>
            public static void DrawList(float[] data1, float[] data2, List<DrawInstruction> instructions)
            {
                upload(buffers[0], data1);
                upload(buffers[1], data2);
                clientArrays(true, false);
                foreach (DrawInstruction di in instructions)
                {
                    int i = di.Index * 8;
                    switch (di.Tool)
                    {
                        case Tool.DepthLink:
                            DepthLink((int)data1[i], (int)data1[i + 1]);
                            break;
                        case Tool.DepthRegion:
                            DepthRegion((int)data1[i]);
                            break;
                        case Tool.GhostRectangle:
                            GhostRectangle((int)data1[i], (int)data1[i + 1], (int)data1[i + 2], (int)data1[i + 3]);
                            break;
                        case Tool.ClipBegin:
                            uint c = (uint)(data1[i + 4] * 255) | (uint)(data1[i + 5] * 255) << 8 | (uint)(data1[i + 6] * 255) << 16 | (uint)(data1[i + 7] * 255) << 24;
                            ClipBegin((int)data1[i], (int)data1[i + 1], (int)data1[i + 2], (int)data1[i + 3], c, (int)data1[i + 8], (int)data1[i + 9]);
                            break;
                        case Tool.ClipEnd:
                            ClipEnd();
                            break;
                        default:
                            prepare(di.IsTextureMapped ? di.Handle : 0);
                            vertexArrays(buffers[di.IsTextureMapped ? 1 : 0], 8, 2);
                            GL.DrawArrays(di.PrimitiveType, di.Index, di.Count);
                            break;
                    }
                }
                clientArrays(false, false);
            }

            #endregion
        }
    }
}
