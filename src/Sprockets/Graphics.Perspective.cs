using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace BrivoZo.Sprockets
{
    public static partial class Graphics
    {
        /// <summary>
        /// Static 3D drawer over the bound target. Vertices between Begin and End are gathered with
        /// the current colour, texture coordinate and normal, and drawn at End through the
        /// projection set by View and the depth function set by Graphics.DepthFunc.
        /// </summary>
        public static class Perspective
        {
            #region fields

            /// <summary>
            /// Floats per gathered vertex: x, y, z, r, g, b, a, u, v, nx, ny, nz.
            /// </summary>
            const int STRIDE = 12;

            internal static DepthFunction depthFunction = DepthFunction.Lequal;

            static double fovy = 45.0;
            static double aspect = 1.6;
            static double zNear = 0.1;
            static double zFar = 1000.0;

            static PrimitiveType mode;
            static readonly List<float> vertices = new List<float>();
            static Vector4 color = Vector4.One;
            static Vector2 texCoord;
            static Vector3 normal = Vector3.UnitZ;
            static int texture;

            #endregion

            public static bool IsTextureMapped => texture != 0;

            /// <summary>
            /// Vertices gathered since Begin.
            /// </summary>
            public static int VertexCount => vertices.Count / STRIDE;

            /// <summary>
            /// A perspective projection: fovy is the vertical field of view in degrees, aspect the
            /// width over the height.
            /// </summary>
            public static void View(double fovy, double aspect, double zNear, double zFar)
            {
                Perspective.fovy = fovy;
                Perspective.aspect = aspect;
                Perspective.zNear = zNear;
                Perspective.zFar = zFar;
                loadProjection();
            }

            /// <summary>
            /// Drops the model-view transform.
            /// </summary>
            public static void Reset()
            {
                GL.MatrixMode(MatrixMode.Modelview);
                GL.LoadIdentity();
            }

            static void loadProjection()
            {
                double top = zNear * Math.Tan(fovy * Math.PI / 360.0);
                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadIdentity();
                GL.Frustum(-top * aspect, top * aspect, -top, top, zNear, zFar);
                GL.MatrixMode(MatrixMode.Modelview);
                orthoLoaded = false;
            }

            static void prepare(int texture)
            {
                if (orthoLoaded)
                    loadProjection();
                GL.DepthRange(0.0, 1.0);
                GL.DepthFunc(depthFunction);
                GL.AlphaFunc(AlphaFunction.Always, 0f);
                useProgram(0, texture, GlobalTint);
            }

            public static void Begin(PrimitiveType mode)
            {
                Perspective.mode = mode;
                vertices.Clear();
            }

            public static void End()
            {
                if (vertices.Count > 0)
                {
                    prepare(texture);
                    upload(buffers[0], vertices.ToArray());
                    clientArrays(true, true);
                    vertexArrays(buffers[0], STRIDE, 3);
                    GL.DrawArrays(mode, 0, VertexCount);
                    clientArrays(false, true);
                }
                vertices.Clear();
            }

            public static void BindTexture(int handle)
            {
                texture = handle;
            }

            public static void UnbindTexture()
            {
                texture = 0;
            }

            /// <summary>
            /// Red in the low byte, alpha in the high byte.
            /// </summary>
            public static void Color(uint color)
            {
                Perspective.color = toVector(color);
            }

            public static void Color(float r, float g, float b, float a = 1.0f)
            {
                color = new Vector4(r, g, b, a);
            }

            public static void Normal(float x, float y, float z)
            {
                normal = new Vector3(x, y, z);
            }

            public static void TexCoord(float u, float v)
            {
                texCoord = new Vector2(u, v);
            }

            public static void Vertex(float x, float y, float z)
            {
                vertices.AddRange(new[] { x, y, z, color.X, color.Y, color.Z, color.W, texCoord.X, texCoord.Y, normal.X, normal.Y, normal.Z });
            }

            /// <summary>
            /// Draws a DisplayList3D chunk: data1 holds untextured and data2 textured vertices of
            /// 10 floats (x, y, z, w, r, g, b, a, u, v).
            /// </summary>
            public static void DrawList(float[] data1, float[] data2, List<DrawInstruction> instructions)
            {
                upload(buffers[0], data1);
                upload(buffers[1], data2);
                clientArrays(true, false);
                foreach (DrawInstruction di in instructions)
                {
                    prepare(di.IsTextureMapped ? di.Handle : 0);
                    vertexArrays(buffers[di.IsTextureMapped ? 1 : 0], 10, 4);
                    GL.DrawArrays(di.PrimitiveType, di.Index, di.Count);
                }
                clientArrays(false, false);
            }
        }
    }
}
