/*
 * Turns a text view into an editor by mapping key presses onto edit operations of its Text. Key
 * events addressed to this control are handled here: control combinations for undo, redo, cut and
 * paste, the editing keys, and printable ASCII characters. Anything else, or events for other
 * targets, goes to the base class.
 */
using System;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
namespace BrivoZo.Liquid;

public class TextEditor : TextView
{
	public TextEditor(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}
	public override string Inspect() { return $"TextEditor (Size: {documentWidth}x{documentHeight})"; }

	public void Constructor(int width, int height, Text text)
	{
		// A null text raises an error and returns before the base constructor runs.
		if (text == null)
		{
			RaiseError(ErrorCode.NullObject);
			return;
		}

		base.Constructor(width, height, text);

		showCursor = true;

		ShowStatusBar();
	}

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
					case 'z':
						text.Undo();
						return;
					case 'y':
						text.Redo();
						return;
					case 'x':
						text.Cut();
						return;
					case 'v':
						text.Paste();
						return;
				}
			}
			else
			{
				switch ((LiquidKey)key)
				{
					case LiquidKey.Insert:
						text.ToggleInsertMode();
						return;
					case LiquidKey.Delete:
						if (!shiftKey)
						{
							text.DeleteToRight(true);
						}
						else
						{
							text.DeleteLine();
						}
						return;
					case LiquidKey.Backspace:
						text.DeleteToLeft();
						return;
					case LiquidKey.Enter:
						text.Print('\n');
						return;
					case LiquidKey.Tab:
						text.Indent();
						return;
					case LiquidKey.ShiftTab:
						text.Unindent();
						return;
					default:
						// Only printable ASCII, 32 (space) to 126 (~), is inserted; other codes
						// fall through to the base handler.
						if ((key >= 32) && (key <= 126))
						{
							text.Print((char)key);
							return;
						}
						break;
				}
			}
		}

		// If not, pass the event to my parent class.
		base.onKeyDown(from, to, key);
	}
}
