/*
 * Exposes drawing into one framebuffer as methods on a scripted object. Nearly every call binds
 * the framebuffer stored by Constructor, forwards to Graphics or Graphics.Perspective with doubles
 * narrowed to float, and then calls unbind, which is empty. Callers draw in immediate style:
 * Begin, then Vertex, Color, Normal and TexCoord calls, then End. BindTexture syncs the image
 * first and rejects null, and Vertex refuses input once the vertex count hits its limit; both
 * report through RaiseError.
 */
using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using OpenTK.Graphics.OpenGL;

namespace BrivoZo.Liquid
{
    public class Perspective: Object
    {
        /// <summary>
        /// Set by Constructor and cleared in shutdown; bind passes it to Graphics on every call.
        /// </summary>
        protected Sprockets.Graphics.GLFramebuffer glFramebuffer;

        /// <summary>
        /// Reads and writes Graphics.GlobalTint directly; this object keeps no copy of its own.
        /// </summary>
        public uint GlobalTint
        {
            get { return Graphics.GlobalTint; }
            set { Graphics.GlobalTint = value; }
        }
        
        public bool IsTextureMapped => Sprockets.Graphics.Perspective.IsTextureMapped;

        public Perspective(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }
        
        public override string Inspect()
        {
            return "Perspective";
        }

        /// <summary>
        /// The parameterless Constructor runs first and the framebuffer is stored after it.
        /// </summary>
        public void Constructor(Sprockets.Graphics.GLFramebuffer glFramebuffer)
        {
            Constructor();

            this.glFramebuffer = glFramebuffer;
        }

        /// <summary>
        /// Rebinding on each call keeps the drawing in this object's framebuffer even if another
        /// framebuffer was bound between calls.
        /// </summary>
        void bind()
        {
            Sprockets.Graphics.Bind(glFramebuffer);
        }

        void unbind()
        {
        }
        
        public void Begin(PrimitiveType mode)
        {
            bind();
            Sprockets.Graphics.Perspective.Begin(mode);
            unbind();
        }

        /// <summary>
        /// A null image raises NullObject and returns before anything is bound. Sync runs before
        /// the texture handle is read.
        /// </summary>
        public void BindTexture(Image image)
        {
            if (image == null)
            {
                RaiseError(BrivoZo.Liquid.ErrorCode.NullObject, "");
                return;
            }

            image.Sync();
            
            bind();
            Sprockets.Graphics.Perspective.BindTexture(image.GLTexture.Handle);
            unbind();
        }

        public void Blend(bool mode)
        {
            bind();
            if (mode)
                Graphics.Blend();
            else
                Graphics.NoBlend();
            unbind();
        }

        /// <summary>
        /// The ints are cast to BlendingFactor without checks, so callers must pass valid GL enum
        /// values; DepthFunc casts the same way.
        /// </summary>
        public void BlendFunc(int sFactor, int dFactor)
        {
            bind();
            Graphics.BlendFunc((BlendingFactor) sFactor, (BlendingFactor) dFactor);
            unbind();
        }

        /// <summary>
        /// Sets the clear colour (default 0) and then clears. ClearColorBuffer clears only the
        /// colour buffer, and ClearDepth only sets the depth clear value.
        /// </summary>
        public void Clear(uint color = 0)
        {
            bind();
            Graphics.ClearColor(color);
            Graphics.Clear();
            unbind();
        }

        public void ClearDepth(float depth)
        {
            bind();
            Graphics.ClearDepth(depth);
            unbind();
        }

        public void ClearColorBuffer(uint color = 0)
        {
            bind();
            Graphics.ClearColor(color);
            Graphics.ClearColorBuffer();
            unbind();
        }
        public void ClearDepthBuffer()
        {
            bind();
            Graphics.ClearDepthBuffer();
            unbind();
        }
        
        public void ClearStencilBuffer()
        {
            bind();
            Graphics.ClearStencilBuffer();
            unbind();
        }

        public void Color(uint color)
        {
            bind();
            Sprockets.Graphics.Perspective.Color(color);
            unbind();
        }
        
        public void Color(float r, float g, float b, float a = 1)
        {
            bind();
            Sprockets.Graphics.Perspective.Color(r, g, b, a);
            unbind();
        }

        public void DepthFunc(int func)
        {
            bind();
            Graphics.DepthFunc((DepthFunction) func);
            unbind();
        }

        public void DepthTest(bool mode)
        {
            bind();
            if (mode)
                Graphics.DepthTest();
            else
                Graphics.NoDepthTest();
            unbind();
        }

        public void End()
        {
            bind();
            Sprockets.Graphics.Perspective.End();
            unbind();
        }

        public void LineWidth(float width)
        {
            bind();
            Graphics.LineWidth(width);
            unbind();
        }

        public void LoadIdentity()
        {
            bind();
            Graphics.LoadIdentity();
            unbind();
        }

        /// <summary>
        /// Pure colour arithmetic that touches no GL state, so it does not bind.
        /// </summary>
        public uint MixColors(uint src, uint dst)
        {
            return Sprockets.Color.Mix(src, dst);
        }

        public void Normal(double x, double y, double z)
        {
            bind();
            Sprockets.Graphics.Perspective.Normal((float) x, (float) y, (float) z);
            unbind();
        }
        
        public void PointSize(float size)
        {
            bind();
            Graphics.PointSize(size);
            unbind();
        }

        public void PopMatrix()
        {
            bind();
            Graphics.PopMatrix();
            unbind();
        }

        public void PushMatrix()
        {
            bind();
            Graphics.PushMatrix();
            unbind();
        }

        public void Reset()
        {
            bind();
            Sprockets.Graphics.Perspective.Reset();
            unbind();
        }

        public void Rotate(double x, double y, double z)
        {
            bind();
            Graphics.Rotate((float) x, (float) y, (float) z);
            unbind();
        }
        
        public void Scale(double x, double y, double z)
        {
            bind();
            Graphics.Scale((float) x, (float) y, (float) z);
            unbind();
        }

        public void TexCoord(double u, double v)
        {
            bind();
            Sprockets.Graphics.Perspective.TexCoord((float) u, (float) v);
            unbind();
        }

        public void Translate(double x, double y, double z)
        {
            bind();
            Graphics.Translate((float) x, (float) y, (float) z);
            unbind();
        }

        public void UnbindTexture()
        {
            bind();
            Sprockets.Graphics.Perspective.UnbindTexture();
            unbind();
        }

        public void Vertex(double x, double y, double z)
        {
            // Once the vertex count reaches the limit, each further vertex raises StackOverflow
            // and is dropped without being sent.
            if (Sprockets.Graphics.Perspective.VertexCount >= 1048576)
            {
                RaiseError(BrivoZo.Liquid.ErrorCode.StackOverflow, "");
                return;
            }
            
            
            bind();
            Sprockets.Graphics.Perspective.Vertex((float) x, (float) y, (float) z);
            unbind();
        }
        
        public void View(double fovy, double aspect, double zNear, double zFar)
        {
            bind();
            Sprockets.Graphics.Perspective.View(fovy, aspect, zNear, zFar);
            unbind();
        }
        
        /// <summary>
        /// Drops the framebuffer reference before base shutdown; bind would then pass null.
        /// </summary>
        protected override void shutdown()
        {
            glFramebuffer = default;
            
            base.shutdown();
        }
    }
}
