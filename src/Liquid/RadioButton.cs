/*
 * Keeps a list of captions with a 1-based selected option and draws them into a display list. Each
 * mutator clears inSync; refreshDisplayList then redraws every row with the selected or unselected
 * image and registers region i+1 for row i, so onClicked receives the option number directly. Item
 * methods take 0-based indexes while option is 1-based. Out-of-range values raise IllegalQuantity
 * and change nothing.
 */
using System;
using System.Collections.Generic;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class RadioButton : Control
	{
		/// <summary>
		/// Mirrors items.Count; the methods here change the two together.
		/// </summary>
		protected int count;
		protected List<string> items;
		protected int lineGap;
		/// <summary>
		/// Zero means nothing is selected; the first AddItem selects 1.
		/// </summary>
		protected int option;

		protected int mouseDown;

		public int Count { get { return count; } }
		public int LineGap { get { return lineGap; } }
		public int Option { get { return option; } }

		public RadioButton (Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "RadioButton";
		}

		public void Constructor(int width, int height, Font font = null)
		{
			base.Constructor(width, height, font);

			UseDisplayList();

			Clear();
		}

		public void Clear()
		{
			count = 0;
			items = new List<string>();
			lineGap = 8;
			option = 0;

			mouseDown = 0;

			inSync = false;
		}

		/// <summary>
		/// Returns the new item's 0-based index; the first call returns 0 and sets option to 1.
		/// </summary>
		public int AddItem(string caption)
		{
			count++;

			if (option == 0)
			{
				option = 1;
			}

			items.Add(caption);

			inSync = false;
			return items.Count-1;
		}

		public void DeleteItem(int index)
		{
			if (index<0 || index>count-1)
			{
				RaiseError(ErrorCode.IllegalQuantity, "");
				return;
			}

			count--;
			items.RemoveAt(index);
			inSync = false;
		}

		public string GetItem(int index)
		{
			if (index<0 || index>count-1)
			{
				RaiseError(ErrorCode.IllegalQuantity, "");
				return null;
			}

			return items[index];
		}

		public void SetItem(int index, string caption)
		{
			if (index<0 || index>count-1)
			{
				RaiseError(ErrorCode.IllegalQuantity, "");
				return;
			}

			items[index] = caption;
			inSync = false;
		}

		public void SetLineGap(int lineGap)
		{
			this.lineGap = lineGap;
			inSync = false;
		}

		public void SetOption(int option)
		{
			if (option<1 || option>count)
			{
				RaiseError(ErrorCode.IllegalQuantity, "");
				return;
			}

			this.option = option;
			inSync = false;
		}

		public override void onClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
				// Region 0 lies outside every row; any other region is a 1-based option number,
				// which is selected and echoed.
				int opt = region;
				if (opt != 0)
				{
					SetOption(opt);
					EchoMessage("clicked", $"{opt}");
				}
			}
		}

		protected override void prefresh()
		{
			base.prefresh();
		}

		protected override void refreshDisplayList()
		{
			DisplayList dl = displayList;
			dl.Clear();

			uint foreground = aForegroundColor.CastToColor();

			dl.SetFont(an);
			// Each row is twice the font height; e.g. a height of 16 with lineGap 8 advances
			// startY by 40 per item, and each row's region also covers the gap below it.
			int height = an.GetHeight() * 2;

			int queue = 1;

			int startY = y1 + height/2;

			for (int i=0; i<count; i++)
			{
				dl.Ink = 0xFFFFFFFF;

				if (option!=queue)
				{
					dl.Stamp(x1+8, startY-3, sandbox.GetResourceImage("RadioButton1"), false);
				}
				else
				{
					dl.Stamp(x1+8, startY-3, sandbox.GetResourceImage("RadioButton2"), false);
				}

				dl.Ink = foreground;
				dl.Print(x1+1+32, startY+1, items[i], HorizontalAlignment.Left, VerticalAlignment.Top);

				Region(queue++, x1, startY-height/2, x2, startY+height/2+lineGap);

				startY += height+lineGap;
			}

			dl.Compile();
		}

		protected override void shutdown()
		{
			items = null;
			base.shutdown();
		}
	}
}
