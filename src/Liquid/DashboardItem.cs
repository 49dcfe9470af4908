/*
 * Draws one dashboard row for another sandbox: a translucent background, a text block with that
 * sandbox's name, run state and counters, and a scaled snapshot of its framebuffer. render calls
 * renderStats and then renderThumbnail each frame. It draws nothing once the monitored sandbox is
 * done. Hovering the thumbnail region names that sandbox as the render engine's thumbnail sandbox.
 */
using System;
using System.Threading;

using OpenTK.Graphics.OpenGL;

using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;
using BrivoZo.Exec;

namespace BrivoZo.Liquid {

  public class DashboardItem : GraphicElement {
    protected int width;
    protected int height;
    /// <summary>
    /// The sandbox being displayed, set once in Constructor; it is separate from the sandbox that
    /// owns this item.
    /// </summary>
    protected Sandbox monitor;

    public int Width {
      get { return width; }
    }

    public int Height {
      get { return height; }
    }

    public Sandbox Monitor {
      get { return monitor; }
    }

    public DashboardItem(Sandbox sandbox, int id) : base(sandbox, id) {
    }

    public override string Inspect() {
      return "DashboardItem";
    }

    /// <summary>
    /// width and height set the row size used by render. DashboardView passes its own width and a
    /// fixed height of 200.
    /// </summary>
    public void Constructor(int width, int height, Sandbox monitor) {
      Constructor();
      this.width   = width;
      this.height  = height;
      this.monitor = monitor;
    }

    private void renderStats(Ortho gl) {
      // Text starts at x 320, just right of the thumbnail, which spans 32 to 288 around its center
      // at 160.
      int x      = 320;
      int y      = 20;

      Font font   = sandbox.GetResourceFont("Metropolis", 30, FontFamily.Style.Bold);

      gl.SetFont(font);

      gl.Ink = 0xFF000000;
      // Each text line is printed twice: first in black one unit down and right, then in its real
      // color on top, which gives a drop shadow.
      gl.Print(x + 1, y + 1, monitor.Name, HorizontalAlignment.Left, VerticalAlignment.Top);

      gl.Ink = 0xFFFFFFFF;
      gl.Print(x, y, monitor.Name, HorizontalAlignment.Left, VerticalAlignment.Top);

      y += 30;

      // The underline is drawn only for the sandbox the render engine currently shows.
      if (Program.RenderEngine.ActiveSandbox == monitor) {
        gl.Ink = 0xFF0080FF;
        gl.Line(x, y, Width - 32, y);
      }

      y += 8;

      font = sandbox.GetResourceFont("Code", 12, FontFamily.Style.Regular);

      gl.SetFont(font);
      uint color = 0;

      string msg = "";

      // Crash is tested before waiting, so a crashed sandbox always reads CRASHED. Anything
      // neither crashed nor waiting is shown as RUNNING.
      if (monitor.IsCrashed) {
        color = 0xFF0000FF;
        msg   = "(CRASHED!)";
      } else if (monitor.IsWaiting) {
        color = 0xFF00FFFF;
        msg   = "(WAITING)";
      } else {
        color = 0xFF00FF00;
        msg   = "(RUNNING)";
      }

      gl.Ink = 0xFF000000;
      gl.Print(x + 1, y + 1, msg, HorizontalAlignment.Left, VerticalAlignment.Top);

      gl.Ink = color;
      gl.Print(x, y, msg, HorizontalAlignment.Left, VerticalAlignment.Top);
      y += 16;


      gl.Ink = 0xFFFFFFFF;
      // The status line sits at y 58. The lines below it step by 16 from y 74, so the last one,
      // Render Time, prints at y 170, inside the 200-high row.
      gl.Print(x, y, monitor.GUID.ToString(), HorizontalAlignment.Left, VerticalAlignment.Top);
      y += 16;

      gl.Print(x, y, $"Objects In Use: {monitor.ObjectPool.Count}", HorizontalAlignment.Left, VerticalAlignment.Top);
      y += 16;

      gl.Print(x, y, $"Processes: {monitor.ProcessCount}", HorizontalAlignment.Left, VerticalAlignment.Top);
      y += 16;

      gl.Print(x, y, $"Background Processes: {monitor.BackgroundProcessCount}", HorizontalAlignment.Left, VerticalAlignment.Top);
      y += 16;

      gl.Print(x, y, $"Evolve Time: {monitor.EvolveTime}us", HorizontalAlignment.Left, VerticalAlignment.Top);
      y += 16;

      gl.Print(x, y, $"    GC Time: {monitor.GCTime}us", HorizontalAlignment.Left, VerticalAlignment.Top);
      y += 16;

      gl.Print(x, y, $"Render Time: {monitor.RenderTime}us", HorizontalAlignment.Left, VerticalAlignment.Top);
      y += 16;
    }

    private void renderThumbnail(Ortho gl) {
      // Region 1 is the area linked by the DepthLink call below. Hovering it makes this monitor
      // the thumbnail sandbox.
      if (IsHover && (GetHoverRegion == 1)) {
        Program.RenderEngine.ThumbnailSandbox = monitor;
      }

      gl.DepthLink(thisId, 1);
      int thumbWidth  = 256;
      int thumbHeight = 144;
      int x      = 160;
      int y      = 100;
      int hw     = thumbWidth / 2;
      int hh     = thumbHeight / 2;

      GLFramebuffer fbo = monitor.Compositor.SandboxFramebuffer.GLFramebuffer;

      // Fits the framebuffer into 256x144 and returns the scale factors that are applied below.
      Sprockets.Graphics.CalcImageScale(fbo.Width, fbo.Height, thumbWidth, thumbHeight, out int imageW, out int imageH, out double scaleX, out double scaleY);

      gl.PushMatrix();
      gl.Translate(x, y);
      gl.Ink = 0xFFFFFFFF;
      // Scale comes after Translate, so only the texture drawing is scaled, around the thumbnail
      // center at (160, 100).
      gl.Scale(scaleX, scaleY);
      gl.Put(0, 0, fbo.ColorTexture, fbo.Width, fbo.Height, true, true);
      gl.PopMatrix();

      gl.Ink = 0xFF000000;
      // The border is drawn after PopMatrix in unscaled units, spanning 32 to 288 by 28 to 172.
      gl.Rectangle(x - hw, y - hh, x + hw, y + hh);
    }

    protected override void render(Ortho gl) {
      if (monitor.IsDone) {
        return;
      }

      gl.Ink = IsHoverOnly ? 0xC0202020 : 0x80202020;

      // The fill stops one row short so the black separator line below takes the last row.
      gl.RectangleFill(0, 0, Width, Height - 1);
      renderStats(gl);

      gl.Ink = 0xFF000000;
      gl.Line(0, Height - 1, Width, Height - 1);

      renderThumbnail(gl);
    }

  }
}
