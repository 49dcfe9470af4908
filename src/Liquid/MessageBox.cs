/*
 * Builds a dialog window that shows a caption, an optional icon image and one to four buttons
 * chosen by MessageBoxButtons, and closes with the 1-based position of the chosen button.
 * Constructor stores defaultButton before calling createForm, because createForm uses it to
 * highlight that button, and then passes the form to Window.Constructor. createForm counts the
 * buttons and sizes the form from the caption, icon and button row. It then adds the image, label
 * and buttons and lays the buttons out around the centre. Both clicks and key code 13 end in Close
 * with a button number, and shutdown returns the buttons and the form to the ObjectPool.
 */
using System;
using System.Linq;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class MessageBox : Window
	{
		protected Button button1;
		protected Button button2;
		protected Button button3;
		protected Button button4;
		protected int defaultButton;
		protected Form form;

		public MessageBox(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}
		public override string Inspect()
		{
			return "MessageBox";
		}

		public void Constructor(string caption, string title, MessageBoxButtons messageBoxButtons, MessageBoxIcon messageBoxIcon, int defaultButton)
		{
			button1 = null;
			button2 = null;
			button3 = null;
			button4 = null;
			this.defaultButton = defaultButton;

			form = createForm(caption, messageBoxButtons, messageBoxIcon);

			WindowKitBitFlag windowKitBitFlag = WindowKitBitFlag.Switcher | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
			WindowBitFlag windowBitFlag = WindowBitFlag.ThreeD | WindowBitFlag.Caption;
			base.Constructor(title, form, windowKitBitFlag, windowBitFlag, false);
		}

		private Form createForm(string caption, MessageBoxButtons messageBoxButtons, MessageBoxIcon messageBoxIcon)
		{
			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			int captionWidth = font.GetWidth(caption);
			int buttonCount;
			int formWidth = captionWidth;
			int formHeight = 120;

			// buttonCount must match how many buttons the second switch below creates, because the
			// layout switch moves exactly that many; an unknown value falls back to a single Ok
			// button in both switches.
			switch (messageBoxButtons)
			{
				case MessageBoxButtons.Ok:
					buttonCount = 1;
					break;
				case MessageBoxButtons.OkCancel:
				case MessageBoxButtons.YesNo:
				case MessageBoxButtons.RetryCancel:
					buttonCount = 2;
					break;
				case MessageBoxButtons.AbortRetryIgnore:
				case MessageBoxButtons.YesNoCancel:
				case MessageBoxButtons.CancelTryContinue:
					buttonCount = 3;
					break;
				case MessageBoxButtons.YesYesAllNoNoAll:
					buttonCount = 4;
					break;
				default:
					buttonCount = 1;
					break;
			}

			// Width trace: a 200 px caption with an icon becomes 248. Three buttons need 270, so
			// 270 is used, and the margin then makes 320.
			if (messageBoxIcon != MessageBoxIcon.None)
			{
				formWidth += 48; // Icon size + spacing
			}
			if (formWidth < buttonCount * 90)
			{
				formWidth = buttonCount * 90;
			}
			formWidth += 50;

			// Create form
			Form f = sandbox.ObjectFactory.NewForm(formWidth, formHeight, thisId);

			// MessageBoxIcon.None and any value not listed here leave image null, so no ImageView
			// is added and iconWidth stays 0.
			Image image = null;
			switch (messageBoxIcon)
			{
				case MessageBoxIcon.Error:
					image = sandbox.GetResourceImage("Error");
					break;
				case MessageBoxIcon.Info:
					image = sandbox.GetResourceImage("Info");
					break;
				case MessageBoxIcon.Question:
					image = sandbox.GetResourceImage("Question");
					break;
				case MessageBoxIcon.Warning:
					image = sandbox.GetResourceImage("Warning");
					break;
			}

			// Add label and picture
			int iconWidth = 0;
			if (image != null)
			{
				iconWidth = 20;
				ImageView imageView = f.AddImageView(image);
				// With the 320 px form and 200 px caption traced above, the image goes to (320 +
				// 20 - 200) / 2 - 16 = 54 and the label to 320 / 2 + 20 = 180.
				imageView.Move((formWidth + iconWidth - captionWidth) / 2 - 16, 35);
				// The ImageView and the label are freed to the pool right after positioning and
				// are kept in no field, so shutdown frees only the buttons and the form.
				sandbox.ObjectPool.Free(imageView);
			}

			Label label = f.AddLabel(caption, font);
			label.Move(formWidth / 2 + iconWidth, 35);
			sandbox.ObjectPool.Free(label);
			label = null;

			// Add buttons
			switch (messageBoxButtons)
			{
				case MessageBoxButtons.Ok:
					button1 = f.AddButton(75, 30, "Ok");
					break;
				case MessageBoxButtons.OkCancel:
					button1 = f.AddButton(75, 30, "Ok");
					button2 = f.AddButton(75, 30, "Cancel");
					break;
				case MessageBoxButtons.AbortRetryIgnore:
					button1 = f.AddButton(75, 30, "Abort");
					button2 = f.AddButton(75, 30, "Retry");
					button3 = f.AddButton(75, 30, "Ignore");
					break;
				case MessageBoxButtons.YesNoCancel:
					button1 = f.AddButton(75, 30, "Yes");
					button2 = f.AddButton(75, 30, "No");
					button3 = f.AddButton(75, 30, "Cancel");
					break;
				case MessageBoxButtons.YesNo:
					button1 = f.AddButton(75, 30, "Yes");
					button2 = f.AddButton(75, 30, "No");
					break;
				case MessageBoxButtons.RetryCancel:
					button1 = f.AddButton(75, 30, "Retry");
					button2 = f.AddButton(75, 30, "Cancel");
					break;
				case MessageBoxButtons.CancelTryContinue:
					button1 = f.AddButton(75, 30, "Cancel");
					button2 = f.AddButton(75, 30, "Try");
					button3 = f.AddButton(75, 30, "Continue");
					break;
				case MessageBoxButtons.YesYesAllNoNoAll:
					button1 = f.AddButton(75, 30, "Yes");
					button2 = f.AddButton(75, 30, "Yes to all");
					button3 = f.AddButton(75, 30, "No");
					button4 = f.AddButton(75, 30, "No to all");
					break;
				default:
					button1 = f.AddButton(75, 30, "Ok");
					break;
			}

			// Position the buttons
			switch (buttonCount)
			{
				case 1:
					button1.Move(formWidth / 2, 80);
					break;
				case 2:
					button1.Move(formWidth / 2 - 45, 80);
					button2.Move(formWidth / 2 + 45, 80);
					break;
				case 3:
					button1.Move(formWidth / 2 - 90, 80);
					button2.Move(formWidth / 2, 80);
					button3.Move(formWidth / 2 + 90, 80);
					break;
				case 4:
					button1.Move(formWidth / 2 - 135, 80);
					button2.Move(formWidth / 2 - 45, 80);
					button3.Move(formWidth / 2 + 45, 80);
					button4.Move(formWidth / 2 + 135, 80);
					break;
			}

			// Highlight default button
			switch (defaultButton)
			{
				case 1:
					button1?.SetBorderColor(0xFF000000u, 0xFFD77800u, 0xFF995400u);
					break;
				case 2:
					button2?.SetBorderColor(0xFF000000u, 0xFFD77800u, 0xFF995400u);
					break;
				case 3:
					button3?.SetBorderColor(0xFF000000u, 0xFFD77800u, 0xFF995400u);
					break;
				case 4:
					button4?.SetBorderColor(0xFF000000u, 0xFFD77800u, 0xFF995400u);
					break;
			}

			return f;
		}

		public override void onKeyDown(Object from, Object to, int key)
		{
			// On key code 13 aimed at the window itself, a defaultButton of 1 to 4 closes with
			// that number if the button exists, and otherwise does nothing. Only a defaultButton
			// outside 1..4, or any other key or target, reaches base.onKeyDown.
			if (to == (Object)this && key == 13)
			{
				if (defaultButton == 1)
				{
					if (button1 != null)
					{
						Close(1);
					}
				}
				else if (defaultButton == 2)
				{
					if (button2 != null)
					{
						Close(2);
					}
				}
				else if (defaultButton == 3)
				{
					if (button3 != null)
					{
						Close(3);
					}
				}
				else if (defaultButton == 4)
				{
					if (button4 != null)
					{
						Close(4);
					}
				}
				else
				{
					base.onKeyDown(from, to, key);
				}
			}
			else
			{
				base.onKeyDown(from, to, key);
			}
		}
		public override void onClicked(Object from, Object to, int region)
		{
			// A click on the form closes with the number of the non-null button that sent it,
			// matching the order used in createForm.
			if (to == (Object)form)
			{
				if (button1 != null && from == (Object)button1)
				{
					Close(1);
				}
				if (button2 != null && from == (Object)button2)
				{
					Close(2);
				}
				if (button3 != null && from == (Object)button3)
				{
					Close(3);
				}
				if (button4 != null && from == (Object)button4)
				{
					Close(4);
				}
			}
			else
			{
				base.onClicked(from, to, region);
			}
		}

		/// <summary>
		/// Every button field is handed to Free whether or not the layout created it, then the form
		/// is freed, and base.shutdown runs last.
		/// </summary>
		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(button1);
			button1 = null;
			sandbox.ObjectPool.Free(button2);
			button2 = null;
			sandbox.ObjectPool.Free(button3);
			button3 = null;
			sandbox.ObjectPool.Free(button4);
			button4 = null;
			sandbox.ObjectPool.Free(form);
			form = null;

			base.shutdown();
		}
	}
}
