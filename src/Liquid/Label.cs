/*
 * Draws a single caption inside the control, aligned left, center or right. Every Constructor
 * overload funnels into the width/height/caption overload, where -1 means to size from the font
 * and the caption. The setters clear inSync so that the change is picked up.
 */
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class Label : Control
	{
		protected string caption;
		protected HorizontalAlignment textHorizontalAlignment;
		protected VerticalAlignment textVerticalAlignment;

		public string Caption { get { return caption; } }

		public Label(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "Label";
		}

		public void Constructor(string caption, Font font = null)
		{
			Constructor(-1, -1, caption, font);
		}

		public void Constructor(int width, int height, Font font = null)
		{
			Constructor(width, height, "", font);
		}

		/// <summary>
		/// Defaults to the regular 15-point Sans font. A width or height of -1 is measured from the
		/// caption or the font, and a zero result becomes 1, so an empty caption still gives a 1 px
		/// wide control.
		/// </summary>
		public void Constructor(int width, int height, string caption, Font font = null)
		{
			if (font == null)
			{
				font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			}

			if (width == -1)
			{
				width = font.GetWidth(caption);

				if (width == 0)
				{
					width = 1;
				}
			}

			if (height == -1)
			{
				height = font.GetFullHeight();

				if (height == 0)
				{
					height = 1;
				}
			}

			base.Constructor(width, height, font);

			this.caption = caption;
			textHorizontalAlignment = HorizontalAlignment.Center;
			textVerticalAlignment = VerticalAlignment.Center;
		}

		public virtual void HAlignText(HorizontalAlignment horizontalAlignment)
		{
			textHorizontalAlignment = horizontalAlignment;
			inSync = false;
		}

		public void SetCaption(string caption)
		{
			this.caption = caption;
			inSync = false;
		}

		public virtual void VAlignText(VerticalAlignment verticalAlignment)
		{
			textVerticalAlignment = verticalAlignment;
			inSync = false;
		}

		protected override void render(Ortho gl)
		{
			base.render(gl);

			uint color = aForegroundColor.CastToColor();

			gl.SetFont(an);
			int textWidth = an.GetWidth(caption);
			int textHeight = an.GetHeight();
			// Centers the text vertically; e.g. cy 50 with a text height of 16 gives textY 42,
			// which is printed at 43 from the top.
			int textY = cy - textHeight / 2;

			// The Left and Right cases leave a 1 px margin from the edge, and Center offsets by
			// half the measured width.
			switch (textHorizontalAlignment)
			{
				case HorizontalAlignment.Left:
					gl.Ink = color;
					gl.Print(x1 + 1, textY + 1, caption,
						HorizontalAlignment.Left, VerticalAlignment.Top);
					break;

				case HorizontalAlignment.Center:
					gl.Ink = color;
					gl.Print(cx - textWidth / 2, textY + 1, caption,
						HorizontalAlignment.Left, VerticalAlignment.Top);
					break;

				case HorizontalAlignment.Right:
					gl.Ink = color;
					gl.Print(x2 - 1 - textWidth, textY + 1, caption,
						HorizontalAlignment.Left, VerticalAlignment.Top);
					break;
			}
		}

		protected override void shutdown()
		{
			base.shutdown();
		}
	}
}
