/*
 * Draws a screen's strip of pop-up menu titles and tracks which menu is open. Each render lays the
 * captions side by side and records the title under the mouse in currOption. It also registers
 * every title as a hit region numbered by its 1-based index. A press on a title copies that number
 * into subMenu and saves the current focus, and renderMenus then draws that menu beneath its
 * title. A second press sets state, and the release after it, or a menuHide event from the menu,
 * restores the saved focus and closes the menu.
 */
using System;
using System.Collections.Generic;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using Math = System.Math;

namespace BrivoZo.Liquid
{
    /// <summary>Represents a horizontal collection of pop-up menus within a screen.</summary>
    public class MenuBar : GraphicElement
    {
        /// <summary>
        /// The default background color of the menu bar is opaque white.
        /// It is not intended to be changed at runtime.
        /// </summary>
        public const uint BACKGROUND_COLOR = 0xffffffff;

        protected const int GAP = 4;

        /// <summary>
        /// True if the menu is backed by a backdrop, false otherwise.
        /// </summary>
        public bool IsBackdrop
        {
            // Processes that are not an AppKit count as backdrops, so the constructor gives them
            // no flip buttons.
            get { return (process is AppKit) ? ((AppKit)process).IsBackdrop : true; }
        }

        /// <summary>
        /// True if the menu bar belongs to an applet, false otherwise.
        /// </summary>
        public bool IsAppletMenuBar
        {
            // An applet menu bar gets no Close button in the constructor.
            get { return process is AppletKit; }
        }

        /// <summary>
        /// Gates menu opening, the toolbar buttons in onClicked and the hover highlighting and open
        /// menu in renderMenus.
        /// </summary>
        protected bool active;
        public bool Active
        {
            get { return active; }
            // The right toolbar's buttons follow this flag; a Dashboard menu bar has no toolbar,
            // hence the null checks.
            set
            {
                active = value;
                if (active)
                {
                    if (rightToolBar != null) rightToolBar.EnableAll();
                }
                else
                {
                    if (rightToolBar != null) rightToolBar.DisableAll();
                }
            }
        }

        /// <summary>
        /// When false, a press on the bar still starts a drag if Control is held outside a
        /// Dashboard, but a double-click no longer bounces the screen.
        /// </summary>
        protected bool draggable;
        public bool Draggable
        {
            get { return draggable; }
            set
            {
                draggable = value;
            }
        }

        /// <summary>
        /// Becomes true after a second press while a menu is open, so that the next release closes
        /// that menu.
        /// </summary>
        protected bool state;
        /// <summary>
        /// 1-based index of the title under the mouse as found by the last render, 0 when none.
        /// </summary>
        protected int currOption;
        protected int subMenu; /* The 1-based index of the (possibly open) menu */
        /// <summary>
        /// Focus owner saved when a menu opens and handed back when it closes.
        /// </summary>
        protected Object lostFocus;

        /// <summary>
        /// Menus in left-to-right title order; index 0 is drawn bold and is the one Rename changes.
        /// </summary>
        protected List<Menu> menus;
        public List<Menu> Menus
        {
            get { return menus; }
        }

        protected ToolBar rightToolBar;

