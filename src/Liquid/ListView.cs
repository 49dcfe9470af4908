/*
 * Keeps an ordered list of captioned rows, each with an optional icon tile, and draws them as a
 * scrollable, selectable column. Rows get integer ids from a counter, and ids freed by Remove are
 * handed out again first. Add, Insert, Remove, ShowIcons and HideIcons change the list and then
 * re-measure the document through calcScrollBars, using GetWidth and GetHeight, and clear inSync.
 * Drawing, through refreshDisplayList or render, tags each visible row with a region number. The
 * mouse handlers map that number back to a row and broadcast the row's id.
 */
using System;
using System.Collections.Generic;
using BrivoZo.Exec;
using Math = System.Math;

namespace BrivoZo.Liquid
{
	public class ListView : View
	{
		/// <summary>
		/// Used twice per row on each axis: half above and half below the text band vertically, and
		/// once on the left and right horizontally.
		/// </summary>
		public const int PAD = 8;	// in pixels

		/// <summary>
		/// Last id taken from the counter; it starts at 0 after Clear, so issued ids start at 1 and
		/// 0 can mark "no item".
		/// </summary>
		protected int uniqueId;
		/// <summary>
		/// Ids released by Remove, reused last-in-first-out before the counter advances.
		/// </summary>
		protected Stack<int> freeIds;

		/// <summary>
		/// One row: its id, icon tile index (-1 for none), caption, and the hit region assigned by
		/// the last drawing pass.
		/// </summary>
		public class ListItem
		{
			private int itemId;
			public int ItemId
			{
				get { return itemId; }
				set { itemId = value; }

			}
			private int icon;
			public int Icon
			{
				get { return icon; }
				set { icon = value; }

			}
			private String caption;
			public String Caption
			{
				get { return caption; }
				set { caption = value; }
			}

			/// <summary>
			/// Set to index + 1 for rows drawn in the last pass and to 0 by resetRegions, so 0
			/// means the row is not hit-testable.
			/// </summary>
			private int region;
			public int Region
			{
				get { return region; }
				set { region = value; }
			}
		}

		protected List<ListItem> listItems;
		public List<ListItem> ListItems
		{
			get { return listItems; }
		}

		protected ListItem selected;
		public ListItem Selected
		{
			get { return selected; }
		}

		/// <summary>
		/// When true, each add, insert and remove re-measures the document straight away.
		/// </summary>
		protected bool calc;

		protected bool showIcons;
		protected int fontWidthInPixels, fontHeightInPixels;

		public ListView(Sandbox sandbox, int id)
			: base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return String.Format("ListView (Size: {0}x{1})", documentWidth, documentHeight);
		}

		/// <summary>
		/// freeIds must exist before Clear, since Clear empties it; Clear also measures the empty
		/// list once, before the font sizes below are stored.
		/// </summary>
		public void Constructor(int width, int height, Font font = null)
		{
			base.Constructor(width, height, 0, 0, font);

			UseDisplayList();	// use a display list

			freeIds = new Stack<int>();
			Clear();

			calc = true;

			showIcons = false;
			fontWidthInPixels = an.GetWidth(72);
			fontHeightInPixels = an.Ascender + an.Descender;

			SetForegroundColor(0xFF000000);

			acceptDoubleClick = true;

			RegisterEvent("listViewSelected");
			RegisterEvent("listViewClicked");
			RegisterEvent("listViewDoubleClicked");
		}

		/// <summary>
		/// A visible scroll bar takes 17 pixels off the view on the other axis, and a status bar
		/// takes STATUSBAR pixels off the height; the document size comes from GetWidth and
		/// GetHeight.
		/// </summary>
		protected override void calcScrollBars()
		{
			viewWidth = width;
			viewHeight = height;

			if (hasHSB) viewHeight -= 17;
			if (hasVSB) viewWidth -= 17;

			if (hasStatusBar) viewHeight -= STATUSBAR;

			documentWidth = GetWidth();

			hsbLeft = xOffset;
			hsbRight = xOffset + viewWidth - 1;

			documentHeight = GetHeight();

			vsbTop = yOffset;
			vsbBottom = yOffset + viewHeight - 1;

			updateScrollBars();
		}

		/// <summary>
		/// Each row is fontHeightInPixels + PAD tall; with a 14-pixel font and 10 rows this gives
		/// (14 + 8) * 10 = 220.
		/// </summary>
		public virtual int GetHeight()
		{
			if (listItems == null)
				return 0;

			// font height + pad
			return (fontHeightInPixels + PAD) * listItems.Count;
		}

