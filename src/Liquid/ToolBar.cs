/*
 * Builds a horizontal strip of image buttons, plasma blocks, separators and text boxes, drawn left
 * to right, each item taking its Width in pixels. Every add method appends an Item, adds its width
 * to a running total used for alignment, and returns its list index, which the enable, disable,
 * set and remove methods take. While drawing, items tie their area to their region number with
 * DepthLink, and onClicked looks a clicked region up to send the item's message. Button images and
 * text fonts get an ObjectPool.Copy call when added and are freed in RemoveItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrivoZo.Exec;
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
	// ToolBar class

	public class ToolBar : GraphicElement
	{
		/// <summary>
		/// Width of a separator item in pixels.
		/// </summary>
		protected const int GAP = 4;

		/// <summary>
		/// width is the running sum of item widths, kept by every add, RemoveItem and SetButton,
		/// and used for alignment. A nonzero minWidth sets the smallest white background drawn.
		/// </summary>
		protected int width, minWidth, height;
		protected HorizontalAlignment horizontalAlignment;
		protected List<Item> items;

		// Class interface

		public List<Item> Items
		{
			get { return items; }
		}

		public ToolBar(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "ToolBar";
		}

		/// <summary>
		/// Returns the tag of the first item with this region, or its ToString when the tag is
		/// empty. Regions of 0 or below, and unmatched ones, give "ToolBar".
		/// </summary>
		public string Inspect(int region)
		{
			var result = "ToolBar";

			if (region > 0)
			{
				foreach (var i in items)
				{
					if (region == i.Region)
					{
						if (i.Tag != "")
						{
							return i.Tag;
						}

						return i.ToString();
					}
				}
			}

			return result;
		}

		public void Constructor(int minWidth, int height
			, HorizontalAlignment horizontalAlignment)
		{
			Constructor();
			this.minWidth = minWidth;
			this.height = height;
			this.horizontalAlignment = horizontalAlignment;
			width = 0;
			items = new List<Item>();
		}

		/// <summary>
		/// Returns the first item with the region, or null. Text items and separators take their
		/// list index at add time as region, so they can share a number with a caller-chosen button
		/// region.
		/// </summary>
		private Item find(int region)
		{
			return items.Where(x => x.Region == region).FirstOrDefault();
		}

		/// <summary>
		/// Button width is the image width plus 8, giving 4 pixels on each side, so a 16-pixel icon
		/// takes 24. Only buttons carry a MessageType, so only they can send a message when
		/// clicked.
		/// </summary>
		public int AddButton(string key, int region, string tag = "",
			Object firstResponder = null, string messageType = "")
		{
			var image = sandbox.GetResourceImage(key);
			sandbox.ObjectPool.Copy(image);

			var i = new Item
			{
				Enabled = true,
				Type = ToolBarType.Button,
				Width = image.Width + 8,
				Background = 0U,
				Button = image,
				Region = region,
				FirstResponder = firstResponder,
				MessageType = messageType,
				Font = null,
				Text = key,
				Tag = tag
			};

			items.Add(i);
			width += i.Width;
			return items.Count - 1;
		}

		public int AddPlasma(int region, string tag = "")
		{
			var i = new Item
			{
				Enabled = true,
				Type = ToolBarType.Plasma,
				Width = 28,
				Background = 0U,
				Button = null,
				Region = region,
				FirstResponder = null,
				MessageType = "",
				Font = null,
				Text = "",
				Tag = tag
			};

			items.Add(i);
			width += i.Width;
			return items.Count - 1;
		}

		public int AddSeparator()
		{
			var i = new Item
			{
				Enabled = true,
				Type = ToolBarType.Separator,
				Width = GAP,
				Background = 0U,
				Button = null,
				Region = items.Count,
				FirstResponder = null,
				MessageType = "",
				Font = null,
				Text = "",
				Tag = "Separator"
			};

			items.Add(i);
			width += i.Width;
			return items.Count - 1;
		}

		/// <summary>
		/// The width parameter shadows the field, so the running total is updated through
		/// this.width.
		/// </summary>
		public int AddText(Font font, string text, int width, string tag = "",
			uint background = 0xFFE0E0E0)
		{
			sandbox.ObjectPool.Copy(font);

			var i = new Item
			{
				Enabled = true,
				Type = ToolBarType.Text,
				Width = width,
				Background = background,
				Button = null,
				Region = items.Count,
				FirstResponder = null,
				MessageType = "",
				Font = font,
				Text = text,
				Tag = tag
			};

			items.Add(i);
			this.width += i.Width;
			return items.Count - 1;
		}

		/// <summary>
		/// Removes from the front until empty, so each item's pooled resources are freed and width
		/// returns to 0.
		/// </summary>
		public void ClearItems()
		{
			while (items.Count != 0)
			{
				RemoveItem(0);
			}
		}

		public void DisableItem(int index)
		{
			items[index].Enabled = false;
		}

		public void DisableAll()
		{
			for (var i = 0; i < items.Count; ++i)
			{
				items[i].Enabled = false;
			}
		}

		public void EnableItem(int index)
		{
			items[index].Enabled = true;
		}

		public void EnableAll()
		{
			for (var i = 0; i < items.Count; ++i)
			{
				items[i].Enabled = true;
			}
		}

		/// <summary>
		/// Later items shift down one index, so indices returned earlier by the add methods stop
		/// matching; regions are unchanged.
		/// </summary>
		public void RemoveItem(int index)
		{
			var i = items[index];
			width -= i.Width;
			sandbox.ObjectPool.Free(i.Button);
			i.Button = null;
			sandbox.ObjectPool.Free(i.Font);
			i.Font = null;
			items.RemoveAt(index);
		}

		public void SetButton(int index, string key, string tag = "")
		{
			var i = items[index];
			sandbox.ObjectPool.Free(i.Button);
			i.Button = null;

			var image = sandbox.GetResourceImage(key);
			sandbox.ObjectPool.Copy(image);

			// SetButton replaces Width and adjusts the running toolbar width by the difference.
			width -= i.Width;
			i.Width = image.Width + 8;
			width += i.Width;
			i.Button = image;
			i.Tag = tag;
			items[index] = i;
		}

		public void SetText(int index, string text)
		{
			var i = items[index];
			i.Text = text;
			items[index] = i;
		}

		// Protected interface

		override public void onClicked(Object from, Object to, int region)
		{
			// Disabled items and items without a message type ignore the click. With no first
			// responder, the message goes to the toolbar itself.
			var item = find(region);
			if (item != null && item.Enabled && item.MessageType != "")
			{
				var receiver = item.FirstResponder;
				if (receiver == null)
				{
					receiver = this;
				}

				SendMessage(receiver, item.MessageType, "");
			}
		}

		override protected void render(Ortho gl)
		{
			int x = 0;

			// Alignment moves the start left of the origin: a 100-pixel toolbar starts at -50 when
			// centred and at -100 when right-aligned.
			switch (horizontalAlignment)
			{
			case HorizontalAlignment.Center:
				x -= width / 2;
				break;

			case HorizontalAlignment.Right:
				x -= width;
				break;
			}

			if (minWidth != 0)
			{
				var w2 = width < minWidth ? minWidth : width;
				var x0 = x;
				var x1 = x0 + w2 - 1;
				gl.Ink = System.Drawing.Color.White.ToUInt();
				// The background height comes from Program.ToolBarHeight, not from this toolbar's
				// height.
				gl.RectangleFill(x0, 0, x1, Program.ToolBarHeight - 1);
			}

			foreach (var item in items)
			{
				int w = item.Width;

				switch (item.Type)
				{
				case ToolBarType.Plasma:
					renderPlasma(gl, item.Enabled, x, w, height, item.Region);
					break;

				case ToolBarType.Button:
					renderButton(gl, item.Enabled, x, w, height, item.Background, item.Region, item.Button);
					break;

				case ToolBarType.Text:
					renderText(gl, item.Enabled, x, w, height, item.Background, item.Region, item.Font, item.Text);
					break;

				case ToolBarType.Separator:
					renderSeparator(gl, item.Enabled, x, w, height, item.Region);
					break;
				}

				x += w;
			}
		}

		private void renderButton(Ortho gl, bool enabled, int x, int w, int h
			, uint background, int region, Image button)
		{
			bool dashboard = Program.RenderEngine.IsDashboardActive;
			int x1 = x + w;
			// Centres the icon vertically: a 16-pixel icon in a 32-pixel bar starts at 8.
			int yb = (h - button.Height) / 2;

			if (background != 0)
			{
				gl.Ink = background;
				gl.RectangleFill(x + 2, 3, x + w - 2, h - 5);
			}

			var color = (enabled ? System.Drawing.Color.Black : System.Drawing.Color.Gray).ToUInt();

			// Hover highlighting applies only to enabled buttons, while the dashboard is inactive
			// and the hover region is this item's.
			if (enabled && !dashboard && IsHoverOnly && GetHoverRegion == region)
			{
				color = Sprockets.Color.Negative(Sprockets.Color.Plasma);
			}

			gl.Ink = color;
			gl.Stamp(x + 4, yb, button, false);
			// DepthLink ties the ghost rectangle to this element and the item's region, then is
			// reset to 0 for later drawing.
			gl.DepthLink(thisId, region);
			gl.GhostRectangle(x, 1, x1 - 1, h - 3);
			gl.DepthLink(thisId, 0);
		}

		private void renderPlasma(Ortho gl, bool enabled, int x, int w, int h, int region)
		{
			int x1 = x + w;
			gl.Ink = BrivoZo.Sprockets.Color.Plasma;
			gl.RectangleFill(x + 6, 9, x1 - 8, h - 9);
			gl.Frame(x + 7, 9, x1 - 8, h - 9, Sprockets.Color.Plasma, 1);
			gl.Ink = System.Drawing.Color.Black.ToUInt();
			gl.Rectangle(x + 6, 8, x1 - 7, h - 8);
			gl.DepthLink(thisId, region);
			gl.GhostRectangle(x, 1, x1 - 1, h - 3);
			gl.DepthLink(thisId, 0);
		}

		private void renderSeparator(Ortho gl, bool enabled, int x, int w, int h, int region)
		{
			// Separators draw a single grey line and set no depth link.
			gl.Ink = System.Drawing.Color.FromArgb(208, 208, 208).ToUInt();
			gl.Line(x + 2, 0, x + 2, h - 2);
		}

		private void renderText(Ortho gl, bool enabled, int x, int w, int h
			, uint background, int region, Font font, string text)
		{
			int x1 = x + w;
			int yc = h / 2;
			gl.SetFont(font);
			gl.Ink = background;
			gl.RectangleFill(x + 2, 3, x + w - 2, h - 5);
			// Text is trimmed to the box width minus 4, then printed centred in the item.
			text = font.TrimEnd(text, w - 4);
			gl.Ink = System.Drawing.Color.Black.ToUInt();
			gl.Print(x + w / 2, yc, text, HorizontalAlignment.Center, VerticalAlignment.Center);
			gl.Ink = System.Drawing.Color.FromArgb(208, 208, 208).ToUInt();
			gl.Rectangle(x + 2, 3, x + w - 2, h - 5);
			gl.DepthLink(thisId, region);
			gl.GhostRectangle(x + 1, 1, x1 - 1, h - 3);
			gl.DepthLink(thisId, 0);
		}

		override protected void shutdown()
		{
			// ClearItems runs first, so pooled images and fonts are freed before the list is
			// dropped.
			ClearItems();
			items = null;
			base.shutdown();
		}

		// ToolBar.Item class

		public class Item
		{
			public bool Enabled;
			public ToolBarType Type;
			public int Width;
			public uint Background;
			public Image Button;
			public int Region;
			public Object FirstResponder;
			public string MessageType;
			public Font Font;
			public string Text;
			public string Tag;

			/// <summary>
			/// Describes the item for Inspect when it has no tag; for buttons, Text holds the
			/// resource key.
			/// </summary>
			public override string ToString()
			{
				switch (Type)
				{
				case ToolBarType.Plasma:
					return "Plasma";
				case ToolBarType.Button:
					return "Button \"" + Text + "\"";
				case ToolBarType.Text:
					return "Text \"" + Text + "\"";
				case ToolBarType.Separator:
					return "Separator";
				}

				return "Empty";
			}
		}
	}
}
