/*
 * Draws a Textmap: its background image is stamped at the scrolled window, then Sprite draws the
 * textmap's bitmap over it. The sprite keeps a pool copy of the textmap, freed in shutdown.
 */
using System;

using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;
using Color = BrivoZo.Sprockets.Color;

namespace BrivoZo.Liquid
{
	public class TextmapSprite : Sprite
	{
		protected Textmap textmap;

		public Textmap Textmap
		{
			get { return textmap; }
		}

		public TextmapSprite(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "TextmapSprite";
		}

		public void Constructor(Textmap textmap)
		{
			if (textmap == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			Constructor(textmap.Bitmap);
			// Clearing shift makes the base render reuse the window computed here, so the bitmap
			// scrolls together with the background.
			shift = false;
			SetTextmap(textmap);
		}

		public void SetTextmap(Textmap textmap)
		{
			if (textmap == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			if (this.textmap != textmap)
			{
				sandbox.ObjectPool.Free(this.textmap);
				this.textmap = null;
				this.textmap = sandbox.ObjectPool.Copy(textmap) as Textmap;
				SetImage(textmap.Bitmap);
			}
		}

		// Protected interface

		override protected void render(Ortho gl)
		{
			// Sync runs every frame before drawing. The window comes from the textmap's scroll
			// offset and size, as in Sprite.render.
			textmap.Sync();
			var bg = textmap.Background;
			var sx = textmap.SCX;
			var sy = textmap.SCY;

			var ax = -(int)Math.Round(vWidth * anchorX);
			var ay = -(int)Math.Round(vHeight * anchorY);
			tx1 = (float)sx / textmap.Width;
			ty1 = (float)sy / textmap.Height;
			tx2 = tx1 + (float)vWidth / textmap.Width;
			ty2 = ty1 + (float)vHeight / textmap.Height;

			var sx1 = mirrorX ? tx2 : tx1;
			var sy1 = mirrorY ? ty2 : ty1;
			var sx2 = mirrorX ? tx1 : tx2;
			var sy2 = mirrorY ? ty1 : ty2;

			gl.Ink = System.Drawing.Color.White.ToUInt();
			gl.Stamp(shader, ax, ay, bg, vWidth, vHeight,
				sx1, sy1, sx2, sy2, false);

			base.render(gl);
		}

		override protected void shutdown()
		{
			sandbox.ObjectPool.Free(textmap);
			textmap = null;
			base.shutdown();
		}
	}
}
