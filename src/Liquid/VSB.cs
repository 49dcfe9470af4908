using System;

using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
	// Vertical Segment Bar
	public class VSB : Control
	{
		/// <summary>
		/// Scroll range in units: top..bottom is the thumb span and is kept inside min..max by
		/// Change and calcThumb.
		/// </summary>
		protected int top;
		protected int bottom;
		protected int min;
		protected int max;

		protected int size;
		protected double units2Pixels;
		protected double pixels2Units;

		protected int value;
		protected int inc;

		protected int clickedY;
		protected int clickedAt;
		protected int lastTop;

		protected Attribute aThumbColor;

		public int Increment { get { return inc; } }
		public int Position { get { return top; } }
		public int EndPosition { get { return bottom; } }
		public int Min { get { return min; } }
		public int Max { get { return max; } }

		public VSB(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return $"VSB ({top}-{bottom} maps to {min}-{max})";
		}

		public void Constructor(int width, int height, int top, int bottom, int min, int max)
		{
			Constructor(width, height, null);
			Change(top, bottom, min, max);

			value = 0;
			inc = 1;

			clickedY = 0;
			clickedAt = 0;
			lastTop = 0;

			aBorderColor.Assign(0xFF000000);
			SetBorderColor(0xFF000000, 0xFFD77800, 0xFFD77800);
			aBackgroundColor.Assign(0xF0404040);
			SetBackgroundColor(0xF0404040);

			aThumbColor = sandbox.ObjectFactory.NewAttribute(0u, thisId);
			SubscribeEvent(aThumbColor, "attributeChanged");
			SetThumbColor(0xFFC0C0C0);
		}

		/// <summary>
		/// Slides the thumb back inside min..max without changing its height; it assumes the
		/// height already fits the range.
		/// </summary>
		void calcThumb()
		{
			int extent = this.bottom - this.top;

			if (this.top < this.min)
			{
				this.top = this.min;
				this.bottom = this.min + extent;
			}
			else if (this.bottom > this.max)
			{
				this.top = this.max - extent;
				this.bottom = this.max;
			}
		}

		void recalcSize()
		{
			int extent = this.max - this.min;
			int vSize = this.bottom - this.top;

			if (extent == 0)
			{
				units2Pixels = 0.0;
				pixels2Units = 0.0;
			}
			else
			{
				// 50 pixels are held back for the two arrow buttons and the thumb's extra 15
				// pixels. Example: height 250 and range 0..100 give 2 pixels per unit.
				units2Pixels = (double)(this.Height - 50) / (double)extent;
				pixels2Units = (double)extent / (double)(this.Height - 50);
			}

			// Thumb length in pixels. It is 0 when min equals max, and render then draws only the
			// fixed 15 pixel part.
			size = (int)Math.Round(vSize * units2Pixels);
		}

		/// <summary>
		/// Clips the thumb to the new range before re-running the full Change. This can shorten
		/// the thumb when the range shrinks.
		/// </summary>
		public void Change(int min, int max)
		{
			if (this.top < min)
			{
				this.top = min;
			}

			if (this.bottom > max)
			{
				this.bottom = max;
			}

			Change(this.top, this.bottom, min, max);
		}

		/// <summary>
		/// Swaps reversed pairs, caps the thumb height at the range height, then shifts the thumb
		/// inside the range. Example: thumb 90..130 in range 0..100 becomes 60..100.
		/// </summary>
		public void Change(int top, int bottom, int min, int max)
		{
			if (top > bottom)
			{
				Util.Swap(ref top, ref bottom);
			}

			if (min > max)
			{
				Util.Swap(ref min, ref max);
			}

			int extent = bottom - top;

			if (extent > max - min)
			{
				extent = max - min;
			}

			if (top < min)
			{
				top = min;
				bottom = min + extent;
			}
			else if (bottom > max)
			{
				top = max - extent;
				bottom = max;
			}

			this.top = top;
			this.bottom = bottom;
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

		public void SetPosition(int top)
		{
			Change(top, top+(this.bottom-this.top), this.min, this.max);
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
				clickedY = Input.MouseYPosition;
				clickedAt = top;

				// The hover region of the press (1 up arrow, 2 down arrow, 3 thumb) drives
				// scrolling in interrupt until the mouse is released.
				value = region;

				EchoMessage("clicked", $"{top}");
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

		/// <summary>
		/// Runs every tick. Arrows step by inc only while the pointer is still over the pressed
		/// arrow. A thumb drag maps the mouse travel since the press to units.
		/// </summary>
		protected override void interrupt(int deltaTime)
		{
			base.interrupt(deltaTime);

			int region = GetHoverRegion;

			switch (this.value)
			{
				case 1:
					if (region == 1)
					{
						top -= inc;
						bottom -= inc;
					}
					break;

				case 2:
					if (region == 2)
					{
						top += inc;
						bottom += inc;
					}
					break;

				case 3:
					int extent = this.bottom - this.top;
					// Offset from the press position, not from the previous tick, so rounding
					// errors do not pile up while dragging.
					top = clickedAt + (int)Math.Round((Input.MouseYPosition - clickedY) * pixels2Units);
					bottom = top + extent;
					break;
			}

			if (value!=0)
			{
				calcThumb();

				// vsbChanged is sent only when the position really moves. Holding an arrow at the
				// end of the range stays quiet.
				if (top != lastTop)
				{
					EchoMessage("vsbChanged", top.ToString());
					lastTop = top;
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
			gl.RectangleFill(x1, y2 - 32, x2, y2 - 17);
			gl.Ink = 0xFFFFFFFF;
			gl.Stamp(cx - 8, y2 - 32, sandbox.GetResourceImage("ArrowUp"), false);

			gl.DepthLink(thisId, 1);
			gl.GhostRectangle(x1, y2 - 32, x2, y2 - 17);

			gl.Ink = value==2 ? CLICKED : (IsHoverOnly && region==2 ? BRIGHT : GRAY);
			gl.RectangleFill(x1, y2 - 15, x2, y2);
			gl.Ink = 0xFFFFFFFF;
			gl.Stamp(cx - 8, y2 - 15, sandbox.GetResourceImage("ArrowDown"), false);

			gl.DepthLink(thisId, 2);
			gl.GhostRectangle(x1, y2 - 15, x2, y2);

			// The thumb's top edge in pixels, from its unit offset past min. The 15 extra pixels
			// keep the thumb grabbable at size 0.
			int top2 = y1 + (int)Math.Round((top - min) * units2Pixels);
			int bottom2 = top2 + size + 15;

			gl.Ink = value == 3 ? CLICKED : (IsHoverOnly && region==3 ? BRIGHT : GRAY);

			gl.DepthLink(thisId, 3);
			gl.RectangleFill(x1, top2, x2, bottom2);
		}

		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(aThumbColor);
			aThumbColor = null;
			base.shutdown();
		}
	}
}
