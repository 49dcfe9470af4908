/*
 * Implements a horizontal scroll bar that keeps a thumb range left..right inside min..max and
 * converts between those units and pixels. Change normalizes and clamps the range, then calls
 * recalcSize to refresh the scale factors, and Resize calls recalcSize as well. A mouse press
 * stores the pressed region in value: 1 is the left arrow, 2 the right arrow and 3 the thumb,
 * which render links by depth. interrupt then steps or drags the thumb on each tick, clamps it
 * with calcThumb and echoes "hsbChanged" whenever left has moved.
 */
using System;

using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
	// Horizontal Segment Bar
	public class HSB : Control
	{
		protected int left;
		protected int right;
		protected int min;
		protected int max;

		protected int size;
		/// <summary>
		/// Pixels per unit and units per pixel over the track, which is Width minus 50 pixels;
		/// recalcSize keeps both in step with the range and the width.
		/// </summary>
		protected double units2Pixels;
		protected double pixels2Units;

		/// <summary>
		/// The region held down (0 none, 1 left arrow, 2 right arrow, 3 thumb); interrupt acts on
		/// it and render paints that part in the pressed color.
		/// </summary>
		protected int value;
		protected int inc;

		/// <summary>
		/// Mouse X and left at the moment of the press, so a drag offsets from the press point
		/// instead of accumulating per-tick deltas.
		/// </summary>
		protected int clickedX;
		protected int clickedAt;
		/// <summary>
		/// Last left reported through "hsbChanged", so the message fires only on real movement.
		/// </summary>
		protected int lastLeft;

		protected Attribute aThumbColor;

		public int Increment { get { return inc; } }
		public int Position { get { return left; } }
		public int EndPosition { get { return right; } }
		public int Min { get { return min; } }
		public int Max { get { return max; } }

		public HSB(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return $"HSB ({left}-{right} maps to {min}-{max})";
		}

		public void Constructor(int width, int height, int left, int right, int min, int max)
		{
			// The base Constructor runs first because Change ends in recalcSize, which reads
			// Width.
			Constructor(width, height, null);
			Change(left, right, min, max);

			value = 0;
			inc = 1;

			clickedX = 0;
			clickedAt = 0;
			lastLeft = 0;

			aBorderColor.Assign(0xFF000000);
			SetBorderColor(0xFF000000, 0xFFD77800, 0xFFD77800);
			aBackgroundColor.Assign(0xF0404040);
			SetBackgroundColor(0xF0404040);

			aThumbColor = sandbox.ObjectFactory.NewAttribute(0u, thisId);
			SubscribeEvent(aThumbColor, "attributeChanged");
			SetThumbColor(0xFFC0C0C0);
		}

		/// <summary>
		/// Slides the thumb back inside min..max while keeping its extent; e.g. min 0, left -3,
		/// right 7 becomes left 0, right 10. The extent is assumed to fit within max - min, which
		/// Change guarantees.
		/// </summary>
		void calcThumb()
		{
			int extent = this.right - this.left;

			if (this.left < this.min)
			{
				this.left = this.min;
				this.right = this.min + extent;
			}
			else if (this.right > this.max)
			{
				this.left = this.max - extent;
				this.right = this.max;
			}
		}

		void recalcSize()
		{
			// Example: min 0, max 100, Width 250 gives units2Pixels 2.0, and a thumb of 10..30
			// gives size 40 px. A zero extent sets both factors to 0, which avoids dividing by
			// zero and makes size 0.
			int extent = this.max - this.min; 
			int hSize = this.right - this.left;

			if (extent == 0)
			{
				units2Pixels = 0.0;
				pixels2Units = 0.0;
			}
			else
			{
				units2Pixels = (double)(this.Width - 50) / (double)extent;
				pixels2Units = (double)extent / (double)(this.Width - 50);
			}

			size = (int)Math.Round(hSize * units2Pixels);
		}

		/// <summary>
		/// Trims the current thumb to the new bounds before the full Change; e.g. left 5, right 50
		/// with min 10, max 40 becomes 10..40.
		/// </summary>
		public void Change(int min, int max)
		{
			if (this.left < min)
			{
				this.left = min;
			}

			if (this.right > max)
			{
				this.right = max;
			}

			Change(this.left, this.right, min, max);
		}

		/// <summary>
		/// Swaps reversed pairs, caps the thumb extent at max - min and slides it inside the
		/// bounds; e.g. left 90, right 120, min 0, max 100 gives extent 30 and then left 70, right
		/// 100.
		/// </summary>
		public void Change(int left, int right, int min, int max)
		{
			if (left > right)
			{
				Util.Swap(ref left, ref right);
			}

			if (min > max)
			{
				Util.Swap(ref min, ref max);
			}

			int extent = right - left;

			if (extent > max - min)
			{
				extent = max - min;
			}

			if (left < min)
			{
				left = min;
				right = min + extent;
			}
			else if (right > max)
			{
				left = max - extent;
				right = max;
			}

			this.left = left;
			this.right = right;
			this.min = min;
			this.max = max;

			recalcSize();
		}

		public override void Resize(int width, int height)
		{
			base.Resize(width, height);
			recalcSize();
		}

		public void SetIncrement(int inc)
		{
			this.inc = inc;
		}

		public void SetPosition(int left)
		{
			// Keeps the current thumb width and routes through Change, so an out-of-range left is
			// clamped.
			Change(left, left+(this.right-this.left), this.min, this.max);
		}

		public void SetThumbColor(uint color)
		{
			aThumbColor.Assign(color);
			SetAttribute("thumb-color", color);
			SetAttribute("hover:thumb-color", color);
			SetAttribute("active:thumb-color", color);
		}

		public void SetThumbColor(uint color, uint hoverColor, uint activeColor)
		{
			aThumbColor.Assign(color);
			SetAttribute("thumb-color", color);
			SetAttribute("hover:thumb-color", hoverColor);
			SetAttribute("active:thumb-color", activeColor);
		}

		public override void onMouseDown(Object from, Object to, int region)
		{
			if (to == this)
			{
				// The press point and starting left are stored so that a value of 3 can drag from
				// here in interrupt.
				clickedX = Input.MouseXPosition;
				clickedAt = left;

				value = region;

				EchoMessage("clicked", $"{left}");
			}
			else
			{
				base.onMouseDown(from, to, region);
			}
		}

		public override void onMouseUp(Object from, Object to, int region)
		{
			if (to == this)
			{
				// Clearing value stops the stepping or dragging in interrupt.
				value = 0;
			}
			else
			{
				base.onMouseUp(from, to, region);
			}
		}

		protected override void prefresh()
		{
			base.prefresh();
			syncAttributes(aThumbColor, "thumb-color");
		}

		protected override void interrupt(int deltaTime)
		{
			base.interrupt(deltaTime);

			int region = GetHoverRegion;

			switch (this.value)
			{
				case 1:
					// An arrow steps only while the pointer is still over the pressed arrow, so
					// sliding off pauses the repeat without releasing.
					if (region == 1)
					{
						left -= inc;
						right -= inc;
					}
					break;

				case 2:
					if (region == 2)
					{
						left += inc;
						right += inc;
					}
					break;

				case 3:
					int extent = this.right - this.left;
					// Example: pixels2Units 0.5 and a mouse moved 20 px right of clickedX give
					// left = clickedAt + 10.
					left = clickedAt + (int)Math.Round((Input.MouseXPosition - clickedX) * pixels2Units);
					right = left + extent;
					break;
			}

			if (value!=0)
			{
				// The thumb is clamped before the comparison, so pushing against an end echoes
				// nothing once left stops changing.
				calcThumb();

				if (left != lastLeft)
				{
					EchoMessage("hsbChanged", left.ToString());
					lastLeft = left;
				}
			}
		}

		protected override void render(Ortho gl)
		{
			base.render(gl);

			const uint GRAY = 0xFFB0B0B0;
			const uint BRIGHT = 0xFFD0D0D0;
			const uint CLICKED = 0xFFF0F0F0;

			int region = GetHoverRegion;

			gl.Ink = value == 1 ? CLICKED : (IsHoverOnly && region == 1 ? BRIGHT : GRAY);
			gl.RectangleFill(x2 - 32, y1, x2 - 17, y2);
			gl.Ink = 0xFFFFFFFF;
			gl.Stamp(x2 - 32, cy - 8, sandbox.GetResourceImage("ArrowLeft"), false);

			gl.DepthLink(thisId, 1);
			gl.GhostRectangle(x2 - 32, y1, x2 - 17, y2);

			gl.Ink = value==2 ? CLICKED : (IsHoverOnly && region==2 ? BRIGHT : GRAY);
			gl.RectangleFill(x2 - 15, y1, x2, y2);
			gl.Ink = 0xFFFFFFFF;
			gl.Stamp(x2 - 15, cy - 8, sandbox.GetResourceImage("ArrowRight"), false);

			gl.DepthLink(thisId, 2);
			gl.GhostRectangle(x2 - 15, y1, x2, y2);

			// Maps left to the screen; e.g. min 0, left 10, units2Pixels 2 places the thumb at x1
			// + 20, and it extends 15 px past its scaled size.
			int left2 = x1 + (int)Math.Round((left - min) * units2Pixels);
			int right2 = left2 + size + 15;

			gl.Ink = value == 3 ? CLICKED : (IsHoverOnly && region==3 ? BRIGHT : GRAY);

			gl.DepthLink(thisId, 3);
			gl.RectangleFill(left2, y1, right2, y2);
		}

		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(aThumbColor);
			aThumbColor = null;
			base.shutdown();
		}
	}
}
