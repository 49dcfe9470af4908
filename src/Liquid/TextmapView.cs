/*
 * Displays a Textmap by stamping its bitmap into the view, scrolled by the textmap's own SCX and
 * SCY. The view holds the object the sandbox pool returns for the given textmap, sizes itself from
 * the textmap's Width and Height, and scales by the tileset's pixel-to-tile ratio. render calls
 * Sync on the textmap before each draw. The pooled textmap is freed on replacement and on
 * shutdown.
 */
using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class TextmapView : View
	{
		protected Textmap textmap;
		public Textmap Textmap
		{
			get { return textmap; }
		}

		public TextmapView(Sandbox sandbox, int id)
			: base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return String.Format("TextmapView (Size: {0}x{1})", width, height);
		}

		public void Constructor(Textmap textmap)
		{
			if (textmap == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			// The textmap must be set before init, which reads its tileset.
			SetTextmap(textmap);
			base.Constructor(textmap.Width, textmap.Height);

			init();
		}

		private void init()
		{
			SetBorderColor(0xFF000000);
			SetBackgroundColor(0xFF000000);

			// compute an easy scale factor
			Tileset tileset = textmap.Tileset;

			int tm_width = tileset.PixelWidth;
			int tm_height = tileset.PixelHeight;

			int tm_twidth = tileset.TileWidth;
			int tm_theight = tileset.TileHeight;

			// For example, a tileset 128 pixels wide with 8-pixel tiles scales horizontally by 16.
			Scale((double)tm_width / tm_twidth, (double)tm_height / tm_theight);
		}

		protected override void calcScrollBars()
		{
			viewWidth = width;
			viewHeight = height;

			if (hasHSB) viewHeight -= 17;
			if (hasVSB) viewWidth -= 17;

			if (hasStatusBar) viewHeight -= STATUSBAR;

			// Document size is the grid in tiles times the tile size; 40 columns of 8-pixel tiles
			// give 320. Without a textmap it is 0.
			documentWidth = textmap != null ? textmap.Columns * textmap.Tileset.TileWidth: 0;

			hsbLeft = xOffset;
			hsbRight = xOffset + viewWidth - 1;

			documentHeight = textmap != null ? textmap.Rows * textmap.Tileset.TileHeight: 0;

			vsbTop = yOffset;
			vsbBottom = yOffset + viewHeight - 1;

			updateScrollBars();
		}

		public void SetTextmap(Textmap textmap)
		{
			if (textmap == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			// Replacing the textmap also marks the view out of sync.
			if (this.textmap != textmap)
			{
				sandbox.ObjectPool.Free(this.textmap);
				this.textmap = null;

				this.textmap = sandbox.ObjectPool.Copy(textmap) as Textmap;

				inSync = false;
			}
		}

		protected override void render(Ortho gl)
		{
			textmap.Sync();

			base.render(gl);

			// SCX and SCY are in actual pixels not scaled pixels
			int SCX = textmap.SCX;
			int SCY = textmap.SCY;

			// compute actual origin and extent of tilemap
			float origX = (float)SCX / (float)textmap.Width;
			// Texture coordinates are fractions of the textmap size; SCX 16 on a 320-pixel-wide
			// map gives origX 0.05.
			float origY = (float)SCY / (float)textmap.Height;

			// The extent adds the view size as a fraction of the map, so a view as wide as the map
			// with origX 0.05 gives extX 1.05.
			float extX = origX + (float)width / (float)textmap.Width;
			float extY = origY + (float)height / (float)textmap.Height;

			gl.Ink = 0xFFFFFFFF;
			gl.Stamp(x1, y1, textmap.Bitmap,
				width, height,
				origX, origY,
				extX, extY);
		}

		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(textmap);
			textmap = null;

			base.shutdown();
		}
	}
}
