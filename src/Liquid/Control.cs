using System;
using System.Collections.Generic;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
namespace BrivoZo.Liquid;

/// <summary>
/// Base control that holds size, anchor, colour attributes, click regions and one of three render
/// modes: RealTime, Bitmap or DisplayList.
/// </summary>
public class Control : GraphicElement 
{
	protected int width;                      // Width of entire control.
	protected int height;                     // Height of entire control.
	protected int x1, y1, x2, y2;             // Coordinates of the interior portion of the control.
	protected int cx, cy;                     // Center of the control.

	protected float anchorX;
	protected float anchorY;

	// Graphic objects.
	protected bool drawBackground;            // Does the control display a background?
	protected bool drawBorder;	                // Does the control display a border?
	protected Font an;		                    // Font to use when drawing text.
	protected Bitmap bitmap;                  // If used, the cached bitmap.
	protected float tx1, ty1, tx2, ty2;       // Texture coordinates.
	protected DisplayList displayList;        // If used, DisplayList with instructions.

	// Regions that indicate mouse interaction.
    protected Dictionary<int, Rect> regions;

	// Attribute Coloring.
	protected Attribute aBorderColor;
	protected Attribute aBackgroundColor;
	protected Attribute aForegroundColor;

	public int Width { get { return width; } }
	public int Height { get { return height; } }

	/// <summary>
	/// Anchors are fractions of the size, clamped to 0..1; 0.5 puts the origin at the centre.
	/// </summary>
	public float AnchorX { get { return anchorX; } set { anchorX = Util.Clamp(value, 0f, 1f); } }
	public float AnchorY { get { return anchorY; } set { anchorY = Util.Clamp(value, 0f, 1f); } }

	public bool DrawBackground { get { return drawBackground; } set { drawBackground = value; } }
	public bool DrawBorder { get { return drawBorder; } set { drawBorder = value; } }

	public Font Font { get { return an; } }

	public Bitmap Bitmap { get { return bitmap; } }

	public Control(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}
	public override string Inspect() { return "Control"; }

	public void Constructor(int width, int height, Font font = null)
	{
		// Width and height must each be 1 to 16384; otherwise the error is raised before any state
		// is set.
		if ((width < 1) || (width > 16384))
		{
			RaiseError(ErrorCode.IllegalQuantity);
			return;
		}

		if ((height < 1) || (height > 16384))
		{
			RaiseError(ErrorCode.IllegalQuantity);
			return;
		}

		base.Constructor();

		// Set initial control size.
		this.width = width;
		this.height = height;

		// Calculate the interior coordinates of the gadget.
		calcCoordinates();

		// Default to an origin in the middle of the control.
		anchorX = 0.5f;
		anchorY = 0.5f;

		// Display the border and the background by default.
		drawBorder = true;
		drawBackground = true;

		// Set up our font styling.
		if (font == null)
		{
			font = sandbox.GetResourceFont("Sans", 15);
		}

		SetFont(font);

		// Initialize an empty pixel buffer.
		bitmap = null;

		// Initialize our click map.
		regions = new Dictionary<int, Rect>();

		// Allocate the attribute references.
		aBorderColor = sandbox.ObjectFactory.NewAttribute(0u, thisId);
		SetBorderColor(0);
		aBackgroundColor = sandbox.ObjectFactory.NewAttribute(0u, thisId);
		SetBackgroundColor(0);
		aForegroundColor = sandbox.ObjectFactory.NewAttribute(0u, thisId);
      // Only the foreground attribute is subscribed to change events.
      SubscribeEvent(aForegroundColor, "attributeChanged");
		SetForegroundColor(0xff000000);

		// Out of sync.
		inSync = false;
	}

	// Synchronize our display attributes.
	protected void syncAttributes(Attribute attribute, string key)
	{
     // We cannot recalculate the color when in transition.
     if (!attribute.IsInTransition)
		{
			// Recalculate the color of this attribute based on the current state.
			bool pressed = IsClicked;
			bool hover = IsHover;

			if (pressed && hover)
			{
				// Hover and pressed together use the "active:" key; pressed without hover uses the
				// plain key.
				key = "active:" + key;
			}
			else if (hover)
			{
				key = "hover:" + key;
			}

			// Read in the current attribute.
			uint currentColor = attribute.CastToColor();

			// Read in the new attribute.
			uint newColor = GetAttribute(key).CastToColor();

			// Apply a transition if different.
			if (currentColor != newColor)
			{
				// The colour fades to the new value over 80 time units; the control releases its
				// own handle to the transition once it is attached.
				Transition transition = sandbox.ObjectFactory.NewTransition(newColor, 80, thisId);
				attribute.SetTransition(transition);
				sandbox.ObjectPool.Free(transition);
				transition = null;
			}
		}
	}

	// Run this to calculate the internal coordinates (excluding the border).
	protected void calcCoordinates()
	{
		x1 = 0;
		y1 = 0;
		x2 = width - 1;
		y2 = height - 1;

		// Calculate the center of our space.
		cx = (int) Math.Ceiling((x1 + x2) / 2.0);
		cy = (int) Math.Ceiling((y1 + y2) / 2.0);
	}

