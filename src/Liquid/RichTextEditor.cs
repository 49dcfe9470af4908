using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
namespace BrivoZo.Liquid;

/// <summary>
/// Editable rich text view that adds an Insert menu, a formatting toolbar and formatting shortcuts
/// on top of RichTextView.
/// </summary>
public class RichTextEditor : RichTextView
{
	protected MenuBar menuBar;
	protected Menu insertMenu;

	protected ToolBar toolBar;
	/// <summary>
	/// Toolbar item handles returned by AddButton/AddSeparator; DetachMenus removes them in reverse
	/// order and resets each to 0.
	/// </summary>
	protected int toolBarBoldButton;
	protected int toolBarItalicsButton;
	protected int toolBarUnderlineButton;
	protected int toolBarSeparator1;
	protected int toolBarTextIncreaseButton;
	protected int toolBarTextDecreaseButton;
	protected int toolBarSeparator2;
	protected int toolBarTextInsertPictureButton;
	protected int toolBarSeparator3;

	public RichTextEditor(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}
	public override string Inspect() { return $"RichTextEditor (Size: {documentWidth}x{documentHeight})"; }

	/// <summary>
	/// A null RichText raises NullObject and leaves the base view unconstructed, so the cursor and
	/// status bar are never set up.
	/// </summary>
	public void Constructor(int width, int height, RichText richText)
	{
		if (richText == null)
		{
			RaiseError(ErrorCode.NullObject);
			return;
		}

		base.Constructor(width, height, richText);

		showCursor = true;

		ShowStatusBar();
	}

	public override void AttachMenus(MenuBar menuBar, ToolBar toolBar)
	{
		base.AttachMenus(menuBar, toolBar);

		this.menuBar = menuBar;

		if (menuBar != null)
		{
			// If this is the first time that this method has been called, create our menu.
			// Then add the menu to the MenuBar that is supplied.
			if (insertMenu == null)
			{
				// The menu is built once and reused, so repeated attach calls only add the same
				// menu to the new bar.
				insertMenu = menuBar.NewMenu("Insert");
				insertMenu.AddMenuItem(MenuState.Enabled, 0, "Image", this, "insertImage");
			}

			// The menu is added on every call, even when it was built earlier, so each attach to a
			// new MenuBar shows it.
			menuBar.AddMenu(insertMenu);
		}

		this.toolBar = toolBar;

		if (toolBar != null)
		{
			// Add our buttons to the ToolBar that is supplied.
			toolBarBoldButton = toolBar.AddButton("Bold", 200, "Bold", this, "bold");
			// The third argument is the tooltip text and the final string is the message type that
			// messageHandler dispatches on.
			toolBarItalicsButton = toolBar.AddButton("Italic", 201, "Italic", this, "italic");
			toolBarUnderlineButton = toolBar.AddButton("Underline", 202, "Underline", this, "underline");
			toolBarSeparator1 = toolBar.AddSeparator();
			// Font size steps of 4 here match the Ctrl+[ and Ctrl+] shortcuts and the
			// textIncrease/textDecrease messages.
			toolBarTextIncreaseButton = toolBar.AddButton("TextIncrease", 203, "Text Increase", this, "textIncrease");
			toolBarTextDecreaseButton = toolBar.AddButton("TextDecrease", 204, "Text Decrease", this, "textDecrease");
			toolBarSeparator2 = toolBar.AddSeparator();
			toolBarTextInsertPictureButton = toolBar.AddButton("InsertPicture", 205, "Insert Image", this, "insertImage");
			toolBarSeparator3 = toolBar.AddSeparator();
		}
	}

