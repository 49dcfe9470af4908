/*
 * Implements a pop-up menu that keeps an ordered list of items, draws them onto an Ortho surface,
 * and sends the hovered item's message when the mouse is released. Render first measures every
 * item to size the box. It then paints each row, links each row to a depth region numbered from 1,
 * and uses the hover region to set currOption and choose which submenu to draw. onMouseUp reads
 * currOption as the last Render left it, so a click acts on the row that was highlighted in the
 * most recent frame. Constructor(string) must run before any item is added, because it creates the
 * list.
 */
using System.Collections.Generic;
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;
using System;

namespace BrivoZo.Liquid {
  public class Menu: GraphicElement {

    #region Storage class

    // --- Storage class for menu items.

    public class MenuItem {
      /// <summary>
      /// Drives both drawing and click handling; Activate and Deactivate only move between Grayed
      /// and Enabled and leave every other state alone.
      /// </summary>
      public MenuState State;       // Disabled, Grayed, Enabled, Checked, Unchecked
      /// <summary>
      /// Tile index in the current tileset; AddMenuItem accepts only 0 to 255, and 0 draws nothing.
      /// </summary>
      public int Icon;              // Menu Icon (0: no icon)
      public string Text;           // Item's text
      /// <summary>
      /// When null, onMouseUp sends the message to the menu itself.
      /// </summary>
      public Object FirstResponder; // our client
      public string MessageBody;    // what the client should do
      public string MessageData;    // data encapsulated in the message body
      /// <summary>
      /// Object pool id of a submenu; Render looks it up in sandbox.ObjectPool and casts it to
      /// Menu.
      /// </summary>
      public int Menu;              // submenu number (0: none)

      /// <summary>
      /// Every item starts with no submenu; callers assign Menu afterwards.
      /// </summary>
      public MenuItem(MenuState state, int icon, string text, Object firstResponder, string messageBody, string messageData) {
        State = state;
        this.Icon = icon;
        this.Text = text;
        FirstResponder = firstResponder;
        MessageBody = messageBody;
        MessageData = messageData;
        this.Menu = 0;
      }

      public void Activate() {
        if (State == MenuState.Grayed)
          State = MenuState.Enabled;
      }

      public void Deactivate() {
        if (State == MenuState.Enabled)
          State = MenuState.Grayed;
      }
    }

    #endregion

    #region fields

    protected string caption;
    /// <summary>
    /// One-based index of the hovered enabled row, with 0 meaning none; Render resets it every
    /// frame.
    /// </summary>
    protected int currOption;
    /// <summary>
    /// Pool id of the submenu to draw this frame, or 0 for none.
    /// </summary>
    protected int subMenu;
    protected List<MenuItem> menuItems;

    #endregion

    #region properties

    public string Caption {
      get => caption;
      set => caption = value;
    }

    #endregion

    public Menu(Sandbox sandbox, int id): base(sandbox, id) {
    }

    public override string Inspect() {
      return "Menu";
    }

    public void Constructor(string caption) {
      Constructor();
      this.caption = caption;
      currOption = 0;
      subMenu = 0;
      menuItems = new List<MenuItem>();

      Priority = int.MaxValue - 1;

      // Registered here so onMouseUp can broadcast it when an Enabled item fires.
      RegisterEvent("menuHide");
    }

    /// <summary>
    /// Uses the owning process as first responder. An icon outside 0 to 255 raises IllegalQuantity,
    /// adds nothing and returns null.
    /// </summary>
    public MenuItem AddMenuItem(MenuState state, int icon, string text, string messageBody, string messageData = "") {
      if (icon < 0 || icon > 255) {
        RaiseError(ErrorCode.IllegalQuantity);
        return null;
      }

      MenuItem menuItem = new MenuItem(state, icon, text, process, messageBody, messageData);
      menuItems.Add(menuItem);

      return menuItem;
    }

    /// <summary>
    /// Same range check as the other overload; a null responder makes clicks go to the menu itself.
    /// </summary>
    public MenuItem AddMenuItem(MenuState state, int icon, string text, Object firstResponder, string messageBody, string messageData = "") {
      if (icon < 0 || icon > 255) {
        RaiseError(ErrorCode.IllegalQuantity);
        return null;
      }

      MenuItem menuItem = new MenuItem(state, icon, text, firstResponder, messageBody, messageData);
      menuItems.Add(menuItem);

      return menuItem;
    }

    public void Clear() {
      menuItems.Clear();
    }

    /// <summary>
    /// Index is zero-based here, while currOption counts from 1.
    /// </summary>
    public MenuItem GetMenuItem(int index) {
      if (index < 0 || index >= menuItems.Count) {
        RaiseError(ErrorCode.IllegalQuantity);
        return null;
      }

      return menuItems[index];
    }

    public void RemoveMenuItem(MenuItem menuItem) {
      menuItems.Remove(menuItem);
    }

    /// <summary>
    /// An empty menu draws nothing and leaves currOption and subMenu as they were.
    /// </summary>
    public void Render(Ortho gl) {
      if (menuItems.Count == 0)
        return;

      Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);

      gl.SetFont(font);
      gl.SetTileset(sandbox.GetResourceTileset("Icons"));

      // Text width starts at 128 and grows to the widest text; for example, texts 90 and 150 wide
      // give w = 150, and x2 = 150 + 31 + 16 + 16 = 213.
      int w = 128; // menu width
      int h = 0;

      int iconW = 31;
      int arrowW = 16;
      int checkW = 16;

      // calculate width, height

      foreach (MenuItem mi in menuItems) {
        int tw = font.GetWidth(mi.Text);
        if (mi.Menu != 0)
          w += arrowW;
        if (tw > w)
          w = tw;

        // Separators are 10 pixels high; other rows are the font height plus 20.
        h += (mi.State == MenuState.Separator ? 10 : font.GetHeight() + 20);
      }

