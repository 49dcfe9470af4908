/*
 * Shows an image with a caption beneath it, highlights itself by focus and hover state, and can
 * optionally be dragged with the mouse. Constructor takes a pool copy of the image and sizes the
 * control 16 px wider and 32 px taller than the image; shutdown frees that copy. When draggable is
 * set, a mouse press records the start position and mouse point, interrupt moves the control by
 * the mouse delta on every tick while moving is set, and a release ends the drag. Along the way
 * the control echoes "drag", "drop", "clicked" and "doubleClicked".
 */
using System;

using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
	public class Icon : Control
	{
		byte ICON_HIGHLIGHT = 0xFF;

		protected Image image;
		protected string caption;
		/// <summary>
		/// Scale factors for the image in render, both set to 1; interrupt declares locals with the
		/// same names that hide them.
		/// </summary>
		protected float dx;
		protected float dy;

		protected bool draggable;
		protected bool selectable;
		protected bool moving;

		/// <summary>
		/// X and Y hold the control position, and clickedX and clickedY the mouse position, at the
		/// moment the drag starts.
		/// </summary>
		protected int X;
		protected int Y;
		protected int clickedX;
		protected int clickedY;

		public string Caption { get { return caption; } }
		public bool Draggable { get { return draggable; } set { draggable = value; } }
		public bool Selectable { get { return selectable; } set { selectable = value; } }

		public Icon(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "Icon";
		}

		public void Constructor(Image image, string caption)
		{
			this.image = sandbox.ObjectPool.Copy(image) as Image;
			int width = image.Width;
			int height = image.Height;
			dx = 1;
			dy = 1;

			draggable = false;
			selectable = true;

			// The extra 16 px of width and 32 px of height leave a margin and a strip for the
			// caption below the image.
			Constructor(width+16, height+16+16, null);
			acceptDoubleClick = true;

			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			SetFont(font);
			this.caption = caption;
			SetForegroundColor(0xFFFFFFFF);
		}

		public void SetCaption(string caption)
		{
			this.caption = caption;
		}

		public override void onMouseDown(Object from, Object to, int region)
		{
			// A press on an icon that isn't draggable is ignored and not passed to base.
			if (to == this && draggable)
			{
				moving = true;
				X = GetAttribute("x-position").CastToInt();
				Y = GetAttribute("y-position").CastToInt();
				clickedX = Sprockets.Input.MouseXPosition;
				clickedY = Sprockets.Input.MouseYPosition;
				EchoMessage("drag", "");
			}
		}

		public override void onMouseUp(Object from, Object to, int region)
		{
			if (to == this && draggable)
			{
				moving = false;
				EchoMessage("drop", "");
			}
		}

		public override void onClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
				EchoMessage("clicked", "");
			}
		}
		public override void onDoubleClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
				EchoMessage("doubleClicked", "");
			}
		}

		protected override void prefresh()
		{
			// A selectable icon picks its highlight alpha: 128 for focus with hover, 85 for focus
			// alone, 35 for hover alone, otherwise a transparent border and background. These
			// colors are set before base.prefresh so they are applied on this pass.
			if (selectable)
			{
				if (HasFocus)
				{
					if (IsHoverOnly)
					{
						SetBorderColor(0xFF000000);
						SetBackgroundColor(Color.Cast(ICON_HIGHLIGHT, ICON_HIGHLIGHT, ICON_HIGHLIGHT, 128));
					}
					else
					{
						SetBorderColor(0xFF000000);
						SetBackgroundColor(Color.Cast(ICON_HIGHLIGHT, ICON_HIGHLIGHT, ICON_HIGHLIGHT, 85));
					}
				}
				else
				{
					if (IsHoverOnly)
					{
						SetBorderColor(0xFF000000);
						SetBackgroundColor(Color.Cast(ICON_HIGHLIGHT, ICON_HIGHLIGHT, ICON_HIGHLIGHT, 35));
					}
					else
					{
						SetBorderColor(0x00000000);
						SetBackgroundColor(0x00000000);
					}
				}
			}

			base.prefresh();
		}

		protected override void interrupt(int deltaTime)
		{
			base.interrupt(deltaTime);

			if (moving)
			{
				// Example: pressed at (100, 50) and now at (130, 45) gives Move(X + 30, Y - 5),
				// always measured from the press point.
				int dx = Sprockets.Input.MouseXPosition - clickedX;
				int dy = Sprockets.Input.MouseYPosition - clickedY;
				Move(X + dx, Y + dy);
			}
		}

		protected override void render(Ortho gl)
		{
			prefresh();

			uint color = aBorderColor.CastToColor();
			uint colorBG = aBackgroundColor.CastToColor();
			uint shadow = aForegroundColor.CastToColor();

			// Shifts drawing by the anchor fraction of the size; e.g. anchorX 0.5 with a width of
			// 64 gives -32.
			int offsetX = -(int)(width * anchorX);
			int offsetY = -(int)(height * anchorY);
			gl.PushMatrix();
			gl.Translate(offsetX, offsetY);

			gl.Ink = color;

			gl.Rectangle(x1 - 1, y1 - 1, x2 + 1, y2 + 1);

			gl.ClipBegin(x1, y1, x2, y2, colorBG, thisId);

			if (image != null)
			{
				gl.PushMatrix();
				gl.Translate(cx, cy - 12);
				gl.Scale(dx, dy);
				gl.Ink = 0xFFFFFFFF;
				gl.Stamp(0, 0, image, true);
				gl.PopMatrix();
			}

			int textWidth = an.GetWidth(caption);
			int textHeight = an.GetHeight();
			uint colorDarkShadow = Sprockets.Color.Darken(shadow, 0.8f);
			gl.SetFont(an);
			gl.Ink = colorDarkShadow;
			// The caption is printed first 1 px right and down in a darker shade, then again on
			// top in the foreground color, which gives it a drop shadow.
			gl.Print(cx - textWidth / 2 + 1, y2 - 24 + textHeight / 2 + 1 + 1,
				caption,
				HorizontalAlignment.Left, VerticalAlignment.Top);

			gl.Ink = shadow;
			gl.Print(cx - textWidth / 2, y2 - 24 + textHeight / 2 + 1,
				caption,
				HorizontalAlignment.Left, VerticalAlignment.Top);

			gl.ClipEnd();
			gl.PopMatrix();
		}

		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(image);
			image = null;
			base.shutdown();
		}
	}
}
