/*
 * Acts as the view for an applet: it draws the owning process's object tree as its children,
 * shifted to its own origin and, unless locked, also by its scroll offset.
 */
using BrivoZo;
using BrivoZo.Exec;
using BrivoZo.Liquid;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class AppletView : View
    {
        protected AppletKit appletKit;

        public AppletView(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            int w = isScrollView ? documentWidth : width;
            int h = isScrollView ? documentHeight : height;
            return $"AppletView (Size: {w}x{h})";
        }

        /// <summary>
        /// Calls the base constructor with a null third argument, removes the border and
        /// background, then caches the owning process; appletKit is null if that process is not an
        /// AppletKit.
        /// </summary>
        public void Constructor(int width, int height)
        {
            Constructor(width, height, null);
            SetBorderColor(0); // no border
            SetBackgroundColor(0); // no background

            appletKit = process as AppletKit;
        }

        protected override void renderChildren(Ortho gl)
        {
            gl.PushMatrix();

            if (!isLocked) // can scroll view
            {
                // Example: an origin of 10 with a scroll offset of 30 translates by -20, which
                // moves the content left by the scrolled amount.
                gl.Translate(x1 - xOffset, y1 - yOffset); // align windowKits correctly going into lower dimension...
            }
            else
            {
                gl.Translate(x1, y1);
            }

            sandbox.ObjectTrees.RenderChildren(appletKit.ThisId, gl);
            gl.PopMatrix();
        }

        protected override void shutdown()
        {
            base.shutdown();
            appletKit = null;
        }
    }
}