		/// <summary>
		/// Widest row wins; for example, a 100-pixel caption with icons shown measures 8 + 24 + 100
		/// + 8 = 140. An empty list gives 0.
		/// </summary>
		public virtual int GetWidth()
		{
			if (listItems == null)
				return 0;

			int maxWidth = 0;

			// Icons take 24 pixels horizontally, matching the caption offset used when drawing.
			int iconHeight = showIcons ? 24 : 0;

			foreach (ListItem listItem in listItems)
			{
				String caption = listItem.Caption;

				int capWidth = an.GetWidth(caption);

				// pad + symbol + caption + pad
				int width = PAD + iconHeight + capWidth + PAD;

				if (width > maxWidth)
					maxWidth = width;
			}

			return maxWidth;
		}

		protected int getNextUniqueId()
		{
			return freeIds.Count == 0 ? ++uniqueId : freeIds.Pop();
		}

		/// <summary>
		/// Appends at the end and returns the new id.
		/// </summary>
		private int add(ListItem listItem)
		{
			int itemId = getNextUniqueId();
			listItem.ItemId = itemId;

			listItems.Add(listItem);

			if (calc)
				calcScrollBars();

			inSync = false;
			return itemId;
		}

		public int Add(String caption)
		{
			// -1 marks a row without an icon; drawing skips the tile for it.
			ListItem listItem = new ListItem { Icon = -1, Caption = caption };
			return add(listItem);
		}

		public int Add(int icon, String caption)
		{
			ListItem listItem = new ListItem { Icon = icon, Caption = caption };
			return add(listItem);
		}

		/// <summary>
		/// Resets the id counter and drops the selection without broadcasting listViewSelected.
		/// </summary>
		public void Clear()
		{
			uniqueId = 0;
			freeIds.Clear();

			listItems = new List<ListItem>();
			selected = null;

			calcScrollBars();

			inSync = false;
		}

		/// <summary>
		/// Linear scan by region; returns null for rows not drawn in the last pass.
		/// </summary>
		protected ListItem findRegion(int region)
		{
			for (int i = 0; i < listItems.Count; i++)
			{
				ListItem listItem = listItems[i];

				if (listItem.Region == region)
				{
					return listItem;
				}
			}

			return null;
		}