	// Allocate the interior pixel map, or if it's already been allocated, resize it.
	protected void alloc()
	{
		// If we don't have a buffer to begin with, create one from scratch.
		if (bitmap == null)
		{
			bitmap = sandbox.ObjectFactory.NewBitmap(width, height, thisId);
			calcCoordinates();
		}
		// If we do have a buffer, change the size and clear it.
		else if ((width != bitmap.Width) || (height != bitmap.Height))
		{
			bitmap.Resize(width, height);
			calcCoordinates();
		}
		else
		{
			// A bitmap already of the right size is only cleared, not reallocated.
			bitmap.Clear(0);
		}

		// Reset our pixel plotting on the new bitmap.
		bitmap.Reset();
		bitmap.Blend();

		// Initialize texture coordinates.
		tx1 = 0.0f;
		ty1 = 0.0f;
		tx2 = 1.0f;
		ty2 = 1.0f;

		// Mark the control as out-of-sync.
		inSync = false;
	}

	public void ClearRegions()
	{
		regions.Clear();
	}

	// Use immediate mode rendering.
	public void UseRealTime()
	{
		renderComponent = RenderComponent.RealTime;

		// Release the bitmap.
		sandbox.ObjectPool.Free(bitmap);
		bitmap = null;

		// Release any list.
		sandbox.ObjectPool.Free(displayList);
		displayList = null;
	}

	// Use bitmap rendering.
	public void UseBitmap()
	{
		renderComponent = RenderComponent.Bitmap;

		// Allocate the actual bitmap.
		alloc();

		// Release any list.
		sandbox.ObjectPool.Free(displayList);
		displayList = null;
	}

	// Use display list rendering.
	public void UseDisplayList()
	{
		renderComponent = RenderComponent.DisplayList;

		// Release the bitmap.
		sandbox.ObjectPool.Free(bitmap);
		bitmap = null;

		// Release any list.
		sandbox.ObjectPool.Free(displayList);
		displayList = null;

		// Allocate the display list.
		displayList = sandbox.ObjectFactory.NewDisplayList(an, thisId);
	}

	// Set our horizontal anchor to one of three presets.
	public virtual void HAlign(HorizontalAlignment horizontalAlignment)
	{
		switch (horizontalAlignment)
		{
			case HorizontalAlignment.Left:
				anchorX = 0.0f;
				break;
			case HorizontalAlignment.Center:
				anchorX = 0.5f;
				break;
			case HorizontalAlignment.Right:
				anchorX = 1.0f;
				break;
		}
	}

	// Maps a region to a specific event number.
	public void Region(int step, int x1, int y1, int x2, int y2)
	{
		// Construct a rectangle object.
		Rect rect = new(x1, y1, x2, y2);

		// Check if this key has already been used.
		if (regions.ContainsKey(step))
		{
			// Using an existing step replaces its rectangle, so each step maps to one region.
			regions[step] = rect;
		}
		else
		{
			regions.Add(step, rect);
		}
	}

	// Resize our control.
	public virtual void Resize(int width, int height)
	{
		// Resize does not repeat the 1..16384 checks made by Constructor.
		this.width = width;
		this.height = height;

		// Recalculate our coordinates.
		calcCoordinates();

		// Adjust our rendering configuration based on what we're using.
		if (renderComponent == RenderComponent.Bitmap)
		{
			// When in bitmap mode, we simply delete and re-create our bitmap.
			alloc();
		}
		else if (renderComponent == RenderComponent.DisplayList)
		{
			// RealTime mode needs no work here because it draws from the current size every frame.
			inSync = false;
		}
	}

	// Set our background color.
	public void SetBackgroundColor(uint color)
	{
		aBackgroundColor.Assign(color);
		// The one-colour form sets the hover and active states too, so there is no hover change.
		SetAttribute("background-color", color);
		SetAttribute("hover:background-color", color);
		SetAttribute("active:background-color", color);
	}

	// Set our background color, with a different color for the hover state.
	public void SetBackgroundColor(uint color, uint hoverColor, uint activeColor)
	{
		aBackgroundColor.Assign(color);
		SetAttribute("background-color", color);
		SetAttribute("hover:background-color", hoverColor);
		SetAttribute("active:background-color", activeColor);
	}

	// Set our border color.
	public void SetBorderColor(uint color)
	{
		aBorderColor.Assign(color);
		SetAttribute("border-color", color);
		SetAttribute("hover:border-color", color);
		SetAttribute("active:border-color", color);
	}

	// Set our border color, with a different color for the hover state.
	public void SetBorderColor(uint color, uint hoverColor, uint activeColor)
	{
		aBorderColor.Assign(color);
		SetAttribute("border-color", color);
		SetAttribute("hover:border-color", hoverColor);
		SetAttribute("active:border-color", activeColor);
	}

	// Set our font.
	public virtual void SetFont(Font font)
	{
		if (font == null)
		{
         RaiseError(ErrorCode.NullObject);
			return;
		}

		// The font is copied into the pool, so the caller keeps ownership of its own instance;
		// setting the same one is ignored.
		if (an != font)
		{
			sandbox.ObjectPool.Free(an);
			an = null;
			an = sandbox.ObjectPool.Copy(font) as Font;
			inSync = false;
		}
	}