	public override void DetachMenus(MenuBar menuBar, ToolBar toolBar)
	{
		// If a valid MenuBar has been provided, remove our menu from it.
		if (menuBar != null)
		{
			// insertMenu is kept after removal so a later AttachMenus can add it back without
			// rebuilding it.
			menuBar.RemoveMenu(insertMenu);
		}

		// If a valid ToolBar has been provided, remove our buttons from it.
		if (toolBar != null)
		{
			// Items are removed in the reverse of the order AttachMenus added them.
			toolBar.RemoveItem(toolBarSeparator3);
			toolBar.RemoveItem(toolBarTextInsertPictureButton);
			toolBar.RemoveItem(toolBarSeparator2);
			toolBar.RemoveItem(toolBarTextDecreaseButton);
			toolBar.RemoveItem(toolBarTextIncreaseButton);
			toolBar.RemoveItem(toolBarSeparator1);
			toolBar.RemoveItem(toolBarUnderlineButton);
			toolBar.RemoveItem(toolBarItalicsButton);
			toolBar.RemoveItem(toolBarBoldButton);

			this.toolBar = null;
			toolBarBoldButton = 0;
			toolBarItalicsButton = 0;
			toolBarUnderlineButton = 0;
			toolBarSeparator1 = 0;
			toolBarTextIncreaseButton = 0;
			toolBarTextDecreaseButton = 0;
			toolBarSeparator2 = 0;
			toolBarTextInsertPictureButton = 0;
			toolBarSeparator3 = 0;
		}

		// Complete this process.
		base.DetachMenus(menuBar, toolBar);
	}

	// Refreshes our modified status bar.
	protected override void updateStatusBar()
	{
		// Refresh the root class's status bar.
		base.updateStatusBar();

		// In our version of status bar, we add in the font details.
		secondaryStatusBar = $"{richText.Font.FontName}  {richText.Font.FontSize}  ";
		// Each flag takes a fixed three-character slot, a letter or "-", so the status text keeps
		// the same width.
		secondaryStatusBar += richText.IsBold ? "B  " : "-  ";
		secondaryStatusBar += richText.IsItalic ? "I  " : "-  ";
		secondaryStatusBar += richText.IsUnderline ? "U  " : "-  ";
	}

	// Invoke the open dialog for images.
	protected void menuInsertImage()
	{
		// Get the appropriate filter for the open dialog.
		string initialPath = "*.png";
		// The image filter comes first so it is the default choice, with a catch-all entry
		// appended after it.
		string filter = process.FileManager.GetFilter(DataType.Image) + "|All files (*.*)|*.*";
		int style = 1;
		// The open dialog blocks this process until the user picks a file or cancels.
		string filename = Program.OpenFileDialog(filter, true, initialPath, style);

		// Update the lastTime used by the calling process to ensure it doesn't get treated as a timeout.
		process.LastTime = Program.AtomicClock;

		// If the user hits cancel, we will have an empty string.
		if (filename == "")
		{
			// A cancelled dialog returns an empty string, so nothing is allocated or printed.
			return;
		}

		// Allocate our image.
		Image image = sandbox.ObjectFactory.NewImage(filename, thisId);

		// Print the image into the rich text.
		richText.Print(image);

		// Release our image.
		sandbox.ObjectPool.Free(image);
	}

