/*
 * Holds TabPage children under a 25-pixel header strip and shows only the active one. Add takes a
 * pool reference to a page and parents it, and Remove hides it, picks a neighbour to activate when
 * needed and frees the reference. Each tab i owns header region 2i+1 for its body and 2i+2 for its
 * close mark; -1 and -2 are scroll arrows that exist only when the tabs overflow. A press
 * activates on an odd region or starts scrolling on a negative one, a click on an even region
 * echoes "tabClose", and interrupt moves xOffset 8 px per tick and clamps it.
 */
using System;
using System.Collections.Generic;

using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
	public class TabControl : Control
	{
		public const int TAB_WIDTH = 150;
		public const int TAB_HEIGHT = 25;
		public const int TAB_GAP = 0;

		protected List<TabPage> tabPages;
		protected TabPage activeTab;
		/// <summary>
		/// Set to -1 whenever no tab is active.
		/// </summary>
		protected int activeTabIndex;

		/// <summary>
		/// xOffset is how many pixels the tab strip is scrolled left; scrollAction is 0, -1 or -2
		/// while an arrow is held.
		/// </summary>
		protected int xOffset;
		protected int scrollAction;

		public List<TabPage> TabPages { get { return tabPages; } }
		public TabPage ActiveTab { get { return activeTab; } }
		public string ActiveTabCaption { get { return activeTab.Caption; } }

		public TabControl(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "TabControl";
		}

		public void Constructor(int width, int height)
		{
			Constructor(width, height, null);
			SetBorderColor(0xFF000000);
			SetBackgroundColor(0xFFF0F0F0);

			tabPages = new List<TabPage>();

			activeTab = null;
			activeTabIndex = -1;

			xOffset = 0;
			scrollAction = 0;

			RegisterEvent("tabActive");
			RegisterEvent("tabInactive");
			RegisterEvent("tabAdd");
			RegisterEvent("tabRemove");
		}

		public void Activate(TabPage tabPage)
		{
			// Does nothing when the page is already active; otherwise the old page is hidden with
			// "tabInactive" before the new one is shown with "tabActive".
			if (activeTab != tabPage)
			{
				if (activeTab != null)
				{
					BroadcastEvent("tabInactive", $"{activeTab.ThisId}");
					activeTab.Hide();
				}

				activeTab = tabPage;
				activeTabIndex = tabPages.IndexOf(tabPage);
				tabPage.Show();
				BroadcastEvent("tabActive", $"{activeTab.ThisId}");
			}
		}

		public void Add(TabPage tabPage)
		{
			// Null and already adopted pages are rejected. The pool Copy is balanced by the Free
			// in Remove, and the page stays hidden at y 26, under the header, until it is
			// activated.
			if (tabPage == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			if (tabPage.IsAdopted)
			{
				RaiseError(ErrorCode.InUse, "");
				return;
			}

			sandbox.ObjectPool.Copy(tabPage);
			tabPage.SetParent(this);
			tabPage.Hide();
			tabPage.HAlign(HorizontalAlignment.Left);
			tabPage.VAlign(VerticalAlignment.Top);
			tabPage.Move(0, 26);

			tabPages.Add(tabPage);
			BroadcastEvent("tabAdd", $"{tabPage.ThisId}");
		}

		public void Clear()
		{
			// Always removes the first page, because each Remove shrinks the list.
			while (tabPages.Count != 0)
			{
				TabPage tab = tabPages[0];
				Remove(tab);
			}
		}

		public bool Contains(string caption)
		{
			for (int i=0; i<tabPages.Count; i++)
			{
				if (tabPages[i].Caption == caption)
				{
					return true;
				}
			}

			return false;
		}

		public TabPage LookupTabPage(string caption)
		{
			for (int i=0; i<tabPages.Count; i++)
			{
				TabPage tabPage = tabPages[i];

				if (tabPage.Caption == caption)
				{
					return tabPage;
				}
			}

			return null;
		}

		public void RemoveActiveTab()
		{
			Remove(activeTab);
		}

		/// <summary>
		/// A page not in the list returns silently. When the active page goes, the page that slides
		/// into its index becomes active, or the new last page if it was last; e.g. with A, B, C
		/// removing B activates C, and removing C activates B.
		/// </summary>
		public void Remove(TabPage tabPage)
		{
			if (tabPage == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			int oldIndex = tabPages.IndexOf(tabPage);
			if (oldIndex < 0)
			{
				return;
			}

			if (activeTab == tabPage)
			{
				BroadcastEvent("tabInactive", $"{activeTab.ThisId}");
			}

			tabPage.Hide();
			tabPages.Remove(tabPage);
			BroadcastEvent("tabRemove", $"{tabPage.ThisId}");

			int count = tabPages.Count;
			if (count == 0)
			{
				activeTab = null;
				activeTabIndex = -1;
			}
			else if (activeTab == tabPage)
			{
				if (oldIndex < count)
				{
					activeTab = tabPages[oldIndex];
					activeTabIndex = oldIndex;
				}
				else
				{
					activeTab = tabPages[count-1];
					activeTabIndex = tabPages.IndexOf(activeTab);
				}

				activeTab.Show();
				BroadcastEvent("tabActive", $"{activeTab.ThisId}");
			}

			sandbox.ObjectPool.Free(tabPage);
			tabPage = null;
		}

		public override void Resize(int width, int height)
		{
			base.Resize(width, height);

			for (int i=0; i<tabPages.Count; i++)
			{
				// Pages get the full width but lose TAB_HEIGHT for the header.
				tabPages[i].Resize(width, height-TAB_HEIGHT);
			}
		}

		public override void onMouseDown(Object from, Object to, int region)
		{
			if (to == this)
			{
				if (region > 0)
				{
					// Maps a region to its tab: regions 1 and 2 give tab 0, and 3 and 4 give tab
					// 1.
					int index = (region-1)/2;
					if (index>=0 && index<tabPages.Count)
					{
						TabPage tab = tabPages[index];

						if (Util.IsOdd(region))
						{
							Activate(tab);
						}
					}
				}
				else if (region < 0)
				{
					scrollAction = region;
				}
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
				scrollAction = 0;
			}
			else
			{
				base.onMouseUp(from, to, region);
			}
		}

		public override void onClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
				if (region > 0)
				{
					int index = (region-1)/2;
					if (index>=0 && index<tabPages.Count)
					{
						TabPage tab = tabPages[index];

						if (!Util.IsOdd(region))
						{
							// The close mark only echoes the page id; removal is left to whoever
							// handles "tabClose".
							EchoMessage("tabClose", $"{tab.ThisId}");
						}
					}
				}
			}
			else
			{
				base.onClicked(from, to, region);
			}
		}

		protected override void interrupt(int deltaTime)
		{
			base.interrupt(deltaTime);

			if (scrollAction == -1)
			{
				xOffset -= 8;
			}
			else if (scrollAction == -2)
			{
				xOffset += 8;
			}

			// Clamps the scroll offset; e.g. 4 tabs need 604 px, and a width of 400 leaves 400 -
			// 56 - 1 = 343, so xOffset is capped at 261.
			int neededWidth = (TAB_WIDTH+1)*tabPages.Count;
			int newOffset = Math.Max(neededWidth-(width-(28*2)-1), 0);

			if (xOffset < 0)
			{
				xOffset = 0;
			}
			else if (xOffset > newOffset)
			{
				xOffset = newOffset;
			}
		}

		protected override void render(Ortho gl)
		{
			base.render(gl);

			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold);
			gl.SetFont(font);

			int needed = (TAB_WIDTH+1)*tabPages.Count;
			// The arrows are drawn only when the tabs don't fit, and the clip then stops before
			// the 56 px arrow area.
			if (needed < width-1)
			{
				gl.ClipBegin(x1, y1, x2, y1+TAB_HEIGHT, 0xFFC0C0C0, thisId);
			}
			else
			{
				gl.Ink = 0xFFFFFFFF;
				gl.RectangleFill(x2-(28*2), y1, x2, y1+TAB_HEIGHT-1);
				Image img = sandbox.GetResourceImage("left");
				gl.Ink = IsHoverOnly && GetHoverRegion==-1 ?
					Color.Negative(Color.Plasma) : 0xFF000000;
				gl.Stamp(x2-(28*2)+4, y1+2, img, false);
				gl.DepthLink(thisId, -1);
				gl.GhostRectangle(x2-(28*2), y1+1, x2-(28*2)+28-1, y1+TAB_HEIGHT-1);

				img = sandbox.GetResourceImage("right");
				gl.Ink = IsHoverOnly && GetHoverRegion==-2 ?
					Color.Negative(Color.Plasma) : 0xFF000000;
				gl.Stamp(x2-(28*2)+28+4, y1+2, img, false);
				gl.DepthLink(thisId, -2);
				gl.GhostRectangle(x2-(28*2)+28, y1+1, x2-(28*2)+28+28-1, y1+TAB_HEIGHT-1);

				gl.Ink = 0xFF000000;
				gl.Line(x2-(28*2)-1, y1+1, x2-(28*2)-1, y1+TAB_HEIGHT-1);

				gl.ClipBegin(x1, y1, x2-(28*2)-1-1, y1+TAB_HEIGHT, 0xFFC0C0C0, thisId);
			}
			int startX = x1 - xOffset;

			for (int i=0; i<tabPages.Count; i++)
			{
				TabPage tab = tabPages[i];
				// The odd region number for this tab's body; queue + 1 is its close mark.
				int queue = i*2+1;

				gl.DepthLink(thisId, queue);

				// Syncs the page's tab color attribute before GetTabColor reads it.
				tab.SyncColors();
				uint fill = tab.GetTabColor();
				if (IsHoverOnly)
				{
					if (GetHoverRegion == queue || GetHoverRegion == queue+1)
					{
						fill = Color.Lighten(fill, 0.25f);
					}
				}

				//tab
				gl.Ink = fill;
				gl.RectangleFill(startX, y1, startX+TAB_WIDTH-1, y1+TAB_HEIGHT-1);
				gl.Ink = Color.Lighten(fill, 0.25f);
				gl.Line(startX, y1, startX+TAB_WIDTH-1, y1);
				gl.Ink = 0xFF000000;
				gl.Line(startX, y1+TAB_HEIGHT, startX+TAB_WIDTH-1, y1+TAB_HEIGHT);
				gl.Line(startX+TAB_WIDTH, y1, startX+TAB_WIDTH, y1+TAB_HEIGHT-1);

				//caption
				string upStr = tab.Caption;
				// Unsaved pages are prefixed with "*", and the caption is trimmed with
				// font.TrimEnd at 126 so that it stays inside the tab.
				if (!tab.IsSaved)
				{
					upStr = "*" + upStr;
				}
				upStr = font.TrimEnd(upStr, 126);
				gl.Ink = 0xFF000000;
				gl.Print(startX+4+1, y1+12+1, upStr, HorizontalAlignment.Left, VerticalAlignment.Center);
				gl.Ink = 0xFFFFFFFF;
				gl.Print(startX+4, y1+12, upStr, HorizontalAlignment.Left, VerticalAlignment.Center);

				//close button
				gl.Ink = IsHoverOnly && GetHoverRegion == queue+1 ? 0xFFFFFFFF : 0xFF000000;
				gl.Print(startX+TAB_WIDTH-2-4, y1+12, "X", HorizontalAlignment.Right, VerticalAlignment.Center);
				gl.DepthLink(thisId, queue+1);
				gl.GhostRectangle(startX+TAB_WIDTH-2-4-8, y1+1, startX+TAB_WIDTH-2-4, y1+TAB_HEIGHT-1);

				// Each tab advances TAB_WIDTH plus a 1 px separator, matching the TAB_WIDTH + 1
				// used for the overflow checks.
				startX += TAB_WIDTH;
				startX += 1;
			}

			gl.ClipEnd();
		}

		protected override void dispose()
		{
			// Clear runs Remove for every page, so each pool reference is freed here; shutdown
			// only drops the list.
			Clear();
			base.dispose();
		}

		protected override void shutdown()
		{
			tabPages = null;
			base.shutdown();
		}
	}
}