		public ListItem FindUsing(int itemId)
		{
			for (int i = 0; i < listItems.Count; i++)
			{
				ListItem listItem = listItems[i];

				if (listItem.ItemId == itemId)
				{
					return listItem;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns the zero-based position, or -1 when no row has that id.
		/// </summary>
		public int GetIndex(int itemId)
		{
			for (int i = 0; i < listItems.Count; i++)
			{
				if (listItems[i].ItemId == itemId)
				{
					return i;
				}
			}

			return -1;
		}

		public String GetItems()
		{
			String items = "";

			for (int i = 0; i < listItems.Count; i++)
			{
				ListItem listItem = listItems[i];
				items += listItem.Caption + ",";
			}

			// Removes the trailing separator, so an empty list yields an empty string.
			items = items.TrimEnd(new char[] { ',' });

			return items;
		}

		/// <summary>
		/// Returns the selected row's id, or 0 when nothing is selected; a selection that is no
		/// longer in the list also yields 0.
		/// </summary>
		public int GetSelected()
		{
			for (int i = 0; i < listItems.Count; i++)
			{
				ListItem listItem = listItems[i];

				if (listItem == selected)
				{
					return listItem.ItemId;
				}
			}

			return 0;
		}

		public void HideIcons()
		{
			showIcons = false;
			calcScrollBars();

			inSync = false;
		}

		/// <summary>
		/// Places the new row at the found index, so it appears before the row with that id. On a
		/// missing id it returns 0, which is never an issued id.
		/// </summary>
		private int insert(int itemId, ListItem listItem)
		{
			int index = GetIndex(itemId);

			if (index == -1)
			{
				RaiseError(ErrorCode.ItemNotFound, itemId.ToString());
				return 0;
			}

			int newItemId = getNextUniqueId();
			listItem.ItemId = newItemId;

			listItems.Insert(index, listItem);

			if (calc)
				calcScrollBars();

			inSync = false;
			return newItemId;
		}

		public int Insert(int itemId, String caption)
		{
			ListItem listItem = new ListItem { Icon = -1, Caption = caption };
			return insert(itemId, listItem);
		}

		public int Insert(int itemId, int icon, String caption)
		{
			ListItem listItem = new ListItem { Icon = icon, Caption = caption };
			return insert(itemId, listItem);
		}

		/// <summary>
		/// The removed id goes back on freeIds. For example, removing id 2 from ids 1, 2 and 3
		/// makes the next Add return 2 rather than 4.
		/// </summary>
		public void Remove(int itemId)
		{
			int i = GetIndex(itemId);

			if (i == -1)
			{
				RaiseError(ErrorCode.ItemNotFound, "");
				return;
			}

			ListItem listItem = listItems[i];
			listItems.RemoveAt(i);

			freeIds.Push(itemId);

			// Removing the selected row clears the selection and broadcasts listViewSelected with
			// an empty id.
			if (selected == listItem)
			{
				selected = null;
				BroadcastEvent("listViewSelected", "");
			}

			if (calc)
				calcScrollBars();

			inSync = false;
		}

		/// <summary>
		/// Index is one-based, so valid values run from 1 to the row count. No event is broadcast
		/// here, unlike a mouse selection.
		/// </summary>
		public void Select(int index)
		{
			if (index < 1 || index > listItems.Count)
			{
				RaiseError(ErrorCode.IllegalQuantity, "");
				return;
			}

			selected = listItems[index - 1];

			inSync = false;
		}

		public void ShowIcons()
		{
			showIcons = true;
			calcScrollBars();

			inSync = false;
		}

		/// <summary>
		/// Events addressed to this view select the row under the pointer and broadcast its id.
		/// Region 0 or an unknown region leaves the selection unchanged but still marks the view
		/// out of sync. Other targets go to the base class.
		/// </summary>
		public override void onMouseDown(Object from, Object to, int region)
		{
			if (to == this)
			{
				if (region != 0)
				{
					ListItem listItem = findRegion(region);

					if (listItem != null)
					{
						selected = listItem;
						BroadcastEvent("listViewSelected", listItem.ItemId.ToString());
					}
				}

				inSync = false;
			}
			else
				base.onMouseDown(from, to, region);
		}

		/// <summary>
		/// Same region lookup as onMouseDown, but it broadcasts listViewClicked and does not change
		/// the selection.
		/// </summary>
		public override void onClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
				if (region != 0)
				{
					ListItem listItem = findRegion(region);

					if (listItem != null)
					{
						BroadcastEvent("listViewClicked", listItem.ItemId.ToString());
					}
				}

				inSync = false;
			}
			else
				base.onClicked(from, to, region);
		}

		public override void onDoubleClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
				if (region != 0)
				{
					ListItem listItem = findRegion(region);

					if (listItem != null)
					{
						BroadcastEvent("listViewDoubleClicked", listItem.ItemId.ToString());
					}
				}

				inSync = false;
			}
			else
				base.onDoubleClicked(from, to, region);
		}

		/// <summary>
		/// Scrolls five rows per wheel step; a delta of 1 with a 14-pixel font moves yOffset up 70
		/// pixels. The offset is clamped only at 0 here.
		/// </summary>
		public override void onMouseWheel(Object from, Object to, int delta)
		{
			if (to == this)
			{
				yOffset -= delta * 5 * fontHeightInPixels;

				if (yOffset < 0) yOffset = 0;

				calcScrollBars();

				return;
			}

			base.onMouseWheel(from, to, delta);
		}

		/// <summary>
		/// Rebuilds the display list from the current offsets, reassigning regions so that only
		/// rows drawn now can be hit.
		/// </summary>
		protected override void refreshDisplayList()
		{
			DisplayList dl = displayList;

			dl.Clear();
			resetRegions();

			dl.SetFont(an);

			dl.SetTileset(sandbox.GetResourceTileset("Icons"));

			uint foregroundColor = GetAttribute("foreground-color").CastToColor();

			int originX = -xOffset;
			int originY = -yOffset;

			if (originY >= viewHeight)	// click above list
				return;

			// Row highlight and hit rectangles span at least the full view width, even when
			// captions are narrower.
			int maxWidth = Math.Max(viewWidth, documentWidth);

			int i = 0;

			// Skips rows by advancing originY one row pitch at a time until a row's bottom edge
			// reaches y1; i then indexes the first row to draw.
			while (i < listItems.Count)
			{
				if (originY + (PAD / 2 + fontHeightInPixels - 1 + PAD / 2) >= y1)		// find list item on screen
				{
					break;
				}

				originY = originY + (fontHeightInPixels + PAD);
				i++;
			}

			while (i < listItems.Count)
			{
				ListItem listItem = listItems[i];

				// compute
				int X1 = originX;
				int Y1 = originY + PAD / 2;
				int X2 = originX + maxWidth - 1;
				int Y2 = originY + PAD / 2 + fontHeightInPixels - 1;

				String caption = listItem.Caption;

				// The selected row gets a filled band covering its whole pitch, including the
				// padding above and below the text.
				if (selected == listItem)
				{
					dl.Ink = 0x55C46830;
					dl.RectangleFill(X1, Y1 - PAD / 2, X2, Y2 + PAD / 2);
				}

				// ascender should be cap height + descender of digits (which are not underlined)
				int ascender = an.Ascender;
				int descender = originY + an.Descender + 1;

				dl.Ink = foregroundColor;

				if (!showIcons)
				{
					dl.Print(X1 + PAD, descender + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
				}
				else
				{
					int symbol = listItem.Icon;
					// With icons shown, the caption is shifted 24 pixels right whether or not this
					// row has a tile.
					if (symbol != -1)
						dl.Tile(X1, descender - 12, symbol);

					dl.Print(X1 + PAD + 24, descender + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
				}

				// Links this view's id with region i + 1 and lays an invisible rectangle over the
				// row; the same number is stored in Region so findRegion can map a hit back to the
				// row.
				dl.DepthLink(thisId, i + 1);
				dl.GhostRectangle(X1, Y1 - PAD / 2, X2, Y2 + PAD / 2);
				listItem.Region = i + 1;

				// next
				if ((originY = originY + (fontHeightInPixels + PAD)) >= viewHeight)
				{
					// Drawing stops once the next row would start at or below the view height.
					break;
				}

				i++;
			}

			dl.Compile();	// draw
		}

		private void resetRegions()
		{
			for (int i = 0; i < listItems.Count; i++)
			{
				listItems[i].Region = 0;
			}
		}

		/// <summary>
		/// Only the RealTime render component draws here, repeating the display-list layout
		/// directly onto gl; other components return after the base render.
		/// </summary>
		protected override void render(Ortho gl)
		{
			base.render(gl);

			// view not viewport
			// because it handles region events
			if (renderComponent != BrivoZo.Liquid.RenderComponent.RealTime)
				return;

			resetRegions();

			gl.SetFont(an);

			gl.SetTileset(sandbox.GetResourceTileset("Icons"));

			uint foregroundColor = GetAttribute("foreground-color").CastToColor();

			int originX = -xOffset;
			int originY = -yOffset;

			if (originY >= viewHeight)	// click above list
				return;

			int maxWidth = Math.Max(viewWidth, documentWidth);

			int i = 0;

			while (i < listItems.Count)
			{
				if (originY + (PAD / 2 + fontHeightInPixels - 1 + PAD / 2) >= y1)		// find list item on screen
				{
					break;
				}

				originY = originY + (fontHeightInPixels + PAD);
				i++;
			}

			while (i < listItems.Count)
			{
				ListItem listItem = listItems[i];

				// compute
				int X1 = originX;
				int Y1 = originY + PAD / 2;
				int X2 = originX + maxWidth - 1;
				int Y2 = originY + PAD / 2 + fontHeightInPixels - 1;

				String caption = listItem.Caption;

				if (selected == listItem)
				{
					gl.Ink = 0x55C46830;
					gl.RectangleFill(X1, Y1 - PAD / 2, X2, Y2 + PAD / 2);
				}

				// ascender should be cap height + descender of digits (which are not underlined)
				int ascender = an.Ascender;
				int descender = originY + an.Descender + 1;

				gl.Ink = foregroundColor;

				if (!showIcons)
				{
					gl.Print(X1 + PAD, descender + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
				}
				else
				{
					int symbol = listItem.Icon;
					if (symbol != -1)
						gl.Tile(X1, descender - 12, symbol);

					gl.Print(X1 + PAD + 24, descender + PAD / 2, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
				}

				gl.DepthLink(thisId, i + 1);
				gl.GhostRectangle(X1, Y1 - PAD / 2, X2, Y2 + PAD / 2);
				listItem.Region = i + 1;

				// next
				if ((originY = originY + (fontHeightInPixels + PAD)) >= viewHeight)
				{
					break;
				}

				i++;
			}
		}

		/// <summary>
		/// Drops the list, selection and free-id stack before the base shutdown; the view is not
		/// usable afterwards.
		/// </summary>
		protected override void shutdown()
		{
			freeIds = null;
			listItems = null;
			selected = null;

			base.shutdown();
		}
	}
}