	/// <summary>
	/// Ctrl shortcuts are matched first; unmatched keys, and keys for other targets, fall through
	/// to the base class.
	/// </summary>
	public override void onKeyDown(Object from, Object to, int key)
	{
		// If I am the consumer of the event, then process it.
		if (to == this)
		{
			bool shiftKey = Input.ShiftKey;

			// Check if a control key has been pressed.
			if (Input.ControlKey)
			{
				switch (key)
				{
					// Ctrl+C is not handled here, so it falls through to the base view.
					case 'z':
						richText.Undo();
						return;
					case 'y':
						richText.Redo();
						return;
					case 'x':
						richText.Cut();
						return;
					case 'v':
						richText.Paste();
						return;
					case 'b':
						richText.ChangeBold();
						return;
					case 'i':
						richText.ChangeItalic();
						return;
					case 'u':
						richText.ChangeUnderline();
						return;
					case '1':
						// Ctrl plus a digit picks a named palette colour, 1 black through 0
						// purple.
						richText.ChangeColor(Color.CLUT["black"]);
						return;
					case '2':
						richText.ChangeColor(Color.CLUT["gray"]);
						return;
					case '3':
						richText.ChangeColor(Color.CLUT["silver"]);
						return;
					case '4':
						richText.ChangeColor(Color.CLUT["white"]);
						return;
					case '5':
						richText.ChangeColor(Color.CLUT["red"]);
						return;
					case '6':
						richText.ChangeColor(Color.CLUT["orange"]);
						return;
					case '7':
						richText.ChangeColor(Color.CLUT["yellow"]);
						return;
					case '8':
						richText.ChangeColor(Color.CLUT["green"]);
						return;
					case '9':
						richText.ChangeColor(Color.CLUT["blue"]);
						return;
					case '0':
						richText.ChangeColor(Color.CLUT["purple"]);
						return;
					// Shifted digit symbols select the bundled font families.
					case '!':
						FontFamily fontSans = sandbox.GetResourceFontFamily("Sans");
						richText.ChangeFontFamily(fontSans);
						return;
					case '@':
						{
							FontFamily fontCode = sandbox.GetResourceFontFamily("Code");
							richText.ChangeFontFamily(fontCode);
							return;
						}
					case '#':
						{
							FontFamily fontBarlow = sandbox.GetResourceFontFamily("Barlow");
							richText.ChangeFontFamily(fontBarlow);
							return;
						}
					case '$':
						{
							FontFamily fontMetropolis = sandbox.GetResourceFontFamily("Metropolis");
							richText.ChangeFontFamily(fontMetropolis);
							return;
						}
					case '[':
						richText.DecreaseFontSize(4);
						return;
					case ']':
						richText.IncreaseFontSize(4);
						return;
				}
			}
			else
			{
				switch ((LiquidKey)key)
				{
					case LiquidKey.Insert:
						richText.ToggleInsertMode();
						return;
					case LiquidKey.Delete:
						if (!shiftKey)
						{
							richText.DeleteToRight(true);
						}
						else
						{
							richText.DeleteLine();
						}
						return;
					case LiquidKey.Backspace:
						richText.DeleteToLeft();
						return;
					case LiquidKey.Enter:
						richText.Print('\n');
						return;
					case LiquidKey.Tab:
						richText.Indent();
						return;
					case LiquidKey.ShiftTab:
						richText.Unindent();
						return;
					default:
						// Only printable ASCII, 32 to 126, is inserted; other codes go to the base
						// handler.
						if ((key >= 32) && (key <= 126))
						{
							richText.Print((char)key);
							return;
						}
						break;
				}
			}
		}

		// If not, pass the event to my parent class.
		base.onKeyDown(from, to, key);
	}

	protected override void messageHandler(Message message)
	{
		if (message.To == this)
		{
			// Unknown message types reach the base handler; known ones stop here.
			bool messageHandled = true;

			switch (message.Type)
			{
				case "bold":
					richText.ChangeBold();
					break;
				case "italic":
					richText.ChangeItalic();
					break;
				case "underline":
					richText.ChangeUnderline();
					break;
				case "textIncrease":
					richText.IncreaseFontSize(4);
					break;
				case "textDecrease":
					richText.DecreaseFontSize(4);
					break;
				case "insertImage":
					menuInsertImage();
					break;
				default:
					messageHandled = false;
					break;
			}

			if (messageHandled)
			{
				return;
			}
		}

		base.messageHandler(message);
	}

	protected override void shutdown()
	{
		// Release our memory.
		sandbox.ObjectPool.Free(insertMenu);
		// The menu is freed before base shutdown and the bar references are cleared afterwards.
		insertMenu = null;

		base.shutdown();

		menuBar = null;
		toolBar = null;
	}
}