	// Set our foreground color to a solid color.
	public void SetForegroundColor(uint color)
	{
		aForegroundColor.Assign(color);
		SetAttribute("foreground-color", color);
		SetAttribute("hover:foreground-color", color);
		SetAttribute("active:foreground-color", color);
	}

	// Set our foreground color, with a different color for the hover state.
	public void SetForegroundColor(uint color, uint hoverColor, uint activeColor)
	{
		aForegroundColor.Assign(color);
		SetAttribute("foreground-color", color);
		SetAttribute("hover:foreground-color", hoverColor);
		SetAttribute("active:foreground-color", activeColor);
	}

	// Set our UV coordinates.
	public void SetTextureCoordinates(float tx1, float ty1, float tx2, float ty2)
	{
		this.tx1 = tx1;
		this.ty1 = ty1;
		this.tx2 = tx2;
		this.ty2 = ty2;
	}

	// Set our vertical anchor to one of three presets.
	public virtual void VAlign(VerticalAlignment verticalAlignment)
	{
		switch (verticalAlignment)
		{
			case VerticalAlignment.Top:
				anchorY = 0.0f;
				break;
			case VerticalAlignment.Center:
				anchorY = 0.5f;
				break;
			case VerticalAlignment.Bottom:
				anchorY = 1.0f;
				break;
		}
	}


	// Process our attribute state before rendering.
	protected virtual void prefresh()
	{
		syncAttributes(aBorderColor, "border-color");
		syncAttributes(aBackgroundColor, "background-color");
      syncAttributes(aForegroundColor, "foreground-color");
	}

	// Custom abstract operation for updating the bitmap.
	// This is only used when the Control stops using RealTime mode.
	protected virtual void refreshBitmap()
	{
		// Clear our control.
		bitmap.Clear(0);

		// Reset the pixel renderer.
		bitmap.Reset();
		bitmap.Blend();
	}

	// Custom abstract operation for updating a command list.
	// This is only used when the Control stops using RealTime mode.
	protected virtual void refreshDisplayList()
	{
	}

	// This is where the actual rendering happens.
	// This must be overridden by a class with the specific rendering details.
	protected override void render(Ortho gl)
	{
		// Prepare the attribute states for rendering.
		prefresh();

		// Read in our attribute colors.
		uint borderColor = aBorderColor.CastToColor();
		uint backgroundColor = aBackgroundColor.CastToColor();

		// We need to shift our anchor position.
		int dx = -(int)Math.Round(width * anchorX);
		int dy = -(int)Math.Round(height * anchorY);
		gl.PushMatrix();
		gl.Translate(dx, dy);

		// Draw the border.
		if (drawBorder)
		{
			// Set the color that we want to render.
			gl.Ink = borderColor;

			// Draw a rectange to form the border.
			gl.Rectangle(x1 - 1, y1 - 1, x2 + 1, y2 + 1);
		}

		// Set up our clipping region.
		uint clearColor = (uint) (drawBackground ? backgroundColor : 0x00000000);
		gl.ClipBegin(x1, y1, x2, y2, clearColor, thisId);

		// If we're in bitmap mode, draw the control's interior bitmap.
		if (renderComponent == RenderComponent.Bitmap)
		{
			// If not in sync, refresh my contents.
			if (!inSync)
			{
				refreshBitmap();
				inSync = true;
			}

			gl.Ink = 0xffffffff;
			gl.Stamp(x1, y1, bitmap, tx1, ty1, tx2, ty2);
		}
		else if (renderComponent == RenderComponent.DisplayList)
		{
			// If we're not in sync, update our callback list.
			if (!inSync)
			{
				refreshDisplayList();
				inSync = true;
			}

			displayList.DrawList();
		}
	}

	// Performs post-render tasks such as flushing the clipping buffer.
	protected override void postRender(Ortho gl)
	{
		// Map our regions.
		foreach (KeyValuePair<int, Rect> kvp in regions)
		{
			int key = kvp.Key;
			Rect rect = kvp.Value;

			gl.DepthLink(thisId, key);
			gl.GhostRectangle(x1 + rect.X1, y1 + rect.Y1, x1 + rect.X2, y1 + rect.Y2);
		}

		// This closes the clip and matrix opened in render, so both must be kept together.
		gl.ClipEnd();
		gl.PopMatrix();
		base.postRender(gl);
	}

	protected override void shutdown()
	{
		// Release dependencies.
		sandbox.ObjectPool.Free(an);
		an = null;

		sandbox.ObjectPool.Free(bitmap);
		bitmap = null;

		// Get rid of our command list.
		sandbox.ObjectPool.Free(displayList);
		displayList = null;

		// Release attribute references.
		sandbox.ObjectPool.Free(aBorderColor);
		aBorderColor = null;

		sandbox.ObjectPool.Free(aBackgroundColor);
		aBackgroundColor = null;

		sandbox.ObjectPool.Free(aForegroundColor);
		aForegroundColor = null;

		base.shutdown();

		regions = null;
	}
}
