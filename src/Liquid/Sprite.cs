/*
 * Draws a rectangular window of an image through a shader, placed by a fractional anchor and
 * optionally mirrored or scrolled, and tests it against other sprites for rectangle and circle
 * collisions. One of the Constructor overloads sets it up: each runs the base Constructor, then
 * sets the default shader, the whole image as texture window, a centred anchor and a collision
 * radius derived from the size. The image and shader are held through the sandbox's object pool,
 * with setters freeing the old object and shutdown freeing both. render stamps the image around
 * the local origin, and postRender draws the collision circle, pops the matrix and then outlines
 * the border from the position, scale and rotation attributes.
 */
using System;
using System.Collections.Generic;

using OpenTK;
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
	public class Sprite : GraphicElement
	{
		/// <summary>
		/// Image drawn by render; set by the sized Constructor or SetImage, and freed in the object
		/// pool by SetImage and shutdown.
		/// </summary>
		protected Image image;
		protected Shader shader;
		protected string subTexture;
		/// <summary>
		/// Texture window as fractions of the image size; 0,0,1,1 covers the whole image, and
		/// swapping a pair mirrors it.
		/// </summary>
		protected float tx1, ty1, tx2, ty2;
		/// <summary>
		/// Size in pixels of the drawn rectangle, which differs from the image size after selecting
		/// a sub-texture or setting it explicitly; collision, anchor offsets and the border all use
		/// it.
		/// </summary>
		protected int vWidth, vHeight;
		/// <summary>
		/// Fraction of the drawn size kept in 0..1 by the setters; 0 puts the left or top edge at
		/// the position and 0.5 puts the centre there.
		/// </summary>
		protected float anchorX;
		protected float anchorY;
		/// <summary>
		/// When set and no sub-texture is selected, render rebuilds the texture window each frame
		/// from the image scroll offsets; the map sprites clear it and compute their own.
		/// </summary>
		protected bool shift;
		protected bool mirrorX;
		protected bool mirrorY;
		/// <summary>
		/// Outline colour drawn by postRender; 0 means no outline.
		/// </summary>
		protected uint border;
		/// <summary>
		/// Collision radius in unscaled pixels, reset to half the larger side minus one whenever
		/// the size is taken from the image.
		/// </summary>
		protected int collisionCircle;
		/// <summary>
		/// Colour of the collision circle drawn by postRender; 0 hides it.
		/// </summary>
		protected uint collisionCircleColor;
		protected List<string> tags;

		public Image Image
		{
			get { return image; }
		}

		public Shader Shader
		{
			get { return shader; }
		}

		public string SubTexture
		{
			get { return subTexture; }
		}

		public float TX1
		{
			get { return tx1; }
		}

		public float TY1
		{
			get { return ty1; }
		}

		public float TX2
		{
			get { return tx2; }
		}

		public float TY2
		{
			get { return ty2; }
		}

		public int Width
		{
			get { return vWidth; }
		}

		public int Height
		{
			get { return vHeight; }
		}

		public float AnchorX
		{
			get { return anchorX; }
			// Clamping keeps the anchor inside the rectangle, so 1.5 becomes 1.
			set { anchorX = Util.Clamp(value, 0, 1); }
		}

		public float AnchorY
		{
			get { return anchorY; }
			set { anchorY = Util.Clamp(value, 0, 1); }
		}

		// The centre of the drawn rectangle in world coordinates, the position moved by the anchor.
		// Example: 32 wide with anchor 0 at x-position 100 gives 116.
		private int centerX
		{
			get { return GetAttribute("x-position").CastToInt() + vWidth / 2 - (int)Math.Round(vWidth * anchorX); }
		}

		/// <summary>
		/// Same derivation vertically: 20 high with anchor 1 at y-position 50 gives 50 + 10 - 20 =
		/// 40.
		/// </summary>
		private int centerY
		{
			get { return GetAttribute("y-position").CastToInt() + vHeight / 2 - (int)Math.Round(vHeight * anchorY); }
		}

		public bool MirrorX
		{
			get { return mirrorX; }
			set { mirrorX = value; }
		}

		public bool MirrorY
		{
			get { return mirrorY; }
			set { mirrorY = value; }
		}

		public uint Border
		{
			get { return border; }
			set { border = value; }
		}

		public int CollisionCircle
		{
			get { return collisionCircle; }
			set { collisionCircle = value; }
		}

		public uint CollisionCircleColor
		{
			get { return collisionCircleColor; }
			set { collisionCircleColor = value; }
		}

		public List<string> Tags
		{
			get { return tags; }
		}

		public Sprite(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return String.Format("Sprite (Resolution: {0}x{1})", vWidth, vHeight);
		}

		/// <summary>
		/// Builds the sprite around a new image of the given size owned by this element. The base
		/// Constructor must run first. For 32x20 the collision radius comes out as max(16, 10) - 1
		/// = 15.
		/// </summary>
		public void Constructor(int width, int height)
		{
			Constructor();
			image = sandbox.ObjectFactory.NewImage(width, height, thisId);
			// These subscriptions let eventHandler copy the image's new size into the drawn size
			// when the image changes.
			SubscribeEvent(image, "imageRescaled");
			SubscribeEvent(image, "imageResized");
			var defshd = sandbox.GetResourceShader("default");
			SetShader(defshd);
			subTexture = null;
			tx1 = 0;
			ty1 = 0;
			tx2 = 1;
			ty2 = 1;
			vWidth = image.Width;
			vHeight = image.Height;
			anchorX = 0.5f;
			anchorY = 0.5f;
			shift = true;
			mirrorX = false;
			mirrorY = false;
			border = 0;
			collisionCircle = Math.Max(vWidth / 2, vHeight / 2) - 1;
			collisionCircleColor = 0;
			tags = new List<string>();
		}

		/// <summary>
		/// A null image raises NullObject and returns before the base Constructor runs, leaving the
		/// sprite unset.
		/// </summary>
		public void Constructor(Image image)
		{
			if (image == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			Constructor();
			// SetImage takes the pool copy and subscribes to its resize events, so no separate
			// subscription is made here.
			SetImage(image);
			var defshd = sandbox.GetResourceShader("default");
			SetShader(defshd);
			subTexture = null;
			tx1 = 0;
			ty1 = 0;
			tx2 = 1;
			ty2 = 1;
			vWidth = image.Width;
			vHeight = image.Height;
			anchorX = 0.5f;
			anchorY = 0.5f;
			shift = true;
			mirrorX = false;
			mirrorY = false;
			border = 0;
			collisionCircle = Math.Max(vWidth / 2, vHeight / 2) - 1;
			collisionCircleColor = 0;
			tags = new List<string>();
		}

		/// <summary>
		/// Returns bit flags for this sprite against another. 0x1 means the rotated, scaled
		/// rectangles overlap, 0x2 means the scaled collision circles touch after rounding, and 0x4
		/// means the circles overlap. 0x8 means the distance between centres is at most the other
		/// radius minus this one. Example with both radii 15 at scale 1: centres 30 apart give 0x2
		/// only, while equal centres give 0x4 | 0x8.
		/// </summary>
		public int Hit(Sprite other)
		{
			var result = 0;

			// Collect this sprite's attributes
			var ax = centerX;
			var ay = centerY;
			var asx = GetAttribute("x-scale").CastToDouble();
			var asy = GetAttribute("y-scale").CastToDouble();
			var shz = GetAttribute("z-rotate").CastToDouble();
			var ctr = (double)collisionCircle;
			// Each radius is multiplied by the larger of its sprite's two axis scales, so scale 2
			// by 1 doubles it.
			var sm = Math.Max(asx, asy);

			var av = Sprockets.Graphics.Ortho.GetVertices(vWidth, vHeight, ax, ay
				, (float)asx, (float)asy, shz);

			// Collect other sprite's attributes
			var bx = other.centerX;
			var by = other.centerY;
			var bsx = other.GetAttribute("x-scale").CastToDouble();
			var bsy = other.GetAttribute("y-scale").CastToDouble();
			var shw = other.GetAttribute("z-rotate").CastToDouble();
			var otr = (double)other.CollisionCircle;
			var bm = Math.Max(bsx, bsy);

			var bv = Sprockets.Graphics.Ortho.GetVertices(other.Width, other.Height, bx, by
				, (float)bsx, (float)bsy, shw);

			// Test precise overlap
			if (Sprockets.Graphics.Ortho.IsColliding(av, bv) && Sprockets.Graphics.Ortho.IsColliding(bv, av))
			{
				result |= 0x0001;
			}

			// Test circle overlap
			var dx = ax - bx;
			var dy = ay - by;
			var d = Math.Sqrt((double)(dx * dx + dy * dy));
			ctr *= sm;
			otr *= bm;

			var c = ctr + otr;

			// Rounding both sides lets near-tangent circles count as touching; with d = 29.6 and c
			// = 30 both round to 30.
			if (Math.Round(d) == Math.Round(c))
			{
				result |= 0x0002;
			}

			if (d < c)
			{
				result |= 0x0004;
			}

			// The difference is zero or negative when this circle is at least as large as the
			// other, so then only coincident centres with equal radii pass.
			c = otr - ctr;

			if (d <= c)
			{
				result |= 0x0008;
			}

			return result;
		}

		/// <summary>
		/// Writes the anchor field directly with 0, 0.5 or 1, values already inside the range the
		/// property setter clamps to.
		/// </summary>
		public void HAlign(HorizontalAlignment horizontalAlignment)
		{
			switch (horizontalAlignment)
			{
			case HorizontalAlignment.Left:
				anchorX = 0f;
				break;

			case HorizontalAlignment.Center:
				anchorX = 0.5f;
				break;

			case HorizontalAlignment.Right:
				anchorX = 1f;
				break;
			}
		}

		public bool HasSubTexture(string name)
		{
			return image.HasSubTexture(name);
		}

		public List<string> GetSubTextureNames()
		{
			return image.GetSubTextureNames();
		}

		/// <summary>
		/// Same rectangle test as flag 0x1 of Hit, without the circle checks; here the scales are
		/// read as floats.
		/// </summary>
		public bool Overlap(Sprite other)
		{
			// Compute these vertices
			var ax = centerX;
			var ay = centerY;
			var asx = GetAttribute("x-scale").CastToFloat();
			var asy = GetAttribute("y-scale").CastToFloat();
			var shz = GetAttribute("z-rotate").CastToDouble();
			var av = Sprockets.Graphics.Ortho.GetVertices(vWidth, vHeight, ax, ay, asx, asy, shz);

			// Compute other's vertices
			var bx = other.centerX;
			var by = other.centerY;
			var bsx = other.GetAttribute("x-scale").CastToFloat();
			var bsy = other.GetAttribute("y-scale").CastToFloat();
			var shw = other.GetAttribute("z-rotate").CastToDouble();
			var bv = Sprockets.Graphics.Ortho.GetVertices(other.Width, other.Height, bx, by, bsx, bsy, shw);
			// IsColliding must report a collision in both argument orders.
			return Sprockets.Graphics.Ortho.IsColliding(av, bv) && Sprockets.Graphics.Ortho.IsColliding(bv, av);
		}

		/// <summary>
		/// Points the texture window at a named region of the image and sizes the drawn rectangle
		/// to it. The name is lowercased before lookup, and an unknown name raises ItemNotFound and
		/// changes nothing.
		/// </summary>
		public void SelectSubTexture(string name)
		{
			name = name.ToLower();

			if (!HasSubTexture(name))
			{
				RaiseError(ErrorCode.ItemNotFound, name);
				return;
			}

			var st = image.GetSubTexture(name);
			var x = st.X;
			var y = st.Y;
			var w = st.Width;
			var h = st.Height;
			var x1 = x;
			var y1 = y;
			// x2 and y2 are the last pixel inside the region. At x 32, width 16 on a 128-wide
			// image, tx1 is 0.25 and tx2 is 47/128, about 0.367.
			var x2 = x + w - 1;
			var y2 = y + h - 1;
			tx1 = (float)x1 / image.Width;
			ty1 = (float)y1 / image.Height;
			tx2 = (float)x2 / image.Width;
			ty2 = (float)y2 / image.Height;
			vWidth = w;
			vHeight = h;
			// Storing the name stops render's scroll-based recompute, which only runs while
			// subTexture is null. The collision radius is not recomputed here.
			subTexture = name;
		}

		/// <summary>
		/// Returns to the whole image and clears the name so that scroll offsets apply again in
		/// render.
		/// </summary>
		public void SelectSubTextureFull()
		{
			tx1 = 0;
			ty1 = 0;
			tx2 = 1;
			ty2 = 1;
			vWidth = image.Width;
			vHeight = image.Height;
			subTexture = null;
		}

		/// <summary>
		/// Replaces the image with a pool copy. A null image raises NullObject, and passing the
		/// current image does nothing. The old image's subscriptions are dropped before it is
		/// freed. Size and collision radius are reset from the new image, while the texture window
		/// and sub-texture name stay as they were.
		/// </summary>
		public void SetImage(Image image)
		{
			if (image == null)
			{
				RaiseError(ErrorCode.NullObject, "");
			}
			else
			{
				if (this.image != image)
				{
					if (this.image != null)
					{
						UnsubscribeEvent(this.image, "imageRescaled");
						UnsubscribeEvent(this.image, "imageResized");
					}

					sandbox.ObjectPool.Free(this.image);
					this.image = null;
					this.image = sandbox.ObjectPool.Copy(image) as Image;
					SubscribeEvent(image, "imageRescaled");
					SubscribeEvent(image, "imageResized");
					vWidth = image.Width;
					vHeight = image.Height;
					collisionCircle = Math.Max(vWidth / 2, vHeight / 2) - 1;
				}
			}
		}

		/// <summary>
		/// Same ownership pattern as SetImage: the previous shader is freed in the pool and a pool
		/// copy of the new one is kept.
		/// </summary>
		public void SetShader(Shader shader)
		{
			if (shader == null)
			{
				RaiseError(ErrorCode.NullObject, "");
			}
			else
			{
				if (this.shader != shader)
				{
					sandbox.ObjectPool.Free(this.shader);
					this.shader = null;
					this.shader = sandbox.ObjectPool.Copy(shader) as Shader;
				}
			}
		}

		/// <summary>
		/// Only the texture window changes and the drawn size stays. On a sprite with shift set and
		/// no sub-texture, render overwrites these values on the next frame.
		/// </summary>
		public void SetTextureCoordinates(float tx1, float ty1, float tx2, float ty2)
		{
			this.tx1 = tx1;
			this.ty1 = ty1;
			this.tx2 = tx2;
			this.ty2 = ty2;
		}

		/// <summary>
		/// Also sets the drawn size and derives the collision radius from it, so a 64x16 window
		/// gets max(32, 8) - 1 = 31.
		/// </summary>
		public void SetTextureCoordinates(float tx1, float ty1, float tx2, float ty2,
			int vWidth, int vHeight)
		{
			this.tx1 = tx1;
			this.ty1 = ty1;
			this.tx2 = tx2;
			this.ty2 = ty2;
			this.vWidth = vWidth;
			this.vHeight = vHeight;
			collisionCircle = Math.Max(vWidth / 2, vHeight / 2) - 1;
		}

		/// <summary>
		/// Replaces all tags with the trimmed comma-separated parts: "enemy, boss" gives enemy and
		/// boss. An empty string yields one empty tag.
		/// </summary>
		public void Tag(string data)
		{
			var t = data.Split(',');
			tags.Clear();
			foreach (var tt in t)
			{
				tags.Add(tt.Trim());
			}
		}

		/// <summary>
		/// Vertical counterpart of HAlign: Top gives 0, Center 0.5 and Bottom 1.
		/// </summary>
		public void VAlign(VerticalAlignment verticalAlignment)
		{
			switch (verticalAlignment)
			{
			case VerticalAlignment.Top:
				anchorY = 0;
				break;

			case VerticalAlignment.Center:
				anchorY = 0.5f;
				break;

			case VerticalAlignment.Bottom:
				anchorY = 1;
				break;
			}
		}

		// Protected interface

		override protected void eventHandler(Event evt)
		{
			base.eventHandler(evt);

			// Only the drawn size follows the image; the collision radius and texture window are
			// left as they were.
			if (evt.Type == "imageRescaled" || evt.Type == "imageResized")
			{
				vWidth = image.Width;
				vHeight = image.Height;
			}
		}

		override protected void render(Ortho gl)
		{
			// Negative offsets put the anchor point at the local origin, so 32 wide with anchor
			// 0.5 draws from x -16.
			var ax = -(int)Math.Round(vWidth * anchorX);
			var ay = -(int)Math.Round(vHeight * anchorY);
			var sx = image.SCX;
			var sy = image.SCY;

			// The window follows the image scroll offset: SCX 10 on a 100-wide image with a
			// 50-pixel view gives tx1 0.1 and tx2 0.6.
			if (shift && subTexture == null)
			{
				tx1 = (float)sx / image.Width;
				ty1 = (float)sy / image.Height;
				tx2 = tx1 + (float)vWidth / image.Width;
				ty2 = ty1 + (float)vHeight / image.Height;
			}

			// Mirroring swaps the start and end coordinate on that axis, flipping the stamped
			// image in place.
			var sx1 = mirrorX ? tx2 : tx1;
			var sy1 = mirrorY ? ty2 : ty1;
			var sx2 = mirrorX ? tx1 : tx2;
			var sy2 = mirrorY ? ty1 : ty2;

			gl.Ink = System.Drawing.Color.White.ToUInt();
			gl.Stamp(shader, ax, ay, image, vWidth, vHeight,
				sx1, sy1, sx2, sy2, false);

			var defshd = sandbox.GetResourceShader("default");

			// The shader is compared by reference with the default resource shader.
			if (shader != defshd)
			{
				gl.GhostRectangle(ax, ay, ax + vWidth - 1, ay + vHeight - 1);
			}
		}

		override protected void postRender(Ortho gl)
		{
			gl.GlobalTint = globalTint;

			// The collision circle is drawn before PopMatrix, so it uses the same local
			// coordinates as render and sits at the centre of the drawn rectangle.
			if (collisionCircleColor != 0)
			{
				var ax = -(int)Math.Round(vWidth * anchorX);
				var ay = -(int)Math.Round(vHeight * anchorY);
				var cx = ax + vWidth / 2;
				var cy = ay + vHeight / 2;
				gl.Ink = collisionCircleColor;
				gl.LineWidth(2);
				gl.Circle(cx, cy, collisionCircle);
				gl.LineWidth(1);
			}

			gl.PopMatrix();

			// The matrix is gone, so the outline corners are rebuilt from the position, scale and
			// rotation attributes. The centre passed in matches centerX and centerY.
			if (border != 0)
			{
				var ax = -(int)Math.Round(vWidth * anchorX);
				var ay = -(int)Math.Round(vHeight * anchorY);
				var px = GetAttribute("x-position").CastToInt();
				var py = GetAttribute("y-position").CastToInt();
				var asx = GetAttribute("x-scale").CastToFloat();
				var asy = GetAttribute("y-scale").CastToFloat();
				var shz = GetAttribute("z-rotate").CastToDouble();
				var bv = Sprockets.Graphics.Ortho.GetVertices(vWidth, vHeight
					, px + vWidth / 2 + ax, py + vHeight / 2 + ay, asx, asy, shz);
				gl.Ink = border;
				gl.Line((int)bv[0].X, (int)bv[0].Y, (int)bv[1].X, (int)bv[1].Y);
				gl.Line((int)bv[1].X, (int)bv[1].Y, (int)bv[2].X, (int)bv[2].Y);
				gl.Line((int)bv[2].X, (int)bv[2].Y, (int)bv[3].X, (int)bv[3].Y);
				gl.Line((int)bv[3].X, (int)bv[3].Y, (int)bv[0].X, (int)bv[0].Y);
			}
		}

		override protected void shutdown()
		{
			// Pooled image and shader are freed before the base shutdown; tags are dropped
			// afterwards.
			sandbox.ObjectPool.Free(image);
			image = null;
			sandbox.ObjectPool.Free(shader);
			shader = null;
			base.shutdown();
			tags = null;
		}
	}
}
