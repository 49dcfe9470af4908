/*
 * Shows a caption in a given font by printing it into a bitmap that becomes the sprite's image.
 * Changing the caption or font only marks the sprite out of sync, and render rebuilds the bitmap
 * before drawing.
 */
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
	public class TextSprite : Sprite
	{
		protected string caption;
		protected Font font;
		protected Bitmap bitmap;

		public string Caption
		{
			get { return caption; }
		}

		public Font Font
		{
			get { return font; }
		}

		public TextSprite(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "TextSprite";
		}

		/// <summary>
		/// Caption and font must be stored before refreshBitmap creates the bitmap; the base
		/// Constructor then runs with that bitmap. A null font raises NullObject.
		/// </summary>
		public void Constructor(string caption, Font font)
		{
			if (font == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			this.caption = caption;
			SetFont(font);
			refreshBitmap();
			Constructor(bitmap);
		}

		/// <summary>
		/// The first call creates the bitmap and hands it to SetImage. Later calls resize the
		/// bitmap and drawn size when the dimensions change, or clear it when they match.
		/// </summary>
		protected void alloc(int width, int height)
		{
			if (bitmap == null)
			{
				bitmap = sandbox.ObjectFactory.NewBitmap(width, height, thisId);
				SetImage(bitmap);
			}
			else
			{
				if (width != bitmap.Width || height != bitmap.Height)
				{
					bitmap.Resize(width, height);
					vWidth = width;
					vHeight = height;
				}
				else
				{
					bitmap.Clear(0);
				}
			}

			bitmap.Reset();
			bitmap.Blend();
			inSync = false;
		}

		protected void refreshBitmap()
		{
			// Two pixels are added to the text width and the font height: a 40-pixel caption in a
			// 12-pixel font gives 42x14, with the text centred at 21,7.
			var width = font.GetWidth(caption) + 2;
			var height = font.GetFullHeight() + 2;
			alloc(width, height);

			var ink = System.Drawing.Color.White.ToUInt();
			var text = caption;
			bitmap.SetFont(font);
			bitmap.Write();
			bitmap.Ink = ink;
			bitmap.Print(bitmap.Width / 2, bitmap.Height / 2, text,
				HorizontalAlignment.Center, VerticalAlignment.Center);
		}

		public void SetCaption(string caption)
		{
			this.caption = caption;
			inSync = false;
		}

		public void SetFont(Font font)
		{
			if (font == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			if (this.font != font)
			{
				sandbox.ObjectPool.Free(this.font);
				this.font = null;
				this.font = sandbox.ObjectPool.Copy(font) as Font;
				inSync = false;
			}
		}

		// Protected interface

		override protected void render(Ortho gl)
		{
			if (!inSync)
			{
				refreshBitmap();
				inSync = true;
			}

			base.render(gl);
		}

		override protected void shutdown()
		{
			sandbox.ObjectPool.Free(font);
			font = null;
			sandbox.ObjectPool.Free(bitmap);
			bitmap = null;
			base.shutdown();
		}
	}
}