      int x1 = 0;
      int y1 = 0;

      int x2 = x1 + w + iconW + arrowW + checkW;
      int y2 = y1 + h + 1;

      gl.Ink = 0xFF000000;
      gl.Rectangle(x1, y1, x2, y2);

      int n = 0;

      // Cleared every frame so it only names a row the pointer is over right now.
      currOption = 0;

      int y = y1 + 1;

      bool enabled = false;

      foreach (MenuItem mi in menuItems) {
        // Same height rule as the measuring loop, so the rows fill exactly the box drawn above.
        int mh = mi.State == MenuState.Separator ? 10 : font.GetHeight() + 20;
        int my = y + mh / 2;

        gl.Ink = 0xF8C0C0C0;
        gl.RectangleFill(x1 + 1, y, x1 + iconW - 1, y + mh - 1);

        gl.Ink = 0xFFFFFFFF;
        gl.RectangleFill(x1 + iconW, y, x2 - 1, y + mh - 1);

        if (mi.State == MenuState.Separator) {
          gl.Ink = 0xFFAAAAAA;
          gl.Line(x1 + iconW + 4, my, x2 - 4, my);

          // Hovering a separator closes any open submenu.
          if (IsHoverOnly && GetHoverRegion == (n + 1))
            subMenu = 0;
        } else {
          int ix = x1 + iconW / 2 - 1;
          int cx = x1 + iconW + checkW / 2;

          switch (mi.State) {
          case MenuState.Disabled:
            gl.Ink = 0xFF000000;
            if (mi.Icon != 0)
              gl.CenterTile(ix, my, mi.Icon);
            gl.Print(cx, my, mi.Text, HorizontalAlignment.Left, VerticalAlignment.Center);
            enabled = false;
            break;

          case MenuState.Grayed:
            gl.Ink = 0xFF808080;
            if (mi.Icon != 0)
              gl.CenterTile(ix, my, mi.Icon);
            gl.Print(cx, my, mi.Text, HorizontalAlignment.Left, VerticalAlignment.Center);
            enabled = false;
            break;

          case MenuState.Enabled:
            gl.Ink = 0xFF000000;
            if (mi.Icon != 0)
              gl.CenterTile(ix, my, mi.Icon);
            gl.Print(cx, my, mi.Text, HorizontalAlignment.Left, VerticalAlignment.Center);
            enabled = true;
            break;

          case MenuState.Checked:
            gl.Ink = 0xFF000000;
            // Checked items draw the character 'L' as a tile index in the icon column instead of
            // their own icon; Unchecked items draw no icon.
            gl.CenterTile(ix, my, 'L');
            gl.Print(cx, my, mi.Text, HorizontalAlignment.Left, VerticalAlignment.Center);
            enabled = true;
            break;

          case MenuState.Unchecked:
            gl.Ink = 0xFF000000;
            gl.Print(cx, my, mi.Text, HorizontalAlignment.Left, VerticalAlignment.Center);
            enabled = true;
            break;
          }

          if (mi.Menu != 0)
            gl.CenterTile(x2 - iconW / 2, my, 2);

          // Region n + 1 matches the DepthLink call below, so a hovered row's region equals its
          // currOption value. Only enabled rows are highlighted and can open a submenu.
          if (IsHoverOnly && GetHoverRegion == (n + 1)) {
            subMenu = 0;
            if (enabled) {
              currOption = n + 1;
              gl.Ink = 0x55C46830;
              gl.RectangleFill(x1 + 1, y, x2 - 1, y + mh - 1);
              subMenu = mi.Menu;
            }

            if (subMenu != 0) {
              // Places the submenu against the menu's right edge, level with the hovered row.
              int thatId = subMenu;
              (sandbox.ObjectPool[thatId] as Menu).Move(x2 - x1, y - 1);
            }
          }
        }

        // Regions start at 1 so that 0 can stay the "no row" value of currOption.
        gl.DepthLink(thisId, n + 1);
        gl.GhostRectangle(x1 + 1, y, x2 - 1, y + mh - 1);

        n++;
        y += mh;
      }

      // Drawn after every row of this menu.
      if (subMenu != 0) {
        int thatId = subMenu;
        Menu w2 = sandbox.ObjectPool[thatId] as Menu;
        w2.VRender(w2.LiquidClass, gl);
      }
    }

    /// <summary>
    /// Acts only when the release lands on this menu over a highlighted row. Enabled hides menus,
    /// then sends the message to the responder. Checked and Unchecked flip their state and echo the
    /// message. Grayed and Disabled items are never highlighted, so they never reach here.
    /// </summary>
    public override void onMouseUp(Object from, Object to, int region) {
      if (to == this && currOption != 0) {
        MenuItem mi = menuItems[currOption - 1];

        Object firstResponder = mi.FirstResponder;
        if (firstResponder == null)
          firstResponder = this;

        string messageBody = mi.MessageBody;
        string messageData = mi.MessageData;

        switch (mi.State) {
        case MenuState.Enabled:
          BroadcastEvent("menuHide", "");
          SendMessage(firstResponder, messageBody, messageData);
          break;

        case MenuState.Checked:
          mi.State = MenuState.Unchecked;
          EchoMessage(messageBody, messageData);
          break;

        case MenuState.Unchecked:
          mi.State = MenuState.Checked;
          EchoMessage(messageBody, messageData);
          break;
        }

        menuItems[currOption - 1] = mi;
      }
    }

    protected override void shutdown() {
      menuItems = null;

      base.shutdown();
    }
  }
}
