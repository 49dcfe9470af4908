/*
 * Ties a Document and a View to one tab: the page hosts the view as its child and tracks a caption
 * and a saved flag from the document's events. Constructor rejects a null or already adopted view
 * before the base is constructed, then takes pool references to the document and the view.
 * shutdown frees both, along with the tab color attribute. eventHandler renames the tab to the
 * file name on "dataPathChanged" and updates isSaved on the save, modify and undo-empty events.
 * TabControl reads Caption, IsSaved and GetTabColor when it draws the header.
 */
using System;
using System.IO;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class TabPage : Control
	{
		protected bool isBusy;
		protected bool isSaved;

		protected string caption;
		protected Document document;
		protected View view;

		protected Attribute aTabColor;

		public bool IsBusy { get { return isBusy; } set { isBusy = value; } }
		public bool IsSaved { get { return isSaved; } }
		public string Caption { get { return caption; } }
		public Document Document { get { return document; } }
		public View View { get { return view; } }

		public TabPage(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "TabPage \"" + caption + "\"";
		}

		public void Constructor(int width, int height,
			string caption, Document document, View view)
		{
			if (view == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			if (view.IsAdopted)
			{
				RaiseError(ErrorCode.InUse, "");
				return;
			}

			// This runs only after both checks pass, so an early return leaves the page
			// unconstructed.
			Constructor(width, height, null);

			isBusy = false;
			isSaved = true;
			this.caption = caption;

			this.document = sandbox.ObjectPool.Copy(document) as Document;
			// The subscriptions are made on the document that was passed in, the same object whose
			// events eventHandler matches through evt.From.
			SubscribeEvent(document, "dataPathChanged");
			SubscribeEvent(document, "dataSaved");
			SubscribeEvent(document, "documentModified");
			SubscribeEvent(document, "undoStackEmpty");

			this.view = sandbox.ObjectPool.Copy(view) as View;
			view.SetParent(this);
			view.Show();
			view.HAlign(HorizontalAlignment.Left);
			view.VAlign(VerticalAlignment.Top);

			SetBorderColor(0xFF000000);
			SetBackgroundColor(0xFF101010);

			aTabColor = sandbox.ObjectFactory.NewAttribute(0xFF808080, thisId);
			SubscribeEvent(aTabColor, "attributeChanged");
			SetTabColor(0xFF808080);
		}

		public uint GetTabColor()
		{
			return aTabColor.CastToColor();
		}

		public void Rename(string caption)
		{
			this.caption = caption;
		}

		public override void Resize(int width, int height)
		{
			base.Resize(width, height);
			// The view fills the whole page area.
			view.Resize(width, height);
		}

		public void SetCaption(string caption)
		{
			this.caption = caption;
		}

		public void SetTabColor(uint color)
		{
			aTabColor.Assign(color);
			SetAttribute("tab-color", color);
			SetAttribute("hover:tab-color", color);
			SetAttribute("active:tab-color", color);
		}

		public void SetTabColor(uint color, uint hoverColor, uint activeColor)
		{
			aTabColor.Assign(color);
			SetAttribute("tab-color", color);
			SetAttribute("hover:tab-color", hoverColor);
			SetAttribute("active:tab-color", activeColor);
		}

		public void SyncColors()
		{
			syncAttributes(aTabColor, "tab-color");
		}

		/// <summary>
		/// Unlike SetTabColor, this sets only the three attributes and leaves aTabColor as it is.
		/// </summary>
		public void TransitionToColor(uint color)
		{
			SetAttribute("tab-color", color);
			SetAttribute("hover:tab-color", color);
			SetAttribute("active:tab-color", color);
		}

		protected override void eventHandler(Event evt)
		{
			base.eventHandler(evt);

			if (document != null)
			{
				if (evt.From == document)
				{
					switch (evt.Type)
					{
						case "dataPathChanged":
							// Takes only the file name as the new caption; e.g. a path of
							// /docs/notes.txt gives "notes.txt".
							string newCaption = Path.GetFileName(evt.Parameters);
							Rename(newCaption);
							break;

						case "dataSaved":
							isSaved = true;
							break;

						case "documentModified":
							isSaved = false;
							break;

						// An empty undo stack counts as saved, so the "*" mark disappears in
						// TabControl.
						case "undoStackEmpty":
							isSaved = true;
							break;
					}
				}
			}
		}

		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(document);
			document = null;
			sandbox.ObjectPool.Free(view);
			view = null;
			sandbox.ObjectPool.Free(aTabColor);
			aTabColor = null;
			base.shutdown();
		}
	}
}
