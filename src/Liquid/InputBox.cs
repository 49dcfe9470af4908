/*
 * Builds a window with a caption label, one text field and Ok and Cancel buttons. Constructor
 * calls createForm, which fills textField and the button fields, then passes the form to
 * Window.Constructor and focuses the text field. Releasing key code 13 in the field, or clicking
 * Ok, sends an "inputBoxSubmit" message carrying the field text and closes with 1. Cancel closes
 * with 2 and sends nothing.
 */
using System;
using System.Linq;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class InputBox : Window
	{
		protected TextField textField;
		protected Button button1;
		protected Button button2;
		protected Form form;

		public TextField Input
		{
			get
			{
				return textField;
			}
		}

		public InputBox(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}
		public override string Inspect()
		{
			return "InputBox";
		}

		/// <summary>
		/// The fields are cleared first because createForm assigns them while it builds the form.
		/// </summary>
		public void Constructor(string caption, string title, string defaultText)
		{
			textField = null;
			button1 = null;
			button2 = null;

			form = createForm(caption, defaultText);

			WindowKitBitFlag windowKitBitFlag = WindowKitBitFlag.Switcher | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
			WindowBitFlag windowBitFlag = WindowBitFlag.ThreeD | WindowBitFlag.Caption;
			base.Constructor(title, form, windowKitBitFlag, windowBitFlag, false);

			sandbox.Focus = textField;
		}

		private Form createForm(string caption, string defaultText)
		{
			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			int captionWidth = font.GetWidth(caption);
			int formHeight = 175;

			// Determine width of dialog
			int formWidth = captionWidth;
			// Width is the caption's pixel width, raised to at least 400, plus 50 of margin: a 300
			// px caption gives 450 and a 520 px caption gives 570.
			if (formWidth < 400)
			{
				formWidth = 400;
			}
			formWidth += 50;

			// Create form
			Form f = sandbox.ObjectFactory.NewForm(formWidth, formHeight, thisId);
			int iconWidth = 0;

			// Add caption label
			Label label = f.AddLabel(caption, font);
			label.Move(formWidth / 2 + iconWidth, 35);
			sandbox.ObjectPool.Free(label);
			label = null;

			// Add text field
			textField = f.AddTextField(formWidth - 50, 25, defaultText);
			textField.Move(formWidth / 2, 80);
			textField.SetBackgroundColor(0xF0F0F0F0u);

			// Add buttons
			button1 = f.AddButton(75, 30, "Ok");
			button2 = f.AddButton(75, 30, "Cancel");
			button1.Move(formWidth / 2 - 45, 135);
			button2.Move(formWidth / 2 + 45, 135);
			button1.SetBorderColor(0xFF000000u);

			return f;
		}

		public string GetInput()
		{
			return textField.GetText();
		}

		public override void onKeyUp(Object from, Object to, int key)
		{
			// Other keys and other targets are not forwarded to base.onKeyUp.
			if (to == (Object)textField && key == 13)
			{
                EchoMessage("inputBoxSubmit", GetInput());
				Close(1);
			}
		}
		public override void onClicked(Object from, Object to, int region)
		{
			// Clicks reported against the form are matched to the two buttons, and any other
			// target goes to base.onClicked.
			if (to == (Object)form)
			{
				if (from == (Object)button1)
				{
                    EchoMessage("inputBoxSubmit", GetInput());
					Close(1);
				}
				if (from == (Object)button2)
				{
					Close(2);
				}
			}
			else
			{
				base.onClicked(from, to, region);
			}
		}

		/// <summary>
		/// Each child is handed back to the pool and nulled before the form is freed, and
		/// base.shutdown runs last.
		/// </summary>
		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(textField);
			textField = null;
			sandbox.ObjectPool.Free(button1);
			button1 = null;
			sandbox.ObjectPool.Free(button2);
			button2 = null;
			sandbox.ObjectPool.Free(form);
			form = null;

			base.shutdown();
		}
	}
	
}
