/*
 * Wraps a GLFramebuffer as a 2D drawing target with primitives, sprites, tiles and text. Nearly
 * every drawing call brackets the matching Sprockets.Graphics call with bind(), which binds this
 * framebuffer and re-applies this object's stored ink. Because of that, several Ortho objects can
 * share the global graphics state without one's colour leaking into another. Tileset and font are
 * object pool copies, held until they are replaced, until a "dispose" event arrives for them, or
 * until shutdown. Tile and text calls raise NullObject when no tileset or font is held.
 */
using System;
using OpenTK.Graphics.OpenGL;
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid {
  public class Ortho: Object {

    #region fields

    protected GLFramebuffer glFramebuffer;
    /// <summary>
    /// This object's own drawing colour, pushed into global Graphics.Ink on every bind.
    /// </summary>
    protected uint ink;
    protected Tileset tileset;
    protected Font font;

    #endregion

    #region properties

    public GLFramebuffer GLFramebuffer {
      get => glFramebuffer;
    }

    /// <summary>
    /// The getter returns the stored value, not the global one; the setter stores the value and
    /// writes it into the global state while this framebuffer is bound.
    /// </summary>
    public uint Ink {
      get => ink;
      set {
        ink = value;
        bind();
        Graphics.Ink = value;
        unbind();
      }
    }

    /// <summary>
    /// GlobalTint and DepthValue pass straight through to shared global state, so they affect every
    /// Ortho, not only this one.
    /// </summary>
    public uint GlobalTint {
      get => Graphics.GlobalTint;
      set => Graphics.GlobalTint = value;
    }

    public int DepthValue {
      get => Sprockets.Graphics.Ortho.DepthValue;
      set => Sprockets.Graphics.Ortho.DepthValue = value;
    }

    public Tileset Tileset {
      get => tileset;
    }

    public Font Font {
      get => font;
    }

    #endregion

    public Ortho(Exec.Sandbox sandbox, int id): base(sandbox, id) {
    }

    public override string Inspect() {
      return "Ortho";
    }

    /// <summary>
    /// Starts with ink set to all bits on, the "Icons" tileset and the "Code" font at size 15, so
    /// Tile and Print work without further setup.
    /// </summary>
    public void Constructor(GLFramebuffer glFramebuffer) {
      Constructor();

      this.glFramebuffer = glFramebuffer;

      ink = 0xFFFFFFFFU;

      Tileset tileset = sandbox.GetResourceTileset("Icons");
      SetTileset(tileset);

      Font font = sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);
      SetFont(font);

    }

    #region bind/unbind functions

    /// <summary>
    /// Has to run before each global graphics call, so that the call targets this framebuffer with
    /// this object's ink.
    /// </summary>
    void bind()
    {
      Graphics.Bind(glFramebuffer);
      Graphics.Ink = ink;
    }

    /// <summary>
    /// Does nothing; it is kept as the pair to bind around each call.
    /// </summary>
    void unbind()
    {
    }

    #endregion

    public void BezierCurve(int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3) {
      bind();
      Sprockets.Graphics.Ortho.BezierCurve(x0, y0, x1, y1, x2, y2, x3, y3);
      unbind();
    }

    public void Blend(bool mode) {
      bind();
      if (mode)
        Graphics.Blend();
      else
        Graphics.NoBlend();
      unbind();
    }

    /// <summary>
    /// The integers are cast to the OpenTK BlendingFactor enum, so callers must pass raw GL enum
    /// values.
    /// </summary>
    public void BlendFunc(int sFactor, int dFactor) {
      bind();
      Graphics.BlendFunc((BlendingFactor) sFactor, (BlendingFactor) dFactor);
      unbind();
    }

    public void BlitFramebuffer(BrivoZo.Sprockets.Graphics.GLFramebuffer sourceFramebuffer, BrivoZo.Sprockets.Graphics.GLFramebuffer destFramebuffer, int dx, int dy, int dw, int dh, bool allBuffers = true) {
      bind();
      BrivoZo.Sprockets.Graphics.Ortho.BlitFramebuffer(sourceFramebuffer, destFramebuffer, dx, dy, dw, dh, allBuffers);
      unbind();
    }

    public void BlitFramebufferAlt(BrivoZo.Sprockets.Graphics.GLFramebuffer sourceFramebuffer, BrivoZo.Sprockets.Graphics.GLFramebuffer destFramebuffer, int dx, int dy, int dw, int dh) {
      bind();
      BrivoZo.Sprockets.Graphics.Ortho.BlitFramebufferAlt(sourceFramebuffer, destFramebuffer, dx, dy, dw, dh, true);
      unbind();
    }

    public void BlitFramebuffer(BrivoZo.Sprockets.Graphics.GLFramebuffer sourceFramebuffer, int x1, int y1, int x2, int y2, GLFramebuffer destFramebuffer, int dx, int dy, int dw, int dh, bool allBuffers = true) {
      bind();
      BrivoZo.Sprockets.Graphics.Ortho.BlitFramebuffer(sourceFramebuffer, x1, y1, x2, y2, destFramebuffer, dx, dy, dw, dh, allBuffers);
      unbind();
    }

    public void BlitFramebufferAlt(BrivoZo.Sprockets.Graphics.GLFramebuffer sourceFramebuffer, int x1, int y1, int x2, int y2, GLFramebuffer destFramebuffer, int dx, int dy, int dw, int dh) {
      bind();
      BrivoZo.Sprockets.Graphics.Ortho.BlitFramebufferAlt(sourceFramebuffer, x1, y1, x2, y2, destFramebuffer, dx, dy, dw, dh);
      unbind();
    }

    public void Circle(int cx, int cy, int radius) {
      bind();
      Sprockets.Graphics.Ortho.Circle(cx, cy, radius);
      unbind();
    }

    public void CircleFill(int cx, int cy, int radius) {
      bind();
      Sprockets.Graphics.Ortho.CircleFill(cx, cy, radius);
      unbind();
    }

    public void ClipBegin(int x1, int y1, int x2, int y2, uint color, int id, int node = 0) {
      bind();
      Sprockets.Graphics.Ortho.ClipBegin(x1, y1, x2, y2, color, id, node);
      unbind();
    }

    public void ClipEnd() {
      bind();
      Sprockets.Graphics.Ortho.ClipEnd();
      unbind();
    }

    /// <summary>
    /// Sets the clear colour first, since Graphics.Clear uses whatever colour is current; the
    /// default is 0.
    /// </summary>
    public void Clear(uint color = 0) {
      bind();
      Graphics.ClearColor(color);
      Graphics.Clear();
      unbind();
    }

    public void ClearDepth(float depth) {
      bind();
      Graphics.ClearDepth(depth);
      unbind();
    }

    /// <summary>
    /// Clears only the colour buffer, using the given colour.
    /// </summary>
    public void ClearColorBuffer(uint color = 0) {
      bind();
      Graphics.ClearColor(color);
      Graphics.ClearColorBuffer();
      unbind();
    }

    public void ClearDepthBuffer() {
      bind();
      Graphics.ClearDepthBuffer();
      unbind();
    }

    public void ClearStencilBuffer() {
      bind();
      Graphics.ClearStencilBuffer();
      unbind();
    }

    /// <summary>
    /// Links what is drawn next to an object id and region; Menu.Render uses this to get row
    /// numbers back as hover regions.
    /// </summary>
    public void DepthLink(int id, int region = 0) {
      bind();
      Sprockets.Graphics.Ortho.DepthLink(id, region);
      unbind();
    }

    public void DepthRegion(int region = 0) {
      bind();
      Sprockets.Graphics.Ortho.DepthRegion(region);
      unbind();
    }

    public void DepthTest(bool depthTest) {
      if (depthTest)
        Graphics.DepthTest();
      else
        Graphics.NoDepthTest();
    }

    public void Ellipse(int cx, int cy, int xRadius, int yRadius) {
      bind();
      Sprockets.Graphics.Ortho.Ellipse(cx, cy, xRadius, yRadius);
      unbind();
    }

    public void EllipseFill(int cx, int cy, int xRadius, int yRadius) {
      bind();
      Sprockets.Graphics.Ortho.EllipseFill(cx, cy, xRadius, yRadius);
      unbind();
    }

    public void Frame(int x1, int y1, int x2, int y2, uint color, int depth) {
      bind();
      Sprockets.Graphics.Ortho.Frame(x1, y1, x2, y2, color, depth);
      unbind();
    }

    public void GhostRectangle(int x1, int y1, int x2, int y2) {
      bind();
      Sprockets.Graphics.Ortho.GhostRectangle(x1, y1, x2, y2);
      unbind();
    }

    public void Line(int x1, int y1, int x2, int y2) {
      bind();
      Sprockets.Graphics.Ortho.Line(x1, y1, x2, y2);
      unbind();
    }

    public void LineWidth(float width) {
      bind();
      Graphics.LineWidth(width);
      unbind();
    }

    public void LoadIdentity() {
      bind();
      Graphics.LoadIdentity();
      unbind();
    }

    /// <summary>
    /// Pure colour arithmetic with no framebuffer work, so it skips bind.
    /// </summary>
    public uint MixColors(uint src, uint dst) {
      return Sprockets.Color.Mix(src, dst);
    }

    /// <summary>
    /// Named Plot here, but it draws through Graphics.Ortho.Point.
    /// </summary>
    public void Plot(int x, int y) {
      bind();
      Sprockets.Graphics.Ortho.Point(x, y);
      unbind();
    }

    public void PointSize(float size) {
      bind();
      Graphics.PointSize(size);
      unbind();
    }

    public void PopMatrix() {
      bind();
      Graphics.PopMatrix();
      unbind();
    }

    public void PushMatrix() {
      bind();
      Graphics.PushMatrix();
      unbind();
    }

    public void Rectangle(int x1, int y1, int x2, int y2) {
      bind();
      Sprockets.Graphics.Ortho.Rectangle(x1, y1, x2, y2);
      unbind();
    }

    public void RectangleFill(int x1, int y1, int x2, int y2) {
      bind();
      Sprockets.Graphics.Ortho.RectangleFill(x1, y1, x2, y2);
      unbind();
    }

    /// <summary>
    /// After the reset, the stored ink is read back from the global state so the two agree.
    /// </summary>
    public void Reset() {
      bind();
      Sprockets.Graphics.Ortho.Reset();
      ink = Graphics.Ink;
      unbind();
    }

    public void Rotate(double r) {
      bind();
      Graphics.Rotate((float) r);
      unbind();
    }

    public void RoundedRectangle(int x1, int y1, int x2, int y2, int radius) {
      bind();
      Sprockets.Graphics.Ortho.RoundedRectangle(x1, y1, x2, y2, radius);
      unbind();
    }

    public void RoundedRectangleFill(int x1, int y1, int x2, int y2, int radius) {
      bind();
      Sprockets.Graphics.Ortho.RoundedRectangleFill(x1, y1, x2, y2, radius);
      unbind();
    }

    /// <summary>
    /// Uniform scale on x and y; z stays at 1.
    /// </summary>
    public void Scale(double s) {
      bind();
      Graphics.Scale((float) s, (float) s, 1.0f);
      unbind();
    }

    // => Graphics.Scale(sx, sy, 1)
    public void Scale(double x, double y) {
      bind();
      Graphics.Scale((float)x, (float)y, 1.0f);
      unbind();
    }

    /// <summary>
    /// Accepts corners in any order. For example, (50, 80, 10, 20) becomes x1 = 10, y1 = 20, w =
    /// 40, h = 60. The width is x2 - x1 with no +1.
    /// </summary>
    public void Scissor(int x1, int y1, int x2, int y2) {
      if (x1 > x2)
        Util.Swap(ref x1, ref x2);
      if (y1 > y2)
        Util.Swap(ref y1, ref y2);

      int w = x2 - x1;
      int h = y2 - y1;

      bind();
      Graphics.Scissor(x1, y1, w, h);
      unbind();
    }

    public void Translate(int x, int y) {
      bind();
      Graphics.Translate(x, y, 0);
      unbind();
    }

    public void Triangle(int x1, int y1, int x2, int y2, int x3, int y3) {
      bind();
      Sprockets.Graphics.Ortho.Triangle(x1, y1, x2, y2, x3, y3);
      unbind();
    }

    public void TriangleFill(int x1, int y1, int x2, int y2, int x3, int y3) {
      bind();
      Sprockets.Graphics.Ortho.TriangleFill(x1, y1, x2, y2, x3, y3);
      unbind();
    }

    public void View(int width, int height) {
      bind();
      Sprockets.Graphics.Ortho.View(width, height);
      unbind();
    }

    /// <summary>
    /// Maps the whole texture. Flip only reverses the vertical coordinates, from 0 to 1 into 1 to
    /// 0, and horizontal always runs 0 to 1.
    /// </summary>
    public void Put(int x, int y, int handle, int width, int height, bool flip, bool isCentered) {
      float ty1 = flip ? 1.0f : 0.0f;
      float ty2 = flip ? 0.0f : 1.0f;

      bind();
      Sprockets.Graphics.Ortho.Sprite(x, y, handle, width, height, 0.0f, ty1, 1.0f, ty2, isCentered);
      unbind();
    }

    public void Put(Shader shader, int x, int y, int handle, int width, int height, bool flip, bool isCentered) {
      float ty1 = flip ? 1.0f : 0.0f;
      float ty2 = flip ? 0.0f : 1.0f;

      bind();
      Sprockets.Graphics.Ortho.Sprite(shader.GLShader, x, y, handle, width, height, 0.0f, ty1, 1.0f, ty2, isCentered);
      unbind();
    }

    /// <summary>
    /// Flip swaps the caller's ty1 and ty2, mirroring the chosen sub-rectangle vertically.
    /// </summary>
    public void Put(int x, int y, int handle, int width, int height, float tx1, float ty1, float tx2, float ty2, bool flip, bool isCentered) {
      if (flip)
        Util.Swap(ref ty1, ref ty2);

      bind();
      Sprockets.Graphics.Ortho.Sprite(x, y, handle, width, height, tx1, ty1, tx2, ty2, isCentered);
      unbind();
    }

    public void Put(Shader shader, int x, int y, int handle, int width, int height, float tx1, float ty1, float tx2, float ty2, bool flip, bool isCentered) {
      if (flip)
        Util.Swap(ref ty1, ref ty2);

      bind();
      Sprockets.Graphics.Ortho.Sprite(shader.GLShader, x, y, handle, width, height, tx1, ty1, tx2, ty2, isCentered);
      unbind();
    }

    /// <summary>
    /// A null image raises NullObject and draws nothing. Sync runs before binding on every Stamp
    /// overload.
    /// </summary>
    public void Stamp(int x, int y, Image image, bool isCentered = false) {
      if (image == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }
      image.Sync();
      bind();
      Sprockets.Graphics.Ortho.Sprite(x, y, image.GLTexture, isCentered);
      unbind();
    }

    /// <summary>
    /// Draws the whole image stretched to w by h.
    /// </summary>
    public void Stamp(int x, int y, Image image, int w, int h, bool isCentered = false) {
      if (image == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }
      image.Sync();
      bind();
      Sprockets.Graphics.Ortho.Sprite(x, y, image.GLTexture, w, h, isCentered);
      unbind();
    }

    /// <summary>
    /// Draws the texture-coordinate window tx1, ty1 to tx2, ty2 of the image.
    /// </summary>
    public void Stamp(int x, int y, Image image, float tx1, float ty1, float tx2, float ty2, bool isCentered = false) {
      if (image == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }

      image.Sync();
      bind();
      Sprockets.Graphics.Ortho.Sprite(x, y, image.GLTexture, tx1, ty1, tx2, ty2, isCentered);
      unbind();
    }

    public void Stamp(int x, int y, Image image, int w, int h, float tx1, float ty1, float tx2, float ty2, bool isCentered = false) {
      if (image == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }
      image.Sync();
      bind();
      Sprockets.Graphics.Ortho.Sprite(x, y, image.GLTexture.Handle, w, h, tx1, ty1, tx2, ty2, isCentered);
      unbind();
    }

    public void Stamp(Shader shader, int x, int y, Image image, bool isCentered = false) {
      if (image == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }
      image.Sync();
      bind();
      Sprockets.Graphics.Ortho.Sprite(shader.GLShader, x, y, image.GLTexture, isCentered);
      unbind();
    }

    public void Stamp(Shader shader, int x, int y, Image image, int w, int h, bool isCentered = false) {
      if (image == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }
      image.Sync();
      bind();
      Sprockets.Graphics.Ortho.Sprite(shader.GLShader, x, y, image.GLTexture, w, h, isCentered);
      unbind();
    }

    public void Stamp(Shader shader, int x, int y, Image image, float tx1, float ty1, float tx2, float ty2, bool isCentered = false) {
      if (image == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }

      image.Sync();
      bind();
      // Unlike the other sub-rectangle overloads, this one passes the image's own Width and Height
      // as the drawn size.
      Sprockets.Graphics.Ortho.Sprite(shader.GLShader, x, y, image.GLTexture.Handle, image.Width, image.Height, tx1, ty1, tx2, ty2, isCentered);
      unbind();
    }

    public void Stamp(Shader shader, int x, int y, Image image, int w, int h, float tx1, float ty1, float tx2, float ty2, bool isCentered = false) {
      if (image == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }
      image.Sync();
      bind();
      Sprockets.Graphics.Ortho.Sprite(shader.GLShader, x, y, image.GLTexture.Handle, w, h, tx1, ty1, tx2, ty2, isCentered);
      unbind();
    }

    #region Tile functions

    /// <summary>
    /// Passing the tileset already held does nothing. Otherwise it unsubscribes from the old one,
    /// frees the pool copy, stores a fresh copy, and subscribes to "dispose" on the tileset that
    /// was passed in.
    /// </summary>
    public void SetTileset(Tileset tileset) {
      if (tileset == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }

      if (this.tileset != tileset) {
        if (this.tileset != null)
          UnsubscribeEvent(this.tileset, "dispose");

        sandbox.ObjectPool.Free(this.tileset);
        this.tileset = null;
        this.tileset = sandbox.ObjectPool.Copy(tileset) as Tileset;
        SubscribeEvent(tileset, "dispose");
      }
    }

    /// <summary>
    /// Shifts by half the tile size; a 32 by 32 tileset at (100, 50) draws with its top-left corner
    /// at (84, 34).
    /// </summary>
    public void CenterTile(int x, int y, int tile) {
      if (tileset == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }

      x -= tileset.PixelWidth / 2;
      y -= tileset.PixelHeight / 2;

      Tile(x, y, tile);
    }

    public void Tile(int x, int y, int tile) {
      if (tileset == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }

      // The tileset image is synced before binding, in the same order as Stamp.
      tileset.Image.Sync();
      bind();
      Sprockets.Graphics.Ortho.Tile(x, y, tileset.GLTileset, tile);
      unbind();
    }

    /// <summary>
    /// The text is first mapped through LookupChars into a string of tile indexes, then drawn as
    /// one run.
    /// </summary>
    public void Tiles(int x, int y, string text) {
      if (tileset == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }

      tileset.Image.Sync();
      bind();
      string tiles = tileset.LookupChars(text);
      Sprockets.Graphics.Ortho.Tiles(x, y, tileset.GLTileset, tiles);
      unbind();
    }

    #endregion

    #region Text functions

    /// <summary>
    /// Follows the same replace, free and resubscribe steps as SetTileset.
    /// </summary>
    public void SetFont(Font font) {
      if (font == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }

      if (this.font != font) {
        if (this.font != null)
          UnsubscribeEvent(this.font, "dispose");

        sandbox.ObjectPool.Free(this.font);
        this.font = null;
        this.font = sandbox.ObjectPool.Copy(font) as Font;
        SubscribeEvent(font, "dispose");
      }
    }

    /// <summary>
    /// Raises NullObject when no font is held; an empty string returns without drawing. For
    /// example, a text 80 wide and 16 high, centred both ways at (200, 100), starts at (160, 92).
    /// </summary>
    public void Print(int x, int y, string text, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
      if (font == null) {
        RaiseError(ErrorCode.NullObject);
        return;
      }

      if (text.Length == 0)
        return;

      int w = font.GetWidth(text);
      int h = font.GetHeight();

      switch (hAlign) {
      case HorizontalAlignment.Center:
        x = x - w / 2;
        break;

      case HorizontalAlignment.Right:
        x = x - w;
        break;

      case HorizontalAlignment.Left:
        break;
      }

      switch (vAlign) {
      case VerticalAlignment.Center:
        y = y - h / 2;
        break;

      case VerticalAlignment.Bottom:
        y = y - h;
        break;

      case VerticalAlignment.Top:
        break;
      }

      bind();
      Sprockets.Graphics.Ortho.Text(x, y, font.GLFont, text);
      unbind();
    }

    #endregion

    /// <summary>
    /// The base handler runs first. A "dispose" from the held tileset or font drops that reference,
    /// so later calls raise NullObject.
    /// </summary>
    protected override void eventHandler(Event evt) {
      base.eventHandler(evt);

      Object from = evt.From;
      string type = evt.Type;
      string parameters = evt.Parameters;

      if (type == "dispose") {
        if (from == tileset) {
          tileset = null;
          return;
        }

        if (from == font) {
          font = null;
        }
      }
    }

    protected override void shutdown() {
      // Note: do not attempt to free the framebuffer
      glFramebuffer = null;

      // Releases the pool copies that SetTileset and SetFont took.
      sandbox.ObjectPool.Free(tileset);
      tileset = null;

      sandbox.ObjectPool.Free(font);
      font = null;

      base.shutdown();
    }
  }
}
