/*
 * Draws a Tilemap the way TextmapSprite draws a Textmap. The background bitmap is stamped at the
 * scrolled window, Sprite draws the tile bitmap over it with the same coordinates, and an optional
 * grid goes on top. The visible size can be smaller than the map.
 */
using System;

using BrivoZo.Exec;
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
	public class TilemapSprite : Sprite
	{
		protected Tilemap tilemap;
		protected bool showGrid;

		public Tilemap Tilemap
		{
			get { return tilemap; }
		}

		public bool ShowGrid
		{
			set { showGrid = value; }
		}

		public TilemapSprite(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "TilemapSprite";
		}

		public void Constructor(Tilemap tilemap)
		{
			if (tilemap == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			Constructor(tilemap.Bitmap);
			shift = false;
			SetTilemap(tilemap);
		}

		/// <summary>
		/// Width and height are set after SetTilemap because SetImage resets the drawn size from
		/// the bitmap; the view can then show part of the map.
		/// </summary>
		public void Constructor(int width, int height, Tilemap tilemap)
		{
			if (tilemap == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			Constructor(tilemap.Bitmap);
			shift = false;
			SetTilemap(tilemap);
			vWidth = width;
			vHeight = height;
		}

		public void SetTilemap(Tilemap tilemap)
		{
			if (tilemap == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			if (this.tilemap != tilemap)
			{
				sandbox.ObjectPool.Free(this.tilemap);
				this.tilemap = null;
				this.tilemap = sandbox.ObjectPool.Copy(tilemap) as Tilemap;
				SetImage(tilemap.Bitmap);
			}
		}

		// Protected interface

		override protected void render(Ortho gl)
		{
			// When the tilemap is double buffered, render does not call Sync.
			if (!tilemap.DoubleBuffered)
			{
				tilemap.Sync();
			}

			var bg = tilemap.BackgroundBitmap;
			var sx = tilemap.SCX;
			var sy = tilemap.SCY;

			var ax = -(int)Math.Round(vWidth * anchorX);
			var ay = -(int)Math.Round(vHeight * anchorY);
			tx1 = (float)sx / tilemap.Width;
			ty1 = (float)sy / tilemap.Height;
			tx2 = tx1 + (float)vWidth / tilemap.Width;
			ty2 = ty1 + (float)vHeight / tilemap.Height;

			var sx1 = mirrorX ? tx2 : tx1;
			var sy1 = mirrorY ? ty2 : ty1;
			var sx2 = mirrorX ? tx1 : tx2;
			var sy2 = mirrorY ? ty1 : ty2;

			gl.Ink = System.Drawing.Color.White.ToUInt();
			gl.Stamp(shader, ax, ay, bg, vWidth, vHeight,
				sx1, sy1, sx2, sy2, false);

			base.render(gl);

			// Grid lines sit at whole tile steps from the view's left and top edges and do not
			// move with the scroll offset. A 64-wide view with 16-pixel tiles gets lines at ax+16,
			// 32, 48 and 64.
			if (showGrid)
			{
				gl.Ink = System.Drawing.Color.Gray.ToUInt();
				gl.Rectangle(ax - 1, ay - 1, ax + vWidth, ay + vHeight);
				var w = tilemap.Tileset.TileWidth;
				var h = tilemap.Tileset.TileHeight;

				for (var x = ax + w; x <= ax + vWidth; x += w)
				{
					gl.Line(x, ay - 1, x, ay + vHeight);
				}

				for (var y = ay + h; y <= ay + vHeight; y += h)
				{
					gl.Line(ax - 1, y, ax + vWidth, y);
				}
			}
		}

		override protected void shutdown()
		{
			sandbox.ObjectPool.Free(tilemap);
			tilemap = null;
			base.shutdown();
		}
	}
}
