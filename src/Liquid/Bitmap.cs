/*
 * Provides a software drawing surface over the inherited 32-bit pixel array Data. It draws points,
 * stippled and smooth lines, outlined and filled shapes, flood fills, text, tiles, stamped images
 * and affine-transformed images. Most writes go through pixelOperatorDelegate, which is chosen by
 * the PixelOperator setter or by Write and Blend. That delegate combines a colour with the
 * existing pixel, then keeps only the pixelMask bits of the result. Filled triangles, polygons and
 * slices share the scanline tables: polyClear resets them, polyLine or polyPoint records edges,
 * and polyFill or polyPatternFill draws the spans. After the sandbox constructor, one of the
 * Constructor overloads must run so that init can set up this state.
 */
using System;
using System.Collections.Generic;
using System.Text;

using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
	public class Bitmap: Image
	{
		/// <summary>
		/// Callback for one pixel: index is the linear offset y * Width + x into Data, and data is
		/// the source colour to combine with the pixel already there.
		/// </summary>
		protected delegate void PixelOperatorDelegate(int index, uint data);

		/// <summary>
		/// Both fields hold copies taken from the object pool by SetTileset and SetFont; they are
		/// freed again on replacement and in shutdown.
		/// </summary>
		protected Tileset						tileset;
		protected Font							font;

		/// <summary>
		/// Default colour for Plot(x, y), lines and fills, and the tint passed to Color.Mix when
		/// images, tiles, text and patterns are stamped.
		/// </summary>
		protected uint							ink;
		protected PixelOperator					pixelOperator;
		protected PixelOperatorDelegate			pixelOperatorDelegate;
		/// <summary>
		/// Bits set here come from the computed colour; the remaining bits are kept from the
		/// background.
		/// </summary>
		protected uint							pixelMask;
		/// <summary>
		/// Always the complement of pixelMask; e.g. a mask of 0xFF000000 updates only the top byte
		/// and preserves the low 24 bits of each pixel.
		/// </summary>
		protected uint							pixelXorMask;
		protected bool							colorMode;

		/// <summary>
		/// 256 entries filled in init from the Color.CLUT keys "vga.0" to "vga.255".
		/// </summary>
		protected uint[]						palette;

		/// <summary>
		/// Bit 0 decides whether the current pixel of a line is drawn, and the value is rotated
		/// right once per pixel, so the pattern repeats every 32 pixels; 0x0F0F0F0F draws 4 pixels,
		/// skips 4, and so on.
		/// </summary>
		protected uint							lineStipple;
		/// <summary>
		/// Tiled fill source: a zero pixel leaves the target alone, and any other pixel is mixed
		/// with ink before it is written.
		/// </summary>
		protected Image							pattern;

		/// <summary>
		/// Inclusive clip rectangle in pixel coordinates. init, Reset and imageChanged reset it to
		/// the whole image, and Clip narrows it.
		/// </summary>
		protected int							clipX1;
		protected int							clipY1;
		protected int							clipX2;
		protected int							clipY2;

		/// <summary>
		/// Per-row span ends for polygon filling, indexed by y; Int32.MaxValue marks "no entry".
		/// Each array has maxTextureSize entries, so a row index is valid for any clipped y.
		/// </summary>
		protected int[]							scanLineX1;
		protected int[]							scanLineX2;
		/// <summary>
		/// Bounds the rows that hold entries, so that fills only walk rows touched since the last
		/// polyClear.
		/// </summary>
		protected int							minScanLine;
		protected int							maxScanLine;

		/// <summary>
		/// Accumulated by the Cel methods and consumed by CelPasteImage.
		/// </summary>
		protected Transform2D					transform;

		/// <summary>
		/// Filled by the Collision operator with both colours of every overlapping pair; Clear
		/// empties it.
		/// </summary>
		protected Dictionary<uint, uint>		collisions;

		/// <summary>
		/// Number of fractional bits in polyLine's fixed-point x, i.e. x is stored as x * 4096.
		/// </summary>
		private const int						FIXED_PRECISION = 12;

		public Tileset Tileset
		{
			get => tileset;
		}
		public Font Font
		{
			get { return font; }
		}

		public uint Ink
		{
			get { return ink; }
			set { ink = value; }
		}

		/// <summary>
		/// Switching the operator does not touch pixelMask, so a mask set earlier still applies;
		/// Write and Blend reset it.
		/// </summary>
		public PixelOperator PixelOperator
		{
			get { return pixelOperator; }
			// pixelOperator is assigned before the switch, so for a value with no case the error
			// is raised while the previous delegate stays in effect.
			set
			{
				pixelOperator = value;
				switch (pixelOperator)
				{
					case PixelOperator.Write: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorWrite); break;
					case PixelOperator.Blend: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorBlend); break;
					case PixelOperator.Min: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorMin); break;
					case PixelOperator.Max: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorMax); break;
					case PixelOperator.And: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorAnd); break;
					case PixelOperator.Or: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorOr); break;
					case PixelOperator.Xor: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorXor); break;
					case PixelOperator.Add: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorAdd); break;
					case PixelOperator.Sub: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorSub); break;
					case PixelOperator.Avg: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorAvg); break;
					case PixelOperator.Mult: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorMult); break;
					case PixelOperator.Zero: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorZero); break;
					case PixelOperator.Replace: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorReplace); break;
					case PixelOperator.AlphaTest: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorAlphaTest); break;
					case PixelOperator.Mask: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorMask); break;
					case PixelOperator.Collision: pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorCollision); break;
					default: RaiseError(ErrorCode.IllegalQuantity); break;
				}
			}
		}
		/// <summary>
		/// Setting the mask recomputes its complement; e.g. 0xFF00FF00 gives a keep-mask of
		/// 0x00FF00FF.
		/// </summary>
		public uint PixelMask
		{
			get { return pixelMask; }
			set
			{
				pixelMask = value;
				pixelXorMask = pixelMask ^ 0xFFFFFFFFu;
			}
		}
		public bool ColorMode
		{
			get { return colorMode; }
			set { colorMode = value; }
		}
		public uint[] Palette
		{
			get { return palette; }
		}

		public uint LineStipple
		{
			get { return lineStipple; }
			set { lineStipple = value; }
		}
		public Dictionary<uint, uint> Collisions
		{
			get { return collisions; }
		}

		/// <summary>
		/// Only hands the sandbox and id to Image; drawing state such as the clip, the scanline
		/// tables and the delegate is built later by init through a Constructor overload.
		/// </summary>
		public Bitmap(Exec.Sandbox sandbox, int id): base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return $"Bitmap (Resolution: {Width}x{Height})";
		}

		/// <summary>
		/// Each overload lets Image build the pixel data first, because init reads Width and Height
		/// for the clip and the scanline start values.
		/// </summary>
		public void Constructor(int width, int height)
		{
			base.Constructor(width, height);

			init();
		}

		public void Constructor(string path)
		{
			base.Constructor(path);

			init();
		}

		public void Constructor(string path, int size)
		{
			base.Constructor(path, size);

			init();
		}

		public void Constructor(string path, int width, int height)
		{
			base.Constructor(path, width, height);

			init();
		}

		public void Constructor(Image image)
		{
			base.Constructor(image);

			init();
		}

		/// <summary>
		/// Sets every drawing default: white ink with the Write operator, the palette, a solid
		/// stipple, a checkerboard pattern, full-image clipping, the scanline tables, an identity
		/// transform, an empty collision map, a tileset and a font.
		/// </summary>
		private void init()
		{
			ink = 0xFFFFFFFFu;
			Write();
			colorMode = true;

			palette = new uint[256];
			uint col;
			for (int i = 0; i < palette.Length; i++)
			{
				col = Color.CLUT[$"vga.{i}"];
				palette[i] = col;
			}

			lineStipple = 0xFFFFFFFFu;
			// The pattern is a 32x32 image created through the object factory and then painted by
			// initPattern.
			pattern = sandbox.ObjectFactory.NewImage(32, 32, thisId);
			initPattern();

			clipX1 = 0;
			clipY1 = 0;
			clipX2 = Width - 1;
			clipY2 = Height - 1;

			// Sized by maxTextureSize rather than Height, so the tables stay large enough when the
			// image is resized.
			scanLineX1 = new int[maxTextureSize];
			scanLineX2 = new int[maxTextureSize];
			minScanLine = Height - 1;
			maxScanLine = 0;

			transform = new Transform2D();

			collisions = new Dictionary<uint, uint>();

			// This local shadows the field. SetTileset stores its own pool copy, so the loaded
			// tileset is freed right away, and nulling the local leaves the field untouched.
			Tileset tileset = sandbox.ResourceManager.LoadC64Tileset(thisId);
			SetTileset(tileset);
			sandbox.ObjectPool.Free(tileset);
			tileset = null;

			// SetFont keeps a pool copy of this font as well.
			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			SetFont(font);
		}

		/// <summary>
		/// Restores plain replacement: with the full mask the operator's result overwrites the
		/// whole pixel.
		/// </summary>
		public void Write()
		{
			pixelOperator = PixelOperator.Write;
			pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorWrite);
			pixelMask = 0xFFFFFFFFu;
			pixelXorMask = 0x00000000u;
		}

		/// <summary>
		/// Same mask reset as Write, but pixels are alpha-blended with the background.
		/// </summary>
		public void Blend()
		{
			pixelOperator = PixelOperator.Blend;
			pixelOperatorDelegate = new PixelOperatorDelegate(pixelOperatorBlend);
			pixelMask = 0xFFFFFFFFu;
			pixelXorMask = 0x00000000u;
		}

		/// <summary>
		/// With the default mask this is a straight store; with a partial mask only the masked bits
		/// change.
		/// </summary>
		private void pixelOperatorWrite(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
		}

		/// <summary>
		/// Colours are split into bytes at shifts 0, 8, 16 and 24, and the top byte acts as alpha.
		/// Each of the three low channels is weighted by the source alpha against the background;
		/// e.g. source channel 200 at alpha 128 over 100 gives (128*200 + 127*100)/255 = 150.
		/// </summary>
		private void pixelOperatorBlend(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			uint rr = (color >> 0) & 0xFF;
			uint gg = (color >> 8) & 0xFF;
			uint bb = (color >> 16) & 0xFF;
			uint aa = (color >> 24) & 0xFF;
			uint r1 = (backgnd >> 0) & 0xFF;
			uint g1 = (backgnd >> 8) & 0xFF;
			uint b1 = (backgnd >> 16) & 0xFF;
			uint a1 = (backgnd >> 24) & 0xFF;
			// beta is the share kept from the background; an alpha of 255 makes beta 0, so the
			// source replaces the pixel.
			uint alpha = aa;
			uint beta = 255 - aa;
			uint rr2 = (alpha * rr + beta * r1) / 255;
			uint gg2 = (alpha * gg + beta * g1) / 255;
			uint bb2 = (alpha * bb + beta * b1) / 255;
			// Alpha is combined with the over rule, so a half-transparent ink over an opaque
			// background gives (255*128 + 127*255)/255 = 255.
			uint aa2 = (255 * aa + beta * a1) / 255;
			color = rr2 | (gg2 << 8) | (bb2 << 16) | (aa2 << 24);
			Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
		}

		/// <summary>
		/// Keeps the smaller value of each byte, alpha included, so a darker source darkens only
		/// the channels where it is lower.
		/// </summary>
		private void pixelOperatorMin(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			uint r1 = (color >> 0) & 0xFF;
			uint g1 = (color >> 8) & 0xFF;
			uint b1 = (color >> 16) & 0xFF;
			uint a1 = (color >> 24) & 0xFF;
			uint r2 = (backgnd >> 0) & 0xFF;
			uint g2 = (backgnd >> 8) & 0xFF;
			uint b2 = (backgnd >> 16) & 0xFF;
			uint a2 = (backgnd >> 24) & 0xFF;
			uint rr = (uint)Math.Min(r1, r2);
			uint gg = (uint)Math.Min(g1, g2);
			uint bb = (uint)Math.Min(b1, b2);
			uint aa = (uint)Math.Min(a1, a2);
			color = rr | (gg << 8) | (bb << 16) | (aa << 24);
			Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
		}

		/// <summary>
		/// Keeps the larger value of each byte, the mirror of Min.
		/// </summary>
		private void pixelOperatorMax(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			uint r1 = (color >> 0) & 0xFF;
			uint g1 = (color >> 8) & 0xFF;
			uint b1 = (color >> 16) & 0xFF;
			uint a1 = (color >> 24) & 0xFF;
			uint r2 = (backgnd >> 0) & 0xFF;
			uint g2 = (backgnd >> 8) & 0xFF;
			uint b2 = (backgnd >> 16) & 0xFF;
			uint a2 = (backgnd >> 24) & 0xFF;
			uint rr = (uint)Math.Max(r1, r2);
			uint gg = (uint)Math.Max(g1, g2);
			uint bb = (uint)Math.Max(b1, b2);
			uint aa = (uint)Math.Max(a1, a2);
			color = rr | (gg << 8) | (bb << 16) | (aa << 24);
			Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
		}

		/// <summary>
		/// The three logical operators act on all 32 bits at once, with no splitting into channels.
		/// </summary>
		private void pixelOperatorAnd(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			color = (uint)(color & backgnd);
			Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
		}

		private void pixelOperatorOr(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			color = (uint)(color | backgnd);
			Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
		}

		/// <summary>
		/// XOR applied twice with the same colour restores the pixel, which makes this operator
		/// reversible.
		/// </summary>
		private void pixelOperatorXor(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			color = (uint)(color ^ backgnd);
			Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
		}

		/// <summary>
		/// Adds each byte and saturates at 255 instead of carrying into the next byte; e.g. 200 +
		/// 100 gives 255.
		/// </summary>
		private void pixelOperatorAdd(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			uint r1 = (color >> 0) & 0xFF;
			uint g1 = (color >> 8) & 0xFF;
			uint b1 = (color >> 16) & 0xFF;
			uint a1 = (color >> 24) & 0xFF;
			uint r2 = (backgnd >> 0) & 0xFF;
			uint g2 = (backgnd >> 8) & 0xFF;
			uint b2 = (backgnd >> 16) & 0xFF;
			uint a2 = (backgnd >> 24) & 0xFF;
			uint rr = (uint)Math.Min(r1 + r2, 255);
			uint gg = (uint)Math.Min(g1 + g2, 255);
			uint bb = (uint)Math.Min(b1 + b2, 255);
			uint aa = (uint)Math.Min(a1 + a2, 255);
			color = rr | (gg << 8) | (bb << 16) | (aa << 24);
			Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
		}

		/// <summary>
		/// Subtracts the source from the background, not the reverse, and clamps at 0; e.g.
		/// background 50 minus source 80 gives 0.
		/// </summary>
		private void pixelOperatorSub(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			uint r1 = (color >> 0) & 0xFF;
			uint g1 = (color >> 8) & 0xFF;
			uint b1 = (color >> 16) & 0xFF;
			uint a1 = (color >> 24) & 0xFF;
			uint r2 = (backgnd >> 0) & 0xFF;
			uint g2 = (backgnd >> 8) & 0xFF;
			uint b2 = (backgnd >> 16) & 0xFF;
			uint a2 = (backgnd >> 24) & 0xFF;
			uint rr = (uint)Math.Max((int)r2 - (int)r1, 0);
			uint gg = (uint)Math.Max((int)g2 - (int)g1, 0);
			uint bb = (uint)Math.Max((int)b2 - (int)b1, 0);
			uint aa = (uint)Math.Max((int)a2 - (int)a1, 0);
			color = rr | (gg << 8) | (bb << 16) | (aa << 24);
			Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
		}

		/// <summary>
		/// Truncating mean per byte; e.g. 255 and 0 give 127.
		/// </summary>
		private void pixelOperatorAvg(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			uint r1 = (color >> 0) & 0xFF;
			uint g1 = (color >> 8) & 0xFF;
			uint b1 = (color >> 16) & 0xFF;
			uint a1 = (color >> 24) & 0xFF;
			uint r2 = (backgnd >> 0) & 0xFF;
			uint g2 = (backgnd >> 8) & 0xFF;
			uint b2 = (backgnd >> 16) & 0xFF;
			uint a2 = (backgnd >> 24) & 0xFF;
			uint rr = (r1 + r2) >> 1;
			uint gg = (g1 + g2) >> 1;
			uint bb = (b1 + b2) >> 1;
			uint aa = (a1 + a2) >> 1;
			color = rr | (gg << 8) | (bb << 16) | (aa << 24);
			Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
		}

		/// <summary>
		/// Multiplies per byte in the 0..255 scale; 255 leaves the background channel unchanged,
		/// and 128 * 128 gives 64.
		/// </summary>
		private void pixelOperatorMult(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			uint r1 = (color >> 0) & 0xFF;
			uint g1 = (color >> 8) & 0xFF;
			uint b1 = (color >> 16) & 0xFF;
			uint a1 = (color >> 24) & 0xFF;
			uint r2 = (backgnd >> 0) & 0xFF;
			uint g2 = (backgnd >> 8) & 0xFF;
			uint b2 = (backgnd >> 16) & 0xFF;
			uint a2 = (backgnd >> 24) & 0xFF;
			uint rr = (r1 * r2) / 255;
			uint gg = (g1 * g2) / 255;
			uint bb = (b1 * b2) / 255;
			uint aa = (a1 * a2) / 255;
			color = rr | (gg << 8) | (bb << 16) | (aa << 24);
			Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
		}

		/// <summary>
		/// Writes only where the background's low 24 bits are zero, whatever its top byte holds.
		/// </summary>
		private void pixelOperatorZero(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			if ((backgnd & 0x00FFFFFF) == 0x00000000)
			{
				Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
			}
		}

		/// <summary>
		/// The opposite test: only pixels whose low 24 bits are non-zero get painted.
		/// </summary>
		private void pixelOperatorReplace(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			if ((backgnd & 0x00FFFFFF) != 0x00000000)
			{
				Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
			}
		}

		/// <summary>
		/// Skips the pixel when the source's top byte is zero, so fully transparent source pixels
		/// leave the target as it was.
		/// </summary>
		private void pixelOperatorAlphaTest(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			if ((color & 0xFF000000) != 0x00000000)
			{
				Data[index] = (color & pixelMask) | (backgnd & pixelXorMask);
			}
		}

		/// <summary>
		/// Uses the source only as a shape: where its top byte is non-zero, the current ink is
		/// written instead of the source colour.
		/// </summary>
		private void pixelOperatorMask(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			if ((color & 0xFF000000) != 0x00000000)
			{
				Data[index] = (ink & pixelMask) | (backgnd & pixelXorMask);
			}
		}

		/// <summary>
		/// Paints like Mask, and when the pixel under it was not zero records the pair both ways,
		/// so each colour maps to the other. A later overlap by the same ink overwrites the earlier
		/// partner.
		/// </summary>
		private void pixelOperatorCollision(int index, uint data)
		{
			uint color = data;
			uint backgnd = Data[index];
			if ((color & 0xFF000000) != 0x00000000)
			{
				Data[index] = (ink & pixelMask) | (backgnd & pixelXorMask);

				// The whole 32-bit value is compared, so a background that is only transparent
				// black (0x00000000) does not count as a hit.
				if (backgnd != 0x00000000)
				{
					collisions[ink] = backgnd;
					collisions[backgnd] = ink;
				}
			}
		}

		/// <summary>
		/// Paints a checkerboard of 8x8 cells: state flips every 8 columns and every 8 rows. Each
		/// row has four column flips, an even number, so it starts like the row before until the
		/// row flip at j = 8 swaps the cell order. Set cells are 0xFFFFFFFF and the rest stay 0.
		/// </summary>
		private void initPattern()
		{
			pattern.Clear(0x00000000);

			int idx = 0;
			bool state = true;

			for (int j = 0; j < 32; j++)
			{
				if (j % 8 == 0)
				{
					state = !state;
				}
				for (int i = 0; i < 32; i++)
				{
					if (i % 8 == 0)
					{
						state = !state;
					}
					if (state)
					{
						pattern.FastPoke(idx, 0xFFFFFFFF);
					}
					idx++;
				}
			}
		}

		/// <summary>
		/// Tiles the pattern by taking coordinates modulo its size, so fills line up across shapes
		/// that share absolute positions; with no pattern it reports 0, meaning "skip".
		/// </summary>
		private uint patternTest(int x, int y)
		{
			if (pattern != null)
			{
				int width = pattern.Width;
				int height = pattern.Height;
				int px = x % width;
				int py = y % height;
				int index = py * width + px;
				return pattern.Data[index];
			}
			return 0x00000000;
		}

		/// <summary>
		/// Turns a coverage value between 0 and 1 into the ink's alpha byte, e.g. 0.25 gives
		/// (byte)63.75 = 63, and plots through clipping at the rounded position.
		/// </summary>
		private void plot(double x, double y, double c)
		{
			uint col = Color.WithAlpha(ink, (byte)(c * 255.0));
			Plot((int)Math.Round(x), (int)Math.Round(y), col);
		}

		/// <summary>
		/// Truncates toward zero.
		/// </summary>
		int ipart(double x)
		{
			return (int)x;
		}

		/// <summary>
		/// Rounds halves up for non-negative input, e.g. round(2.5) = 3; for negative input the
		/// truncation moves toward zero instead.
		/// </summary>
		int round(double x)
		{
			return ipart(x + 0.5);
		}

		/// <summary>
		/// Fraction of the magnitude: fpart(1.25) = 0.25, and for negative input fpart(-0.25) = 1 -
		/// 0.75 = 0.25.
		/// </summary>
		double fpart(double x)
		{
			if (x < 0)
			{
				return (1.0 - (x - Math.Floor(x)));
			}
			return (x - Math.Floor(x));
		}

		double rfpart(double x)
		{
			return (1.0 - fpart(x));
		}

		/// <summary>
		/// Marks only the rows inside the clip as empty, which are the only rows polyLine and
		/// polyPoint ever write. min starts high and max low, so that with no edges recorded min
		/// &gt; max and the fill loops do nothing.
		/// </summary>
		private void polyClear()
		{
			for (int j = clipY1; j <= clipY2; j++)
			{
				scanLineX1[j] = Int32.MaxValue;
				scanLineX2[j] = Int32.MaxValue;
			}
			minScanLine = Height - 1;
			maxScanLine = 0;
		}

		/// <summary>
		/// Records a lone pixel: X2 is set to the empty marker so that polyFill plots a point
		/// instead of a span.
		/// </summary>
		private void polyPoint(int x, int y)
		{
			if (y >= clipY1 && y <= clipY2)
			{
				scanLineX1[y] = x;
				scanLineX2[y] = Int32.MaxValue;
				if (y < minScanLine)
				{
					minScanLine = y;
				}
				if (y > maxScanLine)
				{
					maxScanLine = y;
				}
			}
		}

		/// <summary>
		/// Walks one polygon edge from top to bottom and records its x on every row after the top
		/// one. Skipping the top row keeps the shared vertex of two joined edges from being
		/// recorded twice. Horizontal edges add nothing, because the edges around them supply their
		/// ends.
		/// </summary>
		private void polyLine(int x1, int y1, int x2, int y2)
		{
			if (y2 == y1)
			{
				return;
			}
			// Orders the edge downward, so that the walk below can step y forward.
			if (y2 < y1)
			{
				Util.Swap<int>(ref x1, ref x2);
				Util.Swap<int>(ref y1, ref y2);
			}
			// x uses 12 fractional bits; e.g. from (0,0) to (10,4), stepx = 40960/4 = 10240 (2.5),
			// and rows 1 to 4 receive x = 2, 5, 7 and 10.
			int x = x1 << FIXED_PRECISION;
			int stepx = ((x2 - x1) << FIXED_PRECISION) / (y2 - y1);
			x += stepx;
			// The first recorded row is one below the top, and the starting x was already advanced
			// by one step to match it.
			y1 += 1;
			for (int j = y1; j <= y2; j++)
			{
				if (j >= clipY1 && j <= clipY2)
				{
					// The first edge to reach a row fills X1 and any later one overwrites X2, so a
					// row crossed more than twice spans from the first to the last crossing
					// recorded.
					if (scanLineX1[j] == Int32.MaxValue)
					{
						scanLineX1[j] = (x >> FIXED_PRECISION);
					}
					else
					{
						scanLineX2[j] = x >> FIXED_PRECISION;
					}
					if (j < minScanLine)
					{
						minScanLine = j;
					}
					if (j > maxScanLine)
					{
						maxScanLine = j;
					}
				}
				x += stepx;
			}
		}

		/// <summary>
		/// Draws each recorded row: one entry gives a single pixel, two give a solid span.
		/// HSolidLine sorts the ends, so it does not matter which of X1 and X2 is on the left.
		/// </summary>
		private void polyFill()
		{
			for (int j = minScanLine; j <= maxScanLine; j++)
			{
				if (scanLineX1[j] != Int32.MaxValue)
				{
					if (scanLineX2[j] == Int32.MaxValue)
					{
						Plot(scanLineX1[j], j);
					}
					else
					{
						HSolidLine(scanLineX1[j], scanLineX2[j], j);
					}
				}
			}
		}

		/// <summary>
		/// Same walk as polyFill but pattern-textured; single pixels whose pattern value is zero
		/// are skipped, and the others are mixed with ink.
		/// </summary>
		private void polyPatternFill()
		{
			for (int j = minScanLine; j <= maxScanLine; j++)
			{
				int x1 = scanLineX1[j];
				if (x1 != Int32.MaxValue)
				{
					if (scanLineX2[j] == Int32.MaxValue)
					{
						uint col = patternTest(x1, j);
						if (col != 0x00000000)
						{
							Plot(x1, j, Color.Mix(col, ink));
						}
					}
					else
					{
						HPatternLine(scanLineX1[j], scanLineX2[j], j);
					}
				}
			}
		}

		/// <summary>
		/// Draws glyph bitmaps from the font at the given top-left position. Only texels with a
		/// non-zero top byte are plotted, tinted by ink and clipped by Plot.
		/// </summary>
		private void print(int x, int y, string text)
		{
			if (font == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			if (text.Length == 0)
			{
				return;
			}
			foreach (char c in text)
			{
				if (font.IsAvailable(c))
				{
					Graphics.GLCharacter ch = font.Characters[(int)c];
					int index = 0;
					int gx = x + ch.Bearing.X;
					// Aligns glyphs vertically against the bearing of the glyph at code 72, so
					// glyphs with a smaller top bearing are pushed down by the difference.
					int gy = y + (font.Characters[72].Bearing.Y - ch.Bearing.Y);
					int xb = gx;
					for (int i = 0; i < ch.Texture.Height; i++)
					{
						for (int j = 0; j < ch.Texture.Width; j++)
						{
							uint col = ch.Texture.Data[index++];
							if ((col >> 24) != 0x00000000)
							{
								Plot(gx, gy, Color.Mix(col, ink));
							}
							gx++;
						}
						gx = xb;
						gy++;
					}
					// The pen moves by the glyph's advance, not its texture width; characters the
					// font lacks are skipped without moving the pen.
					x += ch.Advance;
				}
			}
		}

		/// <summary>
		/// Sorts the corners and clamps them to the image bounds, not to the clip. It returns true
		/// when the rectangle lies wholly outside on either axis, meaning the caller has nothing to
		/// do.
		/// </summary>
		private bool window(ref int x1, ref int y1, ref int x2, ref int y2)
		{
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
			}
			if (x2 >= 0 && x1 <= Width)
			{
				x1 = Math.Max(x1, 0);
				x2 = Math.Min(x2, Width - 1);
			}
			else
			{
				return true;
			}
			if (y1 > y2)
			{
				Util.Swap<int>(ref y1, ref y2);
			}
			if (y2 >= 0 && y1 <= Height)
			{
				y1 = Math.Max(y1, 0);
				y2 = Math.Min(y2, Height - 1);
			}
			else
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Restores ink, operator, mask, stipple and clip; the pattern, font, tileset, palette and
		/// transform are kept.
		/// </summary>
		public void Reset()
		{
			ink = 0xFFFFFFFF;
			Write();
			lineStipple = 0xFFFFFFFF;
			clipX1 = 0;
			clipY1 = 0;
			clipX2 = Width - 1;
			clipY2 = Height - 1;
		}

		/// <summary>
		/// Also empties the collision map, so that it only holds hits made since the last clear.
		/// </summary>
		public override void Clear(uint ink = 0x00000000)
		{
			base.Clear(ink);
			collisions.Clear();
		}

		/// <summary>
		/// Both corners must lie inside the image, otherwise an error is raised and the clip stays
		/// as it was; the corners are then sorted, and the rectangle includes both edges.
		/// </summary>
		public void Clip(int x1, int y1, int x2, int y2)
		{
			if (x1 < 0 || x1 >= Width || x2 < 0 || x2 >= Width)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (y1 < 0 || y1 >= Height || y2 < 0 || y2 >= Height)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
			}
			if (y1 > y2)
			{
				Util.Swap<int>(ref y1, ref y2);
			}
			clipX1 = x1;
			clipY1 = y1;
			clipX2 = x2;
			clipY2 = y2;
		}

		/// <summary>
		/// Resets the clip whenever the base image changes, because an old clip could reach past
		/// the new size.
		/// </summary>
		protected override void imageChanged()
		{
			base.imageChanged();
			clipX1 = 0;
			clipY1 = 0;
			clipX2 = Width - 1;
			clipY2 = Height - 1;
		}

		/// <summary>
		/// Applies the current operator to every pixel of the image and ignores the clip.
		/// </summary>
		public void Fill(uint color)
		{
			for (int i = 0; i < Size; i++)
			{
				pixelOperatorDelegate(i, color);
			}
			isModified = true;
			isRefreshed = false;
		}

		/// <summary>
		/// Replaces exact 32-bit matches by writing Data directly, which bypasses the operator, the
		/// mask and the clip.
		/// </summary>
		public void SwapPixels(uint oldColor, uint newColor)
		{
			for (int i = 0; i < Size; i++)
			{
				if (Data[i] == oldColor)
				{
					Data[i] = newColor;
				}
			}
			isModified = true;
			isRefreshed = false;
		}

		/// <summary>
		/// Region form: window clamps the rectangle to the image, not to the clip, and returns true
		/// when nothing overlaps.
		/// </summary>
		public void SwapPixels(uint oldColor, uint newColor, int x1, int y1, int x2, int y2)
		{
			if (window(ref x1, ref y1, ref x2, ref y2))
			{
				return;
			}
			for (int j = y1; j <= y2; j++)
			{
				int index = j * Width + x1;
				for (int i = x1; i <= x2; i++)
				{
					if (Data[index] == oldColor)
					{
						Data[index] = newColor;
					}
					index++;
				}
			}
			isModified = true;
			isRefreshed = false;
		}

		/// <summary>
		/// Pixels outside the clip are dropped without an error; inside, the current ink goes
		/// through the operator.
		/// </summary>
		public void Plot(int x, int y)
		{
			if (x >= clipX1 && x <= clipX2)
			{
				if (y >= clipY1 && y <= clipY2)
				{
					int index = y * Width + x;
					pixelOperatorDelegate(index, ink);
					isModified = true;
					isRefreshed = false;
				}
			}
		}

		/// <summary>
		/// The parameter shadows the ink field, so the given colour is used and the stored ink is
		/// left unchanged.
		/// </summary>
		public void Plot(int x, int y, uint ink)
		{
			if (x >= clipX1 && x <= clipX2)
			{
				if (y >= clipY1 && y <= clipY2)
				{
					int index = y * Width + x;
					pixelOperatorDelegate(index, ink);
					isModified = true;
					isRefreshed = false;
				}
			}
		}

		/// <summary>
		/// Checked against the whole image rather than the clip; an out-of-range read raises an
		/// error and returns 0.
		/// </summary>
		public uint Point(int x, int y)
		{
			if (x < 0 || x >= Width || y < 0 || y >= Height)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return 0x00000000;
			}
			return Data[y * Width + x];
		}

		/// <summary>
		/// The stipple restarts at bit 0 from the clamped left end on each call, so clipping the
		/// start shifts the dash phase.
		/// </summary>
		public void HLine(int x1, int x2, int y)
		{
			if (y < clipY1 || y > clipY2)
			{
				return;
			}
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
			}
			if (x2 < clipX1 || x1 > clipX2)
			{
				return;
			}
			// Taking a local copy leaves lineStipple unchanged for the next line.
			uint stipple = lineStipple;
			x1 = Math.Max(x1, clipX1);
			x2 = Math.Min(x2, clipX2);
			int index = y * Width + x1;
			for (int i = x1; i <= x2; i++)
			{
				if ((stipple & 0x00000001) == 0x00000001)
				{
					pixelOperatorDelegate(index, ink);
				}
				index++;
				stipple = Util.RotateRight(stipple, 1);
			}
			isModified = true;
			isRefreshed = false;
		}

		/// <summary>
		/// Unstippled span used by the fills, clamped to the clip.
		/// </summary>
		public void HSolidLine(int x1, int x2, int y)
		{
			if (y < clipY1 || y > clipY2)
			{
				return;
			}
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
			}
			if (x2 < clipX1 || x1 > clipX2)
			{
				return;
			}
			x1 = Math.Max(x1, clipX1);
			x2 = Math.Min(x2, clipX2);
			int index = y * Width + x1;
			for (int i = x1; i <= x2; i++)
			{
				pixelOperatorDelegate(index++, ink);
			}
			isModified = true;
			isRefreshed = false;
		}

		/// <summary>
		/// The pattern is sampled at absolute coordinates (i, y), so adjacent fills share one
		/// continuous pattern; zero pattern pixels are left untouched.
		/// </summary>
		public void HPatternLine(int x1, int x2, int y)
		{
			if (y < clipY1 || y > clipY2)
			{
				return;
			}
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
			}
			if (x2 < clipX1 || x1 > clipX2)
			{
				return;
			}
			x1 = Math.Max(x1, clipX1);
			x2 = Math.Min(x2, clipX2);
			int index = y * Width + x1;
			for (int i = x1; i <= x2; i++)
			{
				uint col = patternTest(i, y);
				if (col != 0x00000000)
				{
					pixelOperatorDelegate(index, Color.Mix(col, ink));
				}
				index++;
			}
			isModified = true;
			isRefreshed = false;
		}

		/// <summary>
		/// Vertical counterpart of HLine: it steps the index by Width each row and also restarts
		/// the stipple at the clamped top end.
		/// </summary>
		public void VLine(int x, int y1, int y2)
		{
			if (x < clipX1 || x > clipX2)
			{
				return;
			}
			if (y1 > y2)
			{
				Util.Swap<int>(ref y1, ref y2);
			}
			if (y2 < clipY1 || y1 > clipY2)
			{
				return;
			}
			uint stipple = lineStipple;
			y1 = Math.Max(y1, clipY1);
			y2 = Math.Min(y2, clipY2);
			int index = y1 * Width + x;
			for (int j = y1; j <= y2; j++)
			{
				if ((stipple & 0x00000001) == 0x00000001)
				{
					pixelOperatorDelegate(index, ink);
				}
				index += Width;
				stipple = Util.RotateRight(stipple, 1);
			}
			isModified = true;
			isRefreshed = false;
		}

		/// <summary>
		/// Integer line walk that draws numerator + 1 pixels, both endpoints included; pure
		/// vertical and horizontal lines are handed to VLine and HLine.
		/// </summary>
		public void Line(int x1, int y1, int x2, int y2)
		{
			int sdx = x2 - x1;
			if (sdx == 0)
			{
				VLine(x1, y1, y2);
				return;
			}
			int sdy = y2 - y1;
			if (sdy == 0)
			{
				HLine(x1, x2, y1);
				return;
			}
			// dxsign and dysign give the diagonal step. xx and yy give the step along the major
			// axis only, and the swap below makes y the major axis when the line is at least as
			// steep as 45 degrees.
			int dxsign = Math.Sign(sdx);
			int dysign = Math.Sign(sdy);
			int xx = Math.Sign(sdx);
			int yy = 0;
			int numerator = Math.Abs(sdx);
			int denominator = Math.Abs(sdy);
			if (numerator <= denominator)
			{
				xx = 0;
				yy = Math.Sign(sdy);
				numerator = Math.Abs(sdy);
				denominator = Math.Abs(sdx);
			}
			// Starting the accumulator at half the major length centres the steps; e.g. (0,0) to
			// (4,2) plots (0,0), (1,1), (2,1), (3,2) and (4,2).
			int accumulate = numerator / 2;
			uint stipple = lineStipple;
			for (int i = 0; i <= numerator; i++)
			{
				if (x1 >= clipX1 && x1 <= clipX2 && y1 >= clipY1 && y1 <= clipY2)
				{
					if ((stipple & 0x00000001) == 0x00000001)
					{
						int index = y1 * Width + x1;
						pixelOperatorDelegate(index, ink);
					}
				}
				accumulate += denominator;
				if (accumulate >= numerator)
				{
					accumulate -= numerator;
					x1 += dxsign;
					y1 += dysign;
				}
				else
				{
					x1 += xx;
					y1 += yy;
				}
				stipple = Util.RotateRight(stipple, 1);
			}
			isModified = true;
			isRefreshed = false;
		}

		/// <summary>
		/// Anti-aliased line that splits each column's coverage between two neighbouring pixels,
		/// with the weights carried in ink's alpha byte. Only an operator that reads alpha, such as
		/// Blend, turns the weights into a smooth edge, and no stipple is applied.
		/// </summary>
		public void SmoothLine(int x1, int y1, int x2, int y2)
		{
			// Steep lines are mirrored across the diagonal so that the loop always steps along x,
			// and the plot calls swap the coordinates back.
			bool steep = Math.Abs(y2 - y1) > Math.Abs(x2 - x1);
			if (steep)
			{
				Util.Swap<int>(ref x1, ref y1);
				Util.Swap<int>(ref x2, ref y2);
			}
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
				Util.Swap<int>(ref y1, ref y2);
			}
			double dx = (double)x2 - (double)x1;
			// dy is the gradient, i.e. the change in y per one step in x.
			double dy = ((double)y2 - (double)y1) / dx;
			double xend = round(x1);
			double yend = y1 + dy * (xend - x1);
			double xgap = rfpart(x1 + 0.5);
			double xpxl1 = xend;
			double ypxl1 = ipart(yend);
			if (steep)
			{
				plot(ypxl1, xpxl1, rfpart(yend) * xgap);
				plot(ypxl1 + 1, xpxl1, fpart(yend) * xgap);
			}
			else
			{
				plot(xpxl1, ypxl1, rfpart(yend) * xgap);
				plot(xpxl1, ypxl1 + 1, fpart(yend) * xgap);
			}
			double intery = yend + dy;
			xend = round(x2);
			yend = y2 + dy * (xend - x2);
			xgap = fpart(x2 + 0.5);
			double xpxl2 = xend;
			double ypxl2 = ipart(yend);
			if (steep)
			{
				plot(ypxl2, xpxl2, rfpart(yend) * xgap);
				plot(ypxl2 + 1, xpxl2, fpart(yend) * xgap);
			}
			else
			{
				plot(xpxl2, ypxl2, rfpart(yend) * xgap);
				plot(xpxl2, ypxl2 + 1, fpart(yend) * xgap);
			}
			// Interior columns lie strictly between the two endpoint columns, and intery carries
			// the exact y, advanced by the gradient per column.
			if (steep)
			{
				double x = xpxl1 + 1;
				while (x <= xpxl2 - 1)
				{
					plot(ipart(intery), x, rfpart(intery));
					plot(ipart(intery) + 1, x, fpart(intery));
					intery += dy;
					x++;
				}
			}
			else
			{
				double x = xpxl1 + 1;
				while (x <= xpxl2 - 1)
				{
					plot(x, ipart(intery), rfpart(intery));
					plot(x, ipart(intery) + 1, fpart(intery));
					intery += dy;
					x++;
				}
			}
		}

		/// <summary>
		/// The vertices are drawn twice because Line includes both endpoints, so under Xor the
		/// corners cancel back to the background.
		/// </summary>
		public void Triangle(int x1, int y1, int x2, int y2, int x3, int y3)
		{
			Line(x1, y1, x2, y2);
			Line(x2, y2, x3, y3);
			Line(x3, y3, x1, y1);
		}

		/// <summary>
		/// Scanline sequence: reset the tables, record three edges, then draw the spans.
		/// </summary>
		public void TriangleFill(int x1, int y1, int x2, int y2, int x3, int y3)
		{
			polyClear();
			polyLine(x1, y1, x2, y2);
			polyLine(x2, y2, x3, y3);
			polyLine(x3, y3, x1, y1);
			polyFill();
		}

		public void TrianglePatternFill(int x1, int y1, int x2, int y2, int x3, int y3)
		{
			polyClear();
			polyLine(x1, y1, x2, y2);
			polyLine(x2, y2, x3, y3);
			polyLine(x3, y3, x1, y1);
			polyPatternFill();
		}

		/// <summary>
		/// The edges are split so that each corner is drawn exactly once: top row in full, right
		/// side below it, bottom row short of the right corner, left side between. This keeps Xor
		/// and Add from doubling corners.
		/// </summary>
		public void Rectangle(int x1, int y1, int x2, int y2)
		{
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
			}
			if (y1 > y2)
			{
				Util.Swap<int>(ref y1, ref y2);
			}
			HLine(x1, x2, y1);
			VLine(x2, y1 + 1, y2);
			HLine(x1, x2 - 1, y2);
			VLine(x1, y1 + 1, y2 - 1);
		}

		/// <summary>
		/// Clamps to the clip on both axes and returns if nothing overlaps; no stipple applies.
		/// </summary>
		public void RectangleFill(int x1, int y1, int x2, int y2)
		{
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
			}
			if (x2 >= clipX1 && x1 <= clipX2)
			{
				x1 = Math.Max(x1, clipX1);
				x2 = Math.Min(x2, clipX2);
			}
			else
			{
				return;
			}
			if (y1 > y2)
			{
				Util.Swap<int>(ref y1, ref y2);
			}
			if (y2 >= clipY1 && y1 <= clipY2)
			{
				y1 = Math.Max(y1, clipY1);
				y2 = Math.Min(y2, clipY2);
			}
			else
			{
				return;
			}
			for (int j = y1; j <= y2; j++)
			{
				int index = j * Width + x1;
				for (int i = x1; i <= x2; i++)
				{
					pixelOperatorDelegate(index++, ink);
				}
			}
			isModified = true;
			isRefreshed = false;
		}

		/// <summary>
		/// Same clamping as RectangleFill, but each pixel takes the pattern at its absolute
		/// position, tinted by ink, and zero pattern pixels are skipped.
		/// </summary>
		public void RectanglePatternFill(int x1, int y1, int x2, int y2)
		{
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
			}
			if (x2 >= clipX1 && x1 <= clipX2)
			{
				x1 = Math.Max(x1, clipX1);
				x2 = Math.Min(x2, clipX2);
			}
			else
			{
				return;
			}
			if (y1 > y2)
			{
				Util.Swap<int>(ref y1, ref y2);
			}
			if (y2 >= clipY1 && y1 <= clipY2)
			{
				y1 = Math.Max(y1, clipY1);
				y2 = Math.Min(y2, clipY2);
			}
			else
			{
				return;
			}
			for (int j = y1; j <= y2; j++)
			{
				int index = j * Width + x1;
				for (int i = x1; i <= x2; i++)
				{
					uint col = patternTest(i, j);
					if (col != 0x00000000)
					{
						pixelOperatorDelegate(index, Color.Mix(col, ink));
					}
					index++;
				}
			}
			isModified = true;
			isRefreshed = false;
		}

		/// <summary>
		/// A count of 0, or one larger than the array, means "use all points". One point is plotted
		/// alone, otherwise the outline is closed back to the first point.
		/// </summary>
		public void Polygon(Tuple<int, int>[] coords, int count = 0)
		{
			if (coords.Length == 0)
			{
				return;
			}
			if (count == 0 || count > coords.Length)
			{
				count = coords.Length;
			}
			int x0 = coords[0].Item1;
			int y0 = coords[0].Item2;
			int x1 = x0;
			int y1 = y0;
			if (count == 1)
			{
				Plot(x1, y1);
				return;
			}
			// The loop starts at index 0, so its first Line runs from the first vertex to itself
			// and draws that single pixel.
			for (int i = 0; i < count; i++)
			{
				int x2 = coords[i].Item1;
				int y2 = coords[i].Item2;
				Line(x1, y1, x2, y2);
				x1 = x2;
				y1 = y2;
			}
			Line(x1, y1, x0, y0);
		}

		/// <summary>
		/// Builds the edge table from consecutive points plus the closing edge, then fills; a
		/// single point goes through polyPoint.
		/// </summary>
		public void PolygonFill(Tuple<int, int>[] coords, int count = 0)
		{
			if (coords.Length == 0)
			{
				return;
			}
			if (count == 0 || count > coords.Length)
			{
				count = coords.Length;
			}
			polyClear();
			int x0 = coords[0].Item1;
			int y0 = coords[0].Item2;
			int x1 = x0;
			int y1 = y0;
			if (count == 1)
			{
				polyPoint(x1, y1);
			}
			else
			{
				// Starting at index 1 avoids a zero-length first edge, which polyLine would skip
				// anyway.
				for (int i = 1; i < count; i++)
				{
					int x2 = coords[i].Item1;
					int y2 = coords[i].Item2;
					polyLine(x1, y1, x2, y2);
					x1 = x2;
					y1 = y2;
				}
				polyLine(x1, y1, x0, y0);
			}
			polyFill();
		}

		/// <summary>
		/// Same edge building as PolygonFill, finished with a pattern fill.
		/// </summary>
		public void PolygonPatternFill(Tuple<int, int>[] coords, int count = 0)
		{
			if (coords.Length == 0)
			{
				return;
			}
			if (count == 0 || count > coords.Length)
			{
				count = coords.Length;
			}
			polyClear();
			int x0 = coords[0].Item1;
			int y0 = coords[0].Item2;
			int x1 = x0;
			int y1 = y0;
			if (count == 1)
			{
				polyPoint(x1, y1);
			}
			else
			{
				for (int i = 1; i < count; i++)
				{
					int x2 = coords[i].Item1;
					int y2 = coords[i].Item2;
					polyLine(x1, y1, x2, y2);
					x1 = x2;
					y1 = y2;
				}
				polyLine(x1, y1, x0, y0);
			}
			polyPatternFill();
		}

		public void Circle(int cx, int cy, int radius)
		{
			Ellipse(cx, cy, radius, radius);
		}

		public void CircleFill(int cx, int cy, int radius)
		{
			EllipseFill(cx, cy, radius, radius);
		}

		public void CirclePatternFill(int cx, int cy, int radius)
		{
			EllipsePatternFill(cx, cy, radius, radius);
		}

		/// <summary>
		/// Draws the outline row by row and mirrors it into four quadrants. A negative yRadius
		/// raises an error and zero draws nothing; xRadius is not checked.
		/// </summary>
		public void Ellipse(int cx, int cy, int xRadius, int yRadius)
		{
			if (yRadius < 0)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (yRadius == 0)
			{
				return;
			}
			int x0 = 0;
			int x1 = xRadius;
			// Working with yRadius - 1 keeps the square root inside the range; the guard below
			// covers the case where this makes it 0, which would otherwise divide by zero.
			yRadius--;
			for (int y = 0; y <= yRadius; y++)
			{
				double sy = (double)y - 0.5;
				// Computes the half-width at the row's midpoint (y - 0.5), then plots from it out
				// to the previous row's half-width, so steep parts stay connected.
				x0 = (yRadius == 0) ? 0 : (int)Math.Round((double)xRadius / (double)yRadius * Math.Sqrt(yRadius * yRadius - sy * sy));
				for (int x = x0; x <= x1; x++)
				{
					Plot(cx + x, cy + y);
					Plot(cx - x, cy + y);
					Plot(cx + x, cy - y);
					Plot(cx - x, cy - y);
				}
				x1 = x0;
			}
			// Restores yRadius to cap the top and bottom rows, using the last computed half-width.
			yRadius++;
			for (int x = 0; x <= x0; x++)
			{
				Plot(cx + x, cy + yRadius);
				Plot(cx - x, cy + yRadius);
				Plot(cx + x, cy - yRadius);
				Plot(cx - x, cy - yRadius);
			}
		}

		/// <summary>
		/// Fills with horizontal spans: the full-width centre row, then two mirrored rows per step,
		/// each sized at the row's midpoint; e.g. radii 2 and 2 give half-widths 2 and then 1.
		/// </summary>
		public void EllipseFill(int cx, int cy, int xRadius, int yRadius)
		{
			if (yRadius < 0)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (yRadius == 0)
			{
				return;
			}
			// The centre row is drawn once here, so the loop starts at y = 1 to avoid painting it
			// twice.
			HSolidLine(cx - xRadius, cx + xRadius, cy);
			for (int y = 1; y <= yRadius; y++)
			{
				double cc = y - 0.5;
				int x = (int)Math.Round((double)xRadius / (double)yRadius * Math.Sqrt(yRadius * yRadius - cc * cc));
				HSolidLine(cx - x, cx + x, cy + y);
				HSolidLine(cx - x, cx + x, cy - y);
			}
		}

		public void EllipsePatternFill(int cx, int cy, int xRadius, int yRadius)
		{
			if (yRadius < 0)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (yRadius == 0)
			{
				return;
			}
			HPatternLine(cx - xRadius, cx + xRadius, cy);
			for (int y = 1; y <= yRadius; y++)
			{
				double cc = y - 0.5;
				int x = (int)Math.Round((double)xRadius / (double)yRadius * Math.Sqrt(yRadius * yRadius - cc * cc));
				HPatternLine(cx - x, cx + x, cy + y);
				HPatternLine(cx - x, cx + x, cy - y);
			}
		}

		/// <summary>
		/// Angles are in degrees with 0 at the top (y minus cosine) and x plus sine. Chords are
		/// drawn every interval degrees, so an end angle that is not a whole number of steps away
		/// is not reached; e.g. 0 to 10 by 3 stops at 9.
		/// </summary>
		public void Arc(int cx, int cy, int xRadius, int yRadius, double startAngle, double endAngle, double interval = 1.0)
		{
			if (startAngle > endAngle)
			{
				Util.Swap<double>(ref startAngle, ref endAngle);
			}
			double a = startAngle;
			double x0 = cx + Math.Sin((a * System.Math.PI) / 180.0) * xRadius;
			double y0 = cy - Math.Cos((a * System.Math.PI) / 180.0) * yRadius;
			// The first pass draws a zero-length chord at the start point, since x0 and y0 equal
			// the first computed point.
			while (a <= endAngle)
			{
				double x1 = cx + Math.Sin((a * System.Math.PI) / 180.0) * xRadius;
				double y1 = cy - Math.Cos((a * System.Math.PI) / 180.0) * yRadius;
				Line((int)Math.Round(x0), (int)Math.Round(y0), (int)Math.Round(x1), (int)Math.Round(y1));
				x0 = x1;
				y0 = y1;
				a += interval;
			}
		}

		/// <summary>
		/// Uses the same angle convention as Arc, from the centre out to the ellipse.
		/// </summary>
		public void RadialLine(int cx, int cy, int xRadius, int yRadius, double angle)
		{
			double x1 = cx + Math.Sin((angle * Math.PI) / 180.0) * xRadius;
			double y1 = cy - Math.Cos((angle * Math.PI) / 180.0) * yRadius;
			Line(cx, cy, (int)Math.Round(x1), (int)Math.Round(y1));
		}

		/// <summary>
		/// Outline of a pie slice: both radii, then the arc at one-degree steps.
		/// </summary>
		public void Slice(int cx, int cy, int xRadius, int yRadius, double startAngle, double endAngle)
		{
			if (startAngle > endAngle)
			{
				Util.Swap<double>(ref startAngle, ref endAngle);
			}
			RadialLine(cx, cy, xRadius, yRadius, startAngle);
			RadialLine(cx, cy, xRadius, yRadius, endAngle);
			Arc(cx, cy, xRadius, yRadius, startAngle, endAngle, 1.0);
		}

		/// <summary>
		/// Records, without drawing, the edges of a pie slice into the scanline tables: both radii
		/// and the arc in one-degree chords. Callers then fill the tables.
		/// </summary>
		private void slice(int cx, int cy, int xRadius, int yRadius, double startAngle, double endAngle)
		{
			if (startAngle > endAngle)
			{
				Util.Swap<double>(ref startAngle, ref endAngle);
			}
			polyClear();
			double a = startAngle;
			double x10 = cx + Math.Sin((a * Math.PI) / 180.0) * xRadius;
			double y10 = cy - Math.Cos((a * Math.PI) / 180.0) * yRadius;
			// Radii run from the centre outward; polyLine orders each edge by y itself.
			polyLine(cx, cy, (int)Math.Round(x10), (int)Math.Round(y10));
			double x0 = x10;
			double y0 = y10;
			a = endAngle;
			x10 = cx + Math.Sin((a * Math.PI) / 180.0) * xRadius;
			y10 = cy - Math.Cos((a * Math.PI) / 180.0) * yRadius;
			polyLine(cx, cy, (int)Math.Round(x10), (int)Math.Round(y10));
			a = startAngle;
			while (a <= endAngle)
			{
				double x11 = cx + Math.Sin((a * Math.PI) / 180.0) * xRadius;
				double y11 = cy - Math.Cos((a * Math.PI) / 180.0) * yRadius;
				polyLine((int)Math.Round(x0), (int)Math.Round(y0), (int)Math.Round(x11), (int)Math.Round(y11));
				x0 = x11;
				y0 = y11;
				a += 1.0;
			}
		}

		/// <summary>
		/// Order matters: slice resets and fills the tables, then the fill reads them.
		/// </summary>
		public void SliceFill(int cx, int cy, int xRadius, int yRadius, double startAngle, double endAngle)
		{
			slice(cx, cy, xRadius, yRadius, startAngle, endAngle);
			polyFill();
		}

		public void SlicePatternFill(int cx, int cy, int xRadius, int yRadius, double startAngle, double endAngle)
		{
			slice(cx, cy, xRadius, yRadius, startAngle, endAngle);
			polyPatternFill();
		}

		/// <summary>
		/// Cubic curve in polynomial form, x(t) = cx t^3 + bx t^2 + ax t + x0. The coefficients add
		/// up to x3 - x0, so t = 1 lands exactly on the last point.
		/// </summary>
		public void BezierCurve(int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3)
		{
			double ax = 3.0 * (x1 - x0);
			double bx = 3.0 * (x2 - x1) - ax;
			double cx = x3 - x0 - ax - bx;
			double ay = 3.0 * (y1 - y0);
			double by = 3.0 * (y2 - y1) - ay;
			double cy = y3 - y0 - ay - by;
			// Fixed 40 chords with t stepping 0.025, whatever the curve's length.
			double steps = 0.025;
			double t = 0.0;
			double t2 = 0.0;
			double t3 = 0.0;
			int px = (int)Math.Round(t3 * cx + t2 * bx + t * ax + x0);
			int py = (int)Math.Round(t3 * cy + t2 * by + t * ay + y0);
			for (int i = 1; i <= 40; i++)
			{
				t = (double)i * steps;
				t2 = t * t;
				t3 = t2 * t;
				int x = (int)Math.Round(t3 * cx + t2 * bx + t * ax + x0);
				int y = (int)Math.Round(t3 * cy + t2 * by + t * ay + y0);
				Line(px, py, x, y);
				px = x;
				py = y;
			}
		}

		/// <summary>
		/// Span-based flood fill: it replaces the contiguous region of the seed pixel's exact
		/// colour with ink, stays inside the clip, and writes Data directly, bypassing the operator
		/// and mask.
		/// </summary>
		public void FloodFill(int x, int y)
		{
			// Explicit stack of x,y pairs, 131072 entries at most, in place of recursion.
			int[] stack = new int[4 * 65536];
			if (x >= clipX1 && x <= clipX2)
			{
				if (y >= clipY1 && y <= clipY2)
				{
					uint col = Data[y * Width + x];
					uint c = ink;
					// Without this check, pixels filled with the target colour would still match,
					// and the fill would never finish.
					if (col == c)
					{
						return;
					}
					int stack_ptr = 0;
					stack[stack_ptr++] = x;
					stack[stack_ptr++] = y;
					while (stack_ptr > 0)
					{
						y = stack[--stack_ptr];
						x = stack[--stack_ptr];
						int idx = y * Width + x;
						bool spanUp = false;
						bool spanDown = false;
						// Walks left to the start of the run, then fills rightward along the row.
						while (x >= clipX1 && Data[idx] == col)
						{
							x--;
							idx--;
						}
						x++;
						idx++;
						while (x <= clipX2 && Data[idx] == col)
						{
							Data[idx] = c;
							// spanUp and spanDown push only one seed per run of matching pixels
							// above or below, then reset at a break, so each run above or below is
							// queued once.
							if (!spanUp && y > clipY1 && Data[idx - Width] == col)
							{
								if (stack_ptr < stack.Length - 2)
								{
									stack[stack_ptr++] = x;
									stack[stack_ptr++] = y - 1;
								}
								else
								{
									// When the stack is full, the partial fill stays in place and
									// is flagged as modified before the error is raised.
									isModified = true;
									isRefreshed = false;
									RaiseError(ErrorCode.StackOverflow);
									return;
								}
								spanUp = true;
							}
							else if (spanUp && y > clipY1 && Data[idx - Width] != col)
							{
								spanUp = false;
							}
							if (!spanDown && y < clipY2 && Data[idx + Width] == col)
							{
								if (stack_ptr < stack.Length - 2)
								{
									stack[stack_ptr++] = x;
									stack[stack_ptr++] = y + 1;
								}
								else
								{
									isModified = true;
									isRefreshed = false;
									RaiseError(ErrorCode.StackOverflow);
									return;
								}
								spanDown = true;
							}
							else if (spanDown && y < clipY2 && Data[idx + Width] != col)
							{
								spanDown = false;
							}
							x++;
							idx++;
						}
					}
					isModified = true;
					isRefreshed = false;
				}
			}
		}

		/// <summary>
		/// Same span walk as FloodFill. Data receives plain ink so the scan can tell filled pixels
		/// from the target colour, while the pattern-tinted colours go into the array from GetData.
		/// That array is passed to glTexture.Set on every exit path.
		/// </summary>
		public void FloodPatternFill(int x, int y)
		{
			int[] stack = new int[4 * 65536];
			uint[] texture = GetData();
			if (x >= clipX1 && x <= clipX2)
			{
				if (y >= clipY1 && y <= clipY2)
				{
					uint col = Data[y * Width + x];
					uint c = ink;
					if (col == c)
					{
						return;
					}
					int stack_ptr = 0;
					stack[stack_ptr++] = x;
					stack[stack_ptr++] = y;
					while (stack_ptr > 0)
					{
						y = stack[--stack_ptr];
						x = stack[--stack_ptr];
						int idx = y * Width + x;
						bool spanUp = false;
						bool spanDown = false;
						while (x >= clipX1 && Data[idx] == col)
						{
							x--;
							idx--;
						}
						x++;
						idx++;
						while (x <= clipX2 && Data[idx] == col)
						{
							// Zero pattern pixels leave that element of the texture array as it
							// was.
							Data[idx] = c;
							uint col2 = patternTest(x, y);
							if (col2 != 0x00000000)
							{
								texture[idx] = Color.Mix(col2, c);
							}
							if (!spanUp && y > clipY1 && Data[idx - Width] == col)
							{
								if (stack_ptr < stack.Length - 2)
								{
									stack[stack_ptr++] = x;
									stack[stack_ptr++] = y - 1;
								}
								else
								{
									glTexture.Set(texture);
									isModified = true;
									isRefreshed = false;
									RaiseError(ErrorCode.StackOverflow);
									return;
								}
								spanUp = true;
							}
							else if (spanUp && y > clipY1 && Data[idx - Width] != col)
							{
								spanUp = false;
							}
							if (!spanDown && y < clipY2 && Data[idx + Width] == col)
							{
								if (stack_ptr < stack.Length - 2)
								{
									stack[stack_ptr++] = x;
									stack[stack_ptr++] = y + 1;
								}
								else
								{
									glTexture.Set(texture);
									isModified = true;
									isRefreshed = false;
									RaiseError(ErrorCode.StackOverflow);
									return;
								}
								spanDown = true;
							}
							else if (spanDown && y < clipY2 && Data[idx + Width] != col)
							{
								spanDown = false;
							}
							x++;
							idx++;
						}
					}
					glTexture.Set(texture);
					isModified = true;
					isRefreshed = false;
				}
			}
		}

		/// <summary>
		/// Serialises a region as hex text: 8 digits of width, 8 of height, then 8 per pixel, row
		/// by row. A 2x1 region therefore gives 16 + 16 = 32 characters. Out-of-image corners raise
		/// an error and return an empty string.
		/// </summary>
		public string Copy(int x1, int y1, int x2, int y2)
		{
			if (x1 < 0 || x1 >= Width || x2 < 0 || x2 >= Width)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return "";
			}
			if (y1 < 0 || y1 >= Height || y2 < 0 || y2 >= Height)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return "";
			}
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
			}
			if (y1 > y2)
			{
				Util.Swap<int>(ref y1, ref y2);
			}
			int width = x2 - x1 + 1;
			int height = y2 - y1 + 1;
			StringBuilder sb = new StringBuilder();
			// X8 keeps every field at a fixed 8 digits, which Paste relies on to slice the text.
			sb.Append($"{width:X8}{height:X8}");
			for (int j = y1; j <= y2; j++)
			{
				int index = j * Width + x1;
				for (int i = x1; i <= x2; i++)
				{
					uint pixel = Data[index++];
					sb.Append($"{pixel:X8}");
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reads text in Copy's format and plots it with the alignment applied to the origin, each
		/// pixel tinted by ink and clipped by Plot; empty text draws nothing.
		/// </summary>
		public void Paste(int cx, int cy, string data, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top)
		{
			if (data.Length == 0)
			{
				return;
			}
			// Width and height are the first two 8-digit hex fields; pixel data starts at offset
			// 16.
			int width = Convert.ToInt32(data.Substring(0, 8), 16);
			int height = Convert.ToInt32(data.Substring(8, 8), 16);
			switch (hAlign)
			{
				case HorizontalAlignment.Center: cx -= width / 2; break;
				case HorizontalAlignment.Right: cx -= width; break;
				case HorizontalAlignment.Left: break;
			}
			switch (vAlign)
			{
				case VerticalAlignment.Center: cy -= height / 2; break;
				case VerticalAlignment.Bottom: cy -= height; break;
				case VerticalAlignment.Top: break;
			}
			int colorStart = 16;
			int xb = cx;
			for (int j = 0; j < height; j++)
			{
				for (int i = 0; i < width; i++)
				{
					// Each pixel takes the next 8 characters, in the same row-major order Copy
					// wrote them.
					uint pixel = Convert.ToUInt32(data.Substring(colorStart, 8), 16);
					colorStart += 8;
					Plot(cx, cy, Color.Mix(pixel, ink));
					cx++;
				}
				cx = xb;
				cy++;
			}
		}

		/// <summary>
		/// Alignment moves the origin by the image size. Rows stop once x passes clipX2 and the
		/// stamp stops once y passes clipY2, while left and top clipping is left to Plot.
		/// </summary>
		public void StampImage(int x, int y, Image image, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top)
		{
			if (image == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			int sx = image.Width;
			int sy = image.Height;
			switch (hAlign)
			{
				case HorizontalAlignment.Center: x -= sx / 2; break;
				case HorizontalAlignment.Right: x -= sx; break;
				case HorizontalAlignment.Left: break;
			}
			switch (vAlign)
			{
				case VerticalAlignment.Center: y -= sy / 2; break;
				case VerticalAlignment.Bottom: y -= sy; break;
				case VerticalAlignment.Top: break;
			}
			int xb = x;
			int yb = y;
			for (int j = 0; j < sy; j++)
			{
				int index = j * image.Width;
				for (int i = 0; i < sx; i++)
				{
					uint col = image.Data[index++];
					Plot(xb, yb, Color.Mix(col, ink));
					xb++;
					// Breaking early only saves work to the right; pixels left of clipX1 still go
					// through Plot and are dropped there.
					if (xb > clipX2)
					{
						break;
					}
				}
				xb = x;
				yb++;
				if (yb > clipY2)
				{
					break;
				}
			}
		}

		/// <summary>
		/// The sub-rectangle must lie inside the source image. Its corners are sorted and it is
		/// copied to a temporary buffer before plotting, with alignment based on the
		/// sub-rectangle's size.
		/// </summary>
		public void StampImage(int x, int y, Image image, int x1, int y1, int x2, int y2, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top)
		{
			if (image == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			if (x1 < 0 || x1 >= image.Width || x2 < 0 || x2 >= image.Width)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (y1 < 0 || y1 >= image.Height || y2 < 0 || y2 >= image.Height)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
			}
			if (y1 > y2)
			{
				Util.Swap<int>(ref y1, ref y2);
			}
			int sx = x2 - x1 + 1;
			int sy = y2 - y1 + 1;
			switch (hAlign)
			{
				case HorizontalAlignment.Center: x -= sx / 2; break;
				case HorizontalAlignment.Right: x -= sx; break;
				case HorizontalAlignment.Left: break;
			}
			switch (vAlign)
			{
				case VerticalAlignment.Center: y -= sy / 2; break;
				case VerticalAlignment.Bottom: y -= sy; break;
				case VerticalAlignment.Top: break;
			}
			// The buffer holds the region row-major, so the second loop can read it with a single
			// running index.
			uint[] texture = new uint[(x2 - x1 + 1) * (y2 - y1 + 1)];
			int index = 0;
			int xb;
			int yb;
			int ti;
			for (int j = y1; j <= y2; j++)
			{
				int idx = j * image.Width + x1;
				for (int i = x1; i <= x2; i++)
				{
					uint col = image.Data[idx++];
					texture[index++] = col;
				}
			}
			xb = x;
			yb = y;
			ti = 0;
			for (int j = y1; j <= y2; j++)
			{
				for (int i = x1; i <= x2; i++)
				{
					uint col = texture[ti++];
					Plot(xb, yb, Color.Mix(col, ink));
					xb++;
					if (xb > clipX2)
					{
						break;
					}
				}
				xb = x;
				yb++;
				if (yb > clipY2)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Looks up a named sub-texture by its lower-cased name; an unknown name raises
		/// ItemNotFound with that name.
		/// </summary>
		public void StampImage(int x, int y, Image image, string name, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top)
		{
			if (image == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			// Names are matched in lower case, so the lookup ignores case.
			name = name.ToLower();
			if (!image.HasSubTexture(name))
			{
				RaiseError(ErrorCode.ItemNotFound, name);
				return;
			}
			Image.SubTexture t = image.GetSubTexture(name);
			int x1 = t.X;
			int y1 = t.Y;
			int sx = t.Width;
			int sy = t.Height;
			int x2 = x1;
			int y2 = y1;
			int x3 = x1 + sx - 1;
			int y3 = y1 + sy - 1;
			switch (hAlign)
			{
				case HorizontalAlignment.Center: x -= sx / 2; break;
				case HorizontalAlignment.Right: x -= sx; break;
				case HorizontalAlignment.Left: break;
			}
			switch (vAlign)
			{
				case VerticalAlignment.Center: y -= sy / 2; break;
				case VerticalAlignment.Bottom: y -= sy; break;
				case VerticalAlignment.Top: break;
			}
			int xb = x;
			int yb = y;
			for (int j = y2; j <= y3; j++)
			{
				int index = j * image.Width + x2;
				for (int i = x2; i <= x3; i++)
				{
					uint col = image.Data[index++];
					Plot(xb, yb, Color.Mix(col, ink));
					xb++;
					if (xb > clipX2)
					{
						break;
					}
				}
				xb = x;
				yb++;
				if (yb > clipY2)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Enlarges the image: each source pixel becomes an xs by ys block drawn with
		/// RectangleFill. Alignment offsets use the source pixel size, not the enlarged size.
		/// </summary>
		public void StampBackground(int x, int y, Image image, int xs, int ys, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top)
		{
			if (image == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			int sx = image.Width;
			int sy = image.Height;
			switch (hAlign)
			{
				case HorizontalAlignment.Center: x -= sx / 2; break;
				case HorizontalAlignment.Right: x -= sx; break;
				case HorizontalAlignment.Left: break;
			}
			switch (vAlign)
			{
				case VerticalAlignment.Center: y -= sy / 2; break;
				case VerticalAlignment.Bottom: y -= sy; break;
				case VerticalAlignment.Top: break;
			}
			// Ink is borrowed as the block colour and restored after the loops, including when
			// they exit early by break.
			uint save = ink;
			int xb = x;
			int yb = y;
			for (int j = 0; j < sy; j++)
			{
				int index = j * image.Width;
				for (int i = 0; i < sx; i++)
				{
					uint col = image.Data[index++];
					ink = Color.Mix(col, save);
					// RectangleFill clamps each block to the clip and runs it through the current
					// operator.
					RectangleFill(xb, yb, xb + xs - 1, yb + ys - 1);
					xb += xs;
					if (xb > clipX2)
					{
						break;
					}
				}
				xb = x;
				yb += ys;
				if (yb > clipY2)
				{
					break;
				}
			}
			ink = save;
		}

		public void StampForeground(int x, int y, Image image, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top)
		{
			if (image == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			int sx = image.Width;
			int sy = image.Height;
			switch (hAlign)
			{
				case HorizontalAlignment.Center: x -= sx / 2; break;
				case HorizontalAlignment.Right: x -= sx; break;
				case HorizontalAlignment.Left: break;
			}
			switch (vAlign)
			{
				case VerticalAlignment.Center: y -= sy / 2; break;
				case VerticalAlignment.Bottom: y -= sy; break;
				case VerticalAlignment.Top: break;
			}
			int xb = x;
			int yb = y;
			for (int j = 0; j < sy; j++)
			{
				int index = j * image.Width;
				for (int i = 0; i < sx; i++)
				{
					// A tinted result of exactly zero acts as a colour key and is not drawn, so
					// the layer under it shows through.
					uint col = Color.Mix(image.Data[index++], ink);
					if (col != 0x00000000)
					{
						Plot(xb, yb, col);
					}
					xb++;
					if (xb > clipX2)
					{
						break;
					}
				}
				xb = x;
				yb++;
				if (yb > clipY2)
				{
					break;
				}
			}
		}

		/// <summary>
		/// The three setters leave things alone when the same object is passed again. Otherwise
		/// they free the held copy and keep a fresh pool copy, so the caller still owns the object
		/// it passed.
		/// </summary>
		public void SetPattern(Image pattern)
		{
			if (pattern == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			if (this.pattern != pattern)
			{
				sandbox.ObjectPool.Free(this.pattern);
				this.pattern = null;
				this.pattern = sandbox.ObjectPool.Copy(pattern) as Image;
			}
		}

		/// <summary>
		/// Same copy-and-replace rule as SetPattern.
		/// </summary>
		public void SetTileset(Tileset tileset)
		{
			if (tileset == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			if (this.tileset != tileset)
			{
				sandbox.ObjectPool.Free(this.tileset);
				this.tileset = null;
				this.tileset = sandbox.ObjectPool.Copy(tileset) as Tileset;
			}
		}

		/// <summary>
		/// Draws one tile from the tileset image, starting at that tile's X1/Y1 origin. Tiles the
		/// tileset reports as unavailable raise Denied, and clipping is left to Plot.
		/// </summary>
		public void StampTile(int x, int y, int tile, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top)
		{
			if (tileset == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			if (!tileset.IsAvailable(tile))
			{
				RaiseError(ErrorCode.Denied);
				return;
			}
			Image tilesetImage = tileset.Image;
			int width = tileset.TileWidth;
			int height = tileset.TileHeight;
			switch (hAlign)
			{
				case HorizontalAlignment.Center: x -= width / 2; break;
				case HorizontalAlignment.Right: x -= width; break;
				case HorizontalAlignment.Left: break;
			}
			switch (vAlign)
			{
				case VerticalAlignment.Center: y -= height / 2; break;
				case VerticalAlignment.Bottom: y -= height; break;
				case VerticalAlignment.Top: break;
			}
			int xx = x;
			int yy = y;
			// Per-tile origins inside the shared tileset image.
			int sx1 = tileset.X1[tile];
			int sy1 = tileset.Y1[tile];
			for (int j = 0; j < height; j++)
			{
				int index = (sy1 + j) * tilesetImage.Width + sx1;
				for (int i = 0; i < width; i++)
				{
					uint col = tilesetImage.Data[index++];
					Plot(xx, yy, Color.Mix(col, ink));
					xx++;
				}
				xx = x;
				yy++;
			}
		}

		/// <summary>
		/// Alignment uses the width of the whole string, so each tile below is stamped with the
		/// default Left/Top alignment from the already moved origin.
		/// </summary>
		public void StampTiles(int x, int y, string text, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top)
		{
			if (tileset == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			int width = tileset.GetWidth(tileset.LookupChars(text));
			int height = tileset.TileHeight;
			switch (hAlign)
			{
				case HorizontalAlignment.Center: x -= width / 2; break;
				case HorizontalAlignment.Right: x -= width; break;
				case HorizontalAlignment.Left: break;
			}
			switch (vAlign)
			{
				case VerticalAlignment.Center: y -= height / 2; break;
				case VerticalAlignment.Bottom: y -= height; break;
				case VerticalAlignment.Top: break;
			}
			foreach (char c in text)
			{
				int tile = tileset.LookupChar(c);
				// Each character advances by the fixed tile width; a character whose tile is
				// unavailable raises Denied inside StampTile and still advances.
				StampTile(x, y, tile);
				x += tileset.TileWidth;
			}
		}

		/// <summary>
		/// Composites a tilemap: its background bitmap is drawn as tile-sized blocks, then its
		/// foreground bitmap on top with zero pixels left out.
		/// </summary>
		public void StampTilemap(int x, int y, Tilemap tilemap, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top)
		{
			if (tilemap == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			// Syncing first when the tilemap is not double-buffered ensures its bitmaps reflect
			// the current tiles.
			if (!tilemap.DoubleBuffered)
			{
				tilemap.Sync();
			}
			Bitmap background = tilemap.BackgroundBitmap;
			if (background == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			// Each pixel of the background bitmap covers a whole tile, which is why the tile size
			// is passed as the block size.
			StampBackground(x, y, background, tilemap.Tileset.TileWidth, tilemap.Tileset.TileHeight, hAlign, vAlign);
			Bitmap foreground = tilemap.Bitmap;
			if (foreground == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			StampForeground(x, y, foreground, hAlign, vAlign);
		}

		/// <summary>
		/// Same copy-and-replace rule as SetPattern.
		/// </summary>
		public void SetFont(Font font)
		{
			if (font == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			if (this.font != font)
			{
				sandbox.ObjectPool.Free(this.font);
				this.font = null;
				this.font = sandbox.ObjectPool.Copy(font) as Font;
			}
		}

		/// <summary>
		/// Alignment uses the font's measured width and height; print then places the glyphs.
		/// </summary>
		public void Print(int x, int y, string text, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top)
		{
			if (font == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			if (text.Length == 0)
			{
				return;
			}
			int width = font.GetWidth(text);
			int height = font.GetHeight();
			switch (hAlign)
			{
				case HorizontalAlignment.Center: x -= width / 2; break;
				case HorizontalAlignment.Right: x -= width; break;
				case HorizontalAlignment.Left: break;
			}
			switch (vAlign)
			{
				case VerticalAlignment.Center: y -= height / 2; break;
				case VerticalAlignment.Bottom: y -= height; break;
				case VerticalAlignment.Top: break;
			}
			print(x, y, text);
		}

		/// <summary>
		/// The Cel methods build up transform; each new step applies after the ones before it, and
		/// CelReset returns to identity.
		/// </summary>
		public void CelReset()
		{
			transform.Reset();
		}

		public void CelTranslate(float ox, float oy)
		{
			transform.Translate(ox, oy);
		}

		public void CelScale(float sx, float sy)
		{
			transform.Scale(sx, sy);
		}

		/// <summary>
		/// Converts degrees to radians for Transform2D.
		/// </summary>
		public void CelRotate(float fTheta)
		{
			fTheta *= ((float)Math.PI) / 180.0f;
			transform.Rotate(fTheta);
		}

		public void CelShear(float sx, float sy)
		{
			transform.Shear(sx, sy);
		}

		/// <summary>
		/// Draws the image through transform by inverse mapping. The four corners are mapped
		/// forward to get a bounding box, clamped to the bitmap, and each bitmap pixel in it is
		/// mapped back to the nearest source pixel; pixels that map outside the source are skipped.
		/// </summary>
		public void CelPasteImage(Image image, int xo = 0, int yo = 0)
		{
			if (image == null)
			{
				RaiseError(ErrorCode.NullObject);
				return;
			}
			float fMaxX = 0.0f;
			float fMaxY = 0.0f;
			float fMinX = 0.0f;
			float fMinY = 0.0f;
			float vi_x;
			float vi_y;
			float vo_x;
			float vo_y;
			// fMaxX and fMaxY start at 0, so the box always extends at least to 0 on its maximum
			// side.
			transform.Forward(0.0f, 0.0f, out vo_x, out vo_y);
			vi_x = vo_x;
			vi_y = vo_y;
			fMinX = Math.Min(vo_x, vi_x);
			fMinY = Math.Min(vo_y, vi_y);
			fMaxX = Math.Max(fMaxX, vi_x);
			fMaxY = Math.Max(fMaxY, vi_y);
			transform.Forward(image.Width, image.Height, out vi_x, out vi_y);
			fMinX = Math.Min(fMinX, vi_x);
			fMinY = Math.Min(fMinY, vi_y);
			fMaxX = Math.Max(fMaxX, vi_x);
			fMaxY = Math.Max(fMaxY, vi_y);
			transform.Forward(0.0f, image.Height, out vi_x, out vi_y);
			fMinX = Math.Min(fMinX, vi_x);
			fMinY = Math.Min(fMinY, vi_y);
			fMaxX = Math.Max(fMaxX, vi_x);
			fMaxY = Math.Max(fMaxY, vi_y);
			transform.Forward(image.Width, 0.0f, out vi_x, out vi_y);
			fMinX = Math.Min(fMinX, vi_x);
			fMinY = Math.Min(fMinY, vi_y);
			fMaxX = Math.Max(fMaxX, vi_x);
			fMaxY = Math.Max(fMaxY, vi_y);
			// Invert recomputes the inverse only if the transform changed since the last call, and
			// must run before Backward is used below.
			transform.Invert();
			if (fMaxX < fMinX)
			{
				Util.Swap<float>(ref fMaxX, ref fMinX);
			}
			if (fMaxY < fMinY)
			{
				Util.Swap<float>(ref fMaxY, ref fMinY);
			}
			// The box is clamped without xo and yo, which are added only when plotting.
			fMinX = Util.Clamp<float>(fMinX, 0.0f, Width);
			fMinY = Util.Clamp<float>(fMinY, 0.0f, Height);
			fMaxX = Util.Clamp<float>(fMaxX, 0.0f, Width);
			fMaxY = Util.Clamp<float>(fMaxY, 0.0f, Height);
			for (float x = fMinX; x < fMaxX; x++)
			{
				for (float y = fMinY; y < fMaxY; y++)
				{
					transform.Backward(x, y, out vi_x, out vi_y);
					// The 0.5 margin keeps the rounded sample index below the source width and
					// height.
					if (vi_x >= 0.0f && vi_x < image.Width - 0.5f && vi_y >= 0.0f && vi_y < image.Height - 0.5f)
					{
						int index = (int)(vi_y + 0.5f) * image.Width + (int)(vi_x + 0.5f);
						uint col = image.Data[index];
						Plot((int)x + xo, (int)y + yo, Color.Mix(col, ink));
					}
				}
			}
		}

		/// <summary>
		/// Renders a perspective ground plane. For each screen row, depth = y / Height selects a
		/// line between the two frustum edges, each given by its near and far points, and the row
		/// samples image along that line, tinted by ink.
		/// </summary>
		public void ViewFrustum(Image image, double worldX, double worldY, double worldA, double near, double far, double fovHalf)
		{
			double sx1 = worldX + Math.Cos(worldA - fovHalf) * far;
			double sy1 = worldY + Math.Sin(worldA - fovHalf) * far;
			double ex1 = worldX + Math.Cos(worldA - fovHalf) * near;
			double ey1 = worldY + Math.Sin(worldA - fovHalf) * near;
			double sx2 = worldX + Math.Cos(worldA + fovHalf) * far;
			double sy2 = worldY + Math.Sin(worldA + fovHalf) * far;
			double ex2 = worldX + Math.Cos(worldA + fovHalf) * near;
			double ey2 = worldY + Math.Sin(worldA + fovHalf) * near;
			int y;
			for (y = 0; y < Height; y++)
			{
				// Row 0 is skipped because a depth of zero would divide by zero.
				double depth = (double)y / (double)Height;
				if (depth == 0.0)
				{
					continue;
				}
				// Dividing by depth pushes rows near the top outward; at depth 0.5 the row's end
				// lies twice as far past the near point as the far point does.
				double sx = (sx1 - ex1) / depth + ex1;
				double sy = (sy1 - ey1) / depth + ey1;
				double ex = (sx2 - ex2) / depth + ex2;
				double ey = (sy2 - ey2) / depth + ey2;
				for (int x = 0; x < Width; x++)
				{
					double sample = (double)x / (double)Width;
					double px = (ex - sx) * sample + sx;
					double py = (ey - sy) * sample + sy;
					uint col = image.Sample(px, py);
					Plot(x, y, Color.Mix(col, ink));
				}
			}
		}

		/// <summary>
		/// Same projection limited to a rectangle; the corners are sorted and must lie in the
		/// image, and depth runs over dy + 1 rows.
		/// </summary>
		public void ViewFrustum(Image image, double worldX, double worldY, double worldA, double near, double far, double fovHalf, int x1, int y1, int x2, int y2)
		{
			if (x1 > x2)
			{
				Util.Swap<int>(ref x1, ref x2);
			}
			if (y1 > y2)
			{
				Util.Swap<int>(ref y1, ref y2);
			}
			if (x1 < 0 || x1 >= Width || y1 < 0 || y1 >= Height || x2 < 0 || x2 >= Width || y2 < 0 || y2 >= Height)
			{
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			int dx = x2 - x1;
			int dy = y2 - y1;
			double sx1 = worldX + Math.Cos(worldA - fovHalf) * far;
			double sy1 = worldY + Math.Sin(worldA - fovHalf) * far;
			double ex1 = worldX + Math.Cos(worldA - fovHalf) * near;
			double ey1 = worldY + Math.Sin(worldA - fovHalf) * near;
			double sx2 = worldX + Math.Cos(worldA + fovHalf) * far;
			double sy2 = worldY + Math.Sin(worldA + fovHalf) * far;
			double ex2 = worldX + Math.Cos(worldA + fovHalf) * near;
			double ey2 = worldY + Math.Sin(worldA + fovHalf) * near;
			for (int y = 0; y <= dy; y++)
			{
				// As in the full-screen form, the top row of the rectangle has depth 0 and is
				// skipped.
				double depth = (double)y / (double)(dy + 1);
				if (depth == 0.0)
				{
					continue;
				}
				double sx = (sx1 - ex1) / depth + ex1;
				double sy = (sy1 - ey1) / depth + ey1;
				double ex = (sx2 - ex2) / depth + ex2;
				double ey = (sy2 - ey2) / depth + ey2;
				for (int x = 0; x <= dx; x++)
				{
					double samplex = (double)x / (double)(dx + 1);
					double px = (ex - sx) * samplex + sx;
					double py = (ey - sy) * samplex + sy;
					uint col = image.Sample(px, py);
					Plot(x + x1, y + y1, Color.Mix(col, ink));
				}
			}
		}

		/// <summary>
		/// True if either colour has been recorded in any collision since the last Clear, not
		/// necessarily with the other colour.
		/// </summary>
		public bool PixelCollision(uint src, uint dst)
		{
			return (collisions.ContainsKey(src) || collisions.ContainsKey(dst));
		}

		/// <summary>
		/// Returns the pooled tileset, font and pattern before the base shutdown, then drops the
		/// remaining arrays and helpers.
		/// </summary>
		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(tileset);
			tileset = null;
			sandbox.ObjectPool.Free(font);
			font = null;
			sandbox.ObjectPool.Free(pattern);
			pattern = null;
			base.shutdown();
			palette = null;
			scanLineX1 = null;
			scanLineX2 = null;
			transform = null;
			collisions = null;
		}

		/// <summary>
		/// 3x3 homogeneous transform using row vectors: a point maps as [x y 1] times the matrix,
		/// with element [slot, row, column].
		/// </summary>
		public class Transform2D
		{
			/// <summary>
			/// Slots 0 and 1 alternate as the accumulated matrix and the scratch target, slot 2
			/// holds the step being applied, and slot 3 holds the inverse.
			/// </summary>
			private float[,,] matrix;
			private int nTargetMatrix;
			private int nSourceMatrix;
			private bool bDirty;

			public Transform2D()
			{
				matrix = new float[4, 3, 3];
				Reset();
			}

			private float cosf(float fTheta)
			{
				return (float)Math.Cos(fTheta);
			}

			private float sinf(float fTheta)
			{
				return (float)Math.Sin(fTheta);
			}

			/// <summary>
			/// Writes source times step into the target slot. With row vectors this applies the
			/// step after everything already accumulated.
			/// </summary>
			private void multiply()
			{
				for (int j = 0; j < 3; j++)
				{
					for (int i = 0; i < 3; i++)
					{
						// Each entry is the dot product of a source row with a step column.
						matrix[nTargetMatrix, j, i] = matrix[2, 0, i] * matrix[nSourceMatrix, j, 0] + matrix[2, 1, i] * matrix[nSourceMatrix, j, 1] + matrix[2, 2, i] * matrix[nSourceMatrix, j, 2];
					}
				}
				// Swapping makes the new product the source for the next step and for Forward.
				Util.Swap<int>(ref nTargetMatrix, ref nSourceMatrix);
				bDirty = true;
			}

			/// <summary>
			/// Both alternating slots become identity. The inverse slot is not reset; bDirty forces
			/// Invert to rebuild it before it is next needed.
			/// </summary>
			public void Reset()
			{
				nTargetMatrix = 0;
				nSourceMatrix = 1;
				bDirty = true;
				matrix[0, 0, 0] = 1.0f;
				matrix[0, 1, 0] = 0.0f;
				matrix[0, 2, 0] = 0.0f;
				matrix[0, 0, 1] = 0.0f;
				matrix[0, 1, 1] = 1.0f;
				matrix[0, 2, 1] = 0.0f;
				matrix[0, 0, 2] = 0.0f;
				matrix[0, 1, 2] = 0.0f;
				matrix[0, 2, 2] = 1.0f;
				matrix[1, 0, 0] = 1.0f;
				matrix[1, 1, 0] = 0.0f;
				matrix[1, 2, 0] = 0.0f;
				matrix[1, 0, 1] = 0.0f;
				matrix[1, 1, 1] = 1.0f;
				matrix[1, 2, 1] = 0.0f;
				matrix[1, 0, 2] = 0.0f;
				matrix[1, 1, 2] = 0.0f;
				matrix[1, 2, 2] = 1.0f;
			}

			/// <summary>
			/// The offset sits in row 2, which multiplies the implicit 1 of each point.
			/// </summary>
			public void Translate(float ox, float oy)
			{
				matrix[2, 0, 0] = 1.0f;
				matrix[2, 1, 0] = 0.0f;
				matrix[2, 2, 0] = ox;
				matrix[2, 0, 1] = 0.0f;
				matrix[2, 1, 1] = 1.0f;
				matrix[2, 2, 1] = oy;
				matrix[2, 0, 2] = 0.0f;
				matrix[2, 1, 2] = 0.0f;
				matrix[2, 2, 2] = 1.0f;
				multiply();
			}

			public void Scale(float sx, float sy)
			{
				matrix[2, 0, 0] = sx;
				matrix[2, 1, 0] = 0.0f;
				matrix[2, 2, 0] = 0.0f;
				matrix[2, 0, 1] = 0.0f;
				matrix[2, 1, 1] = sy;
				matrix[2, 2, 1] = 0.0f;
				matrix[2, 0, 2] = 0.0f;
				matrix[2, 1, 2] = 0.0f;
				matrix[2, 2, 2] = 1.0f;
				multiply();
			}

			/// <summary>
			/// Maps (x, y) to (x cos + y sin, y cos - x sin) under the row-vector rule.
			/// </summary>
			public void Rotate(float fTheta)
			{
				matrix[2, 0, 0] = cosf(fTheta);
				matrix[2, 1, 0] = sinf(fTheta);
				matrix[2, 2, 0] = 0.0f;
				matrix[2, 0, 1] = -sinf(fTheta);
				matrix[2, 1, 1] = cosf(fTheta);
				matrix[2, 2, 1] = 0.0f;
				matrix[2, 0, 2] = 0.0f;
				matrix[2, 1, 2] = 0.0f;
				matrix[2, 2, 2] = 1.0f;
				multiply();
			}

			/// <summary>
			/// Maps (x, y) to (x + y sx, x sy + y).
			/// </summary>
			public void Shear(float sx, float sy)
			{
				matrix[2, 0, 0] = 1.0f;
				matrix[2, 1, 0] = sx;
				matrix[2, 2, 0] = 0.0f;
				matrix[2, 0, 1] = sy;
				matrix[2, 1, 1] = 1.0f;
				matrix[2, 2, 1] = 0.0f;
				matrix[2, 0, 2] = 0.0f;
				matrix[2, 1, 2] = 0.0f;
				matrix[2, 2, 2] = 1.0f;
				multiply();
			}

			/// <summary>
			/// Puts ox and oy in column 2, so w = x ox + y oy + 1 and Forward and Backward divide
			/// by it.
			/// </summary>
			public void Perspective(float ox, float oy)
			{
				matrix[2, 0, 0] = 1.0f;
				matrix[2, 1, 0] = 0.0f;
				matrix[2, 2, 0] = 0.0f;
				matrix[2, 0, 1] = 0.0f;
				matrix[2, 1, 1] = 1.0f;
				matrix[2, 2, 1] = 0.0f;
				matrix[2, 0, 2] = ox;
				matrix[2, 1, 2] = oy;
				matrix[2, 2, 2] = 1.0f;
				multiply();
			}

			/// <summary>
			/// Applies the accumulated matrix with a perspective divide; when w is 0, the undivided
			/// values are returned.
			/// </summary>
			public void Forward(float in_x, float in_y, out float out_x, out float out_y)
			{
				out_x = (in_x * matrix[nSourceMatrix, 0, 0]) + (in_y * matrix[nSourceMatrix, 1, 0]) + matrix[nSourceMatrix, 2, 0];
				out_y = (in_x * matrix[nSourceMatrix, 0, 1]) + (in_y * matrix[nSourceMatrix, 1, 1]) + matrix[nSourceMatrix, 2, 1];
				float w = (in_x * matrix[nSourceMatrix, 0, 2]) + (in_y * matrix[nSourceMatrix, 1, 2]) + matrix[nSourceMatrix, 2, 2];
				if (w != 0.0f)
				{
					out_x = out_x / w;
					out_y = out_y / w;
				}
			}

			/// <summary>
			/// Applies the inverse held in slot 3, which is only current after Invert.
			/// </summary>
			public void Backward(float in_x, float in_y, out float out_x, out float out_y)
			{
				out_x = (in_x * matrix[3, 0, 0]) + (in_y * matrix[3, 1, 0]) + matrix[3, 2, 0];
				out_y = (in_x * matrix[3, 0, 1]) + (in_y * matrix[3, 1, 1]) + matrix[3, 2, 1];
				float w = (in_x * matrix[3, 0, 2]) + (in_y * matrix[3, 1, 2]) + matrix[3, 2, 2];
				if (w != 0.0f)
				{
					out_x = out_x / w;
					out_y = out_y / w;
				}
			}

			/// <summary>
			/// Inverts through the adjugate over the determinant, and only when the matrix changed
			/// since the last inversion.
			/// </summary>
			public void Invert()
			{
				if (bDirty)
				{
					float det = matrix[nSourceMatrix, 0, 0] * (matrix[nSourceMatrix, 1, 1] * matrix[nSourceMatrix, 2, 2] - matrix[nSourceMatrix, 1, 2] * matrix[nSourceMatrix, 2, 1])
						- matrix[nSourceMatrix, 1, 0] * (matrix[nSourceMatrix, 0, 1] * matrix[nSourceMatrix, 2, 2] - matrix[nSourceMatrix, 2, 1] * matrix[nSourceMatrix, 0, 2])
						+ matrix[nSourceMatrix, 2, 0] * (matrix[nSourceMatrix, 0, 1] * matrix[nSourceMatrix, 1, 2] - matrix[nSourceMatrix, 1, 1] * matrix[nSourceMatrix, 0, 2]);
					// A zero determinant, e.g. after Scale(0, 1), makes idet infinite under float
					// rules and fills the inverse with infinite or NaN values.
					float idet = 1.0f / det;
					matrix[3, 0, 0] = (matrix[nSourceMatrix, 1, 1] * matrix[nSourceMatrix, 2, 2] - matrix[nSourceMatrix, 1, 2] * matrix[nSourceMatrix, 2, 1]) * idet;
					matrix[3, 1, 0] = (matrix[nSourceMatrix, 2, 0] * matrix[nSourceMatrix, 1, 2] - matrix[nSourceMatrix, 1, 0] * matrix[nSourceMatrix, 2, 2]) * idet;
					matrix[3, 2, 0] = (matrix[nSourceMatrix, 1, 0] * matrix[nSourceMatrix, 2, 1] - matrix[nSourceMatrix, 2, 0] * matrix[nSourceMatrix, 1, 1]) * idet;
					matrix[3, 0, 1] = (matrix[nSourceMatrix, 2, 1] * matrix[nSourceMatrix, 0, 2] - matrix[nSourceMatrix, 0, 1] * matrix[nSourceMatrix, 2, 2]) * idet;
					matrix[3, 1, 1] = (matrix[nSourceMatrix, 0, 0] * matrix[nSourceMatrix, 2, 2] - matrix[nSourceMatrix, 2, 0] * matrix[nSourceMatrix, 0, 2]) * idet;
					matrix[3, 2, 1] = (matrix[nSourceMatrix, 0, 1] * matrix[nSourceMatrix, 2, 0] - matrix[nSourceMatrix, 0, 0] * matrix[nSourceMatrix, 2, 1]) * idet;
					matrix[3, 0, 2] = (matrix[nSourceMatrix, 0, 1] * matrix[nSourceMatrix, 1, 2] - matrix[nSourceMatrix, 0, 2] * matrix[nSourceMatrix, 1, 1]) * idet;
					matrix[3, 1, 2] = (matrix[nSourceMatrix, 0, 2] * matrix[nSourceMatrix, 1, 0] - matrix[nSourceMatrix, 0, 0] * matrix[nSourceMatrix, 1, 2]) * idet;
					matrix[3, 2, 2] = (matrix[nSourceMatrix, 0, 0] * matrix[nSourceMatrix, 1, 1] - matrix[nSourceMatrix, 0, 1] * matrix[nSourceMatrix, 1, 0]) * idet;
					bDirty = false;
				}
			}
		}
	}
}