        public MenuBar(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        /// <summary>
        /// Programmer-friendly description.
        /// </summary>
        /// <returns>The string "MenuBar".</returns>
        public override string Inspect()
        {
            return "MenuBar";
        }

        public void Constructor()
        {
            /* Superconstructor */
            base.Constructor();

            /* Instance variables */
            acceptDoubleClick = true;
            active = true;
            draggable = true;
            state = false;
            currOption = 0;
            subMenu = 0;
            lostFocus = null;
            menus = new List<Menu>();

            if (!(process is Dashboard))
            {
                // Right-aligned toolbar anchored at the screen's right edge; the region ids 101,
                // 102 and 103 given to its buttons below are the cases handled in onClicked.
                rightToolBar = sandbox.ObjectFactory.NewToolBar(0, Program.ToolBarHeight, HorizontalAlignment.Right, thisId);
                rightToolBar.Show();
                rightToolBar.Move(Program.ScreenWidth - 1, 0);
                if (!IsBackdrop)
                {
                    rightToolBar.AddSeparator();
                    rightToolBar.AddButton("FlipToBack", 101, "Flip To Back", null, "");
                    rightToolBar.AddButton("FlipToFront", 102, "Flip To Front", null, "");
                }
                if (!IsAppletMenuBar)
                {
                    rightToolBar.AddSeparator();
                    rightToolBar.AddButton("Close", 103, "Close", null, "");
                }
            }

            // One below SandBar, which uses int.MaxValue.
            Priority = int.MaxValue - 1;
        }

        private void clearMenus()
        {
            // Each menu carries a pool Copy taken in AddMenu, so each is freed here before the
            // list is emptied.
            foreach (Menu menu in menus)
            {
                sandbox.ObjectPool.Free(menu);
            }
            menus.Clear();
        }

        /// <summary>
        /// Add a pop-up menu to this menubar.
        /// </summary>
        /// <param name="menu">The menu to add to this menubar.</param>
        public void AddMenu(Menu menu)
        {
            // Any open menu or hovered title is forgotten, since the stored 1-based indexes may no
            // longer match the list.
            state = false;
            currOption = 0;
            subMenu = 0;

            // The pool Copy here is paired with the Free in RemoveMenu or clearMenus, and the
            // menuHide subscription lets eventHandler close the open state when the menu hides
            // itself.
            sandbox.ObjectPool.Copy(menu);
            menus.Add(menu);
            SubscribeEvent(menu, "menuHide");
        }

        /// <summary>
        /// Predicate for determining if the given menu is a member of this menubar.
        /// </summary>
        /// <param name="menu">The menu to look for.</param>
        /// <returns>Boolean value true if this menubar contains the given menu, false otherwise.</returns>
        public bool Contains(Menu menu)
        {
            return menus.Contains(menu);
        }

        /// <summary>
        /// Returns the zero-based indexed menu of this menubar.
        /// </summary>
        /// <param name="index">The zero-based index, by which all calls should be based on.</param>
        /// <returns>Returns this menubar's menu at the given index, else error.</returns>
        public Menu GetMenu(int index)
        {
            // An out-of-range index raises IllegalQuantity and yields null instead of throwing.
            if (index < 0 || index >= menus.Count)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return null;
            }
            return menus[index];
        }

        public Menu NewMenu(string caption)
        {
            // The new menu belongs to this bar's id but is not added to menus; AddMenu must be
            // called for it to appear.
            return sandbox.ObjectFactory.NewMenu(caption, thisId);
        }

        /// <summary>
        /// Remove the given pop-up menu from this menubar.
        /// </summary>
        /// <param name="menu">The menu to remove.</param>
        public void RemoveMenu(Menu menu)
        {
            // Menus not in the list are ignored, so no Free happens without the matching Copy from
            // AddMenu.
            if (menus.Contains(menu))
            {
                state = false;
                currOption = 0;
                subMenu = 0;

                menus.Remove(menu);
                UnsubscribeEvent(menu, "menuHide");
                sandbox.ObjectPool.Free(menu);
            }
        }

        /// <summary>
        /// Change the caption of the first menu in this menubar.
        /// </summary>
        /// <param name="caption">The new string to use as the first menu's caption.</param>
        public void Rename(string caption)
        {
            // Does nothing on an empty bar.
            if (menus.Count > 0)
            {
                menus[0].Caption = caption;
            }
        }

        /* Event Handling */

        public override void onMouseDown(Object from, Object to, int region)
        {
            if (to == this)
            {
                // Region 0 is the bar's own background; title regions are numbered from 1 by
                // renderMenus.
                if (region == 0)
                {
                    // Reads as draggable || (Control held && not a Dashboard), so holding Control
                    // forces a drag on a non-draggable bar.
                    if (draggable || Input.ControlKey && !(process is Dashboard))
                    {
                        EchoMessage("dragDown", "");
                    }
                }
                else if (active)
                {
                    // With no menu open, the press opens the hovered title if there is one; with a
                    // menu open, it only arms state so the release closes it.
                    if (subMenu == 0)
                    {
                        if (currOption > 0)
                        {
                            // Focus is saved only when taken from another object, so reopening
                            // does not overwrite the saved owner with this bar.
                            if (sandbox.Focus != this)
                            {
                                lostFocus = sandbox.Focus;
                                sandbox.Focus = this;
                            }
                            subMenu = currOption;
                            state = false;
                        }
                    }
                    else
                    {
                        state = true;
                    }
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
                // Every release on region 0 sends dragUp, even without a prior dragDown; Screen
                // ignores dragUp unless it is moving.
                if (region == 0)
                {
                    EchoMessage("dragUp", "");
                }
                else
                {
                    if (active && subMenu != 0)
                    {
                        // The release of the press that opened the menu leaves it open because
                        // state is still false; only the release after a second press closes it.
                        if (state == true)
                        {
                            sandbox.Focus = lostFocus;
                            subMenu = 0;
                            state = false;
                        }
                    }
                }
            }
            else
            {
                base.onMouseUp(from, to, region);
            }
        }

        public override void onClicked(Object from, Object to, int region)
        {
            // Region ids match the buttons added in the constructor; clicks are ignored while the
            // bar is inactive.
            if (to == rightToolBar && active)
            {
                switch (region)
                {
                    case 101:
                        EchoMessage("flipToBack", "");
                        break;
                    case 102:
                        EchoMessage("flipToFront", "");
                        break;
                    case 103:
                        // Closing is requested from the owning process rather than done here.
                        process.SendMessage(process, "processCloseRequest", "");
                        break;
                }
            }
            else
            {
                base.onClicked(from, to, region);
            }
        }

        public override void onDoubleClicked(Object from, Object to, int region)
        {
            if (to == this)
            {
                // acceptDoubleClick, set in the constructor, lets this arrive; Screen.Bounce
                // toggles the screen between its ceiling and floor.
                if (region == 0 && draggable)
                {
                    if (process is AppKit) ((AppKit)process).Screen.Bounce();
                }
            }
            else
            {
                base.onDoubleClicked(from, to, region);
            }
        }

        protected override void eventHandler(Event evt)
        {
            base.eventHandler(evt);

            // The hidden menu ends the bar's open state and focus returns to whatever held it
            // before the menu opened.
            if (evt.Type == "menuHide")
            {
                sandbox.Focus = lostFocus;
                subMenu = 0;
                state = false;
            }
        }

        protected override void render(Ortho gl)
        {
            // Bar height is fixed at 32: rows 0 to 30 are filled, the bottom rule goes on row 31,
            // and 32 is passed to renderMenus as the strip height.
            int x1 = Program.ScreenWidth - 1;
            int y1 = 32;

            gl.Ink = BACKGROUND_COLOR;
            gl.RectangleFill(0, 0, x1, y1 - 2);
            gl.Ink = 0xff000000;
            gl.Line(0, y1 - 1, x1, y1 - 1);

            if (menus.Count != 0)
            {
                renderMenus(gl, 0, y1);
            }
        }

        private void renderMenus(Ortho gl, int startX, int h)
        {
            // Titles are laid out end to end from startX, each padded with three spaces per side;
            // startX_list keeps each title's left edge and oldX its right edge.
            int middle = h / 2;
            int[] startX_list = new int[menus.Count];
            int currX = startX;
            int oldX = 0;
            startX_list[0] = currX;

            /* Render front */
            if (menus.Count > 0)
            {
                Font bold = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold);
                gl.SetFont(bold);
                Menu menu = menus[0];
                string padCaption = "   " + menu.Caption + "   ";
                currX = startX;
                // Example: with startX 0 and a bold padded width of 60, the first title spans 0 to
                // 59 and the next one starts at 60.
                oldX = currX + bold.GetWidth(padCaption) - 1;
                startX_list[0] = currX;
                gl.Ink = 0xff000000;
                gl.Print(currX, middle, padCaption, HorizontalAlignment.Left, VerticalAlignment.Center);

                if (menus.Count > 1)
                {
                    Font regular = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
                    gl.SetFont(regular);
                    for (int i = 1; i < menus.Count; i++)
                    {
                        menu = menus[i];   
                        padCaption = "   " + menu.Caption + "   ";
                        currX = oldX + 1;
                        oldX = currX + regular.GetWidth(padCaption) - 1;
                        startX_list[i] = currX;
                        gl.Print(currX, middle, padCaption, HorizontalAlignment.Left, VerticalAlignment.Center);
                    }
                }
            }

            // An inactive bar shows its titles only, with no highlight and no open menu.
            if (!active) return;

            int endX = oldX;
            // oldSubMenu keeps last frame's hovered title, and currOption is cleared only while no
            // menu is open, so leaving the strip keeps an open menu on its last title.
            int oldSubMenu = currOption;
            if (subMenu == 0) currOption = 0;

            /* Render rollovers */
            if (IsHoverOnly)
            {
                for (int i = 0; i < menus.Count; i++)
                {
                    currX = startX_list[i];
                    // Each hover span runs from this title's left edge up to the next title's, and
                    // for the last title up to endX.
                    oldX = i < menus.Count - 1 ? startX_list[i + 1] : endX;

                    int mouseX = process.GetMouseX();
                    if (mouseX >= currX && mouseX < oldX)
                    {
                        currOption = i + 1; // zero-based to one-based
                        gl.Ink = 0x55c46830;
                        gl.RectangleFill(currX, 0, oldX, h - 2);
                        currOption = i + 1; // zero-based to one-based
                        // The title becomes a hit region numbered currOption, which onMouseDown
                        // receives as its region.
                        gl.DepthLink(thisId, currOption);
                        gl.GhostRectangle(currX, 0, oldX, h - 2);
                        Menu menu2 = menus[i];
                        // The menu is placed just under its title so it is in position if it
                        // opens.
                        menu2.Move(currX, h - 1);
                    }
                }
            }

            // While a menu is open, sliding onto another title switches the open menu to that
            // title.
            if ((subMenu != 0) && (oldSubMenu != currOption))
            {
                subMenu = currOption;
            }

            /* Render submenu */
            if (subMenu >= 1)
            {
                int subMenuIndex = subMenu - 1; // remember zero-based vs one-based
                Menu menu = menus[subMenuIndex];
                currX = startX_list[subMenuIndex];
                oldX = subMenuIndex < menus.Count - 1 ? startX_list[subMenuIndex + 1] : endX;
                gl.Ink = 0x55c46830;
                gl.RectangleFill(currX, 0, oldX, h - 2);
                // Hits over the open menu go to the menu itself, with region 0.
                gl.DepthLink(menu.ThisId, 0);
                // The menu is drawn at its own position attributes, set by the Move during hover.
                int xPos = menu.GetAttribute("x-position").CastToInt();
                int yPos = menu.GetAttribute("y-position").CastToInt();
                gl.PushMatrix();
                gl.Translate(xPos, yPos);
                menu.Render(gl);
                gl.PopMatrix();
            }
        }

        protected override void shutdown()
        {
            // Menus and the toolbar are freed before base.shutdown, and menus is set to null only
            // after it returns.
            clearMenus();
            sandbox.ObjectPool.Free(rightToolBar);
            rightToolBar = null;
            base.shutdown();
            menus = null;
        }
    }
}
