/*
 * Shows a tree of processes and of the sandbox framebuffers, screens and windows they own, with
 * thumbnails of their framebuffers, and keeps that tree in step with events from the sandbox root,
 * the compositor and each window kit. Nodes are added under numeric ids handed out by add or
 * insert. Every node-producing event routes through addProcess, so a process node exists before
 * any child is hung under it. Each layout-changing edit calls calcScrollBars, which measures the
 * tree through GetWidth and GetHeight. render assigns each node a block of three depth-link
 * regions, and the mouse handlers map a hit region back to its node through findRegion.
 */
using System;
using System.Collections.Generic;

using BrivoZo.Exec;
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
  /// <summary>
  /// Tree view of switcher nodes; all layout is derived from the tree on demand, not cached per
  /// node.
  /// </summary>
  public class SwitcherView: View
  {
    /// <summary>
    /// Spacing in pixels around rows, text and thumbnails; GetWidth, GetHeight and renderNode all
    /// depend on it, so changing it moves hit areas too.
    /// </summary>
    public const int PAD = 8;
    /// <summary>
    /// Extra horizontal indent per tree level; the root row starts at one INDENT in GetWidth but at
    /// zero in renderNode.
    /// </summary>
    public const int INDENT = 15;
    /// <summary>
    /// Number of region ids reserved per node: base+0 is the expand arrow, base+1 the row, base+2
    /// the thumbnail.
    /// </summary>
    public const int DEPTH_LINKS_PER_NODE = 3;
    /// <summary>
    /// Side length of the square box each framebuffer thumbnail is fitted into.
    /// </summary>
    public const int THUMBNAIL_SIZE = 128;

    public SwitcherView(Sandbox sandbox, int id)
    : base(sandbox, id)
    {
    }

    /// <summary>
    /// Plain data holder for one tree row; at most one of Process, SandboxFramebuffer, Screen or
    /// Window is set by the public Add and Insert overloads.
    /// </summary>
    public class SwitcherNode
    {
      /// <summary>
      /// Assigned by add or insert from the view's counter; never reset on the node.
      /// </summary>
      int nodeId;
      SwitcherNode parent;
      int icon;
      uint ink;
      string caption;
      /// <summary>
      /// Written by renderNode with the node's base region id, so it only matches clicks after a
      /// render has reached this node.
      /// </summary>
      int region;
      bool expanded;
      /// <summary>
      /// Null rather than empty means a leaf: Remove sets it back to null when the last child goes,
      /// and renderNode draws the expand arrow only when it is non-null.
      /// </summary>
      List<SwitcherNode>nodes;
      Process process;
      SandboxFramebuffer sandboxFramebuffer;
      Screen screen;
      Window window;
      GLFramebuffer glFramebuffer;

      public int NodeId {
        get {
          return nodeId;
        }
        set {
          nodeId = value;
        }
      }

      public SwitcherNode Parent {
        get {
          return parent;
        }
        set {
          parent = value;
        }
      }

      public int Icon {
        get {
          return icon;
        }
        set {
          icon = value;
        }
      }

      public uint Ink {
        get {
          return ink;
        }
        set {
          ink = value;
        }
      }

      public string Caption {
        get {
          return caption;
        }
        set {
          caption = value;
        }
      }

      public int Region {
        get {
          return region;
        }
        set {
          region = value;
        }
      }

      public bool Expanded {
        get {
          return expanded;
        }
        set {
          expanded = value;
        }
      }

      public List<SwitcherNode>Nodes {
        get {
          return nodes;
        }
        set {
          nodes = value;
        }
      }

      public Process Process {
        get {
          return process;
        }
        set {
          process = value;
        }
      }

      public SandboxFramebuffer SandboxFramebuffer {
        get {
          return sandboxFramebuffer;
        }
        set {
          sandboxFramebuffer = value;
        }
      }

      public Screen Screen {
        get {
          return screen;
        }
        set {
          screen = value;
        }
      }

      public Window Window {
        get {
          return window;
        }
        set {
          window = value;
        }
      }

      public GLFramebuffer GLFramebuffer {
        get {
          return glFramebuffer;
        }
        set {
          glFramebuffer = value;
        }
      }

      public SwitcherNode()
      {
      }
    }

    /// <summary>
    /// Last id handed out; Clear resets it to 0 so the first node added gets 1, and 0 stays free to
    /// mean "no parent" or "whole tree".
    /// </summary>
    protected int uniqueId;
    protected SwitcherNode rootNode;
    protected SwitcherNode selected;
    /// <summary>
    /// When true, each add, insert and Remove recomputes scroll bars right away.
    /// </summary>
    protected bool calc;
    protected bool showIcons;
    /// <summary>
    /// Measured once in Constructor from the "H" width and ascender plus descender; the row height
    /// everywhere is fontHeightInPixels + PAD.
    /// </summary>
    protected int fontWidthInPixels;
    protected int fontHeightInPixels;

    public SwitcherNode RootNode {
      get {
        return rootNode;
      }
    }

    public SwitcherNode Selected {
      get {
        return selected;
      }
    }

    public override string Inspect()
    {
      // Debug text reporting the measured document size, not the view size.
      return "SwitcherView (Size: " + documentWidth + "x" + documentHeight + ")";
    }

    /// <summary>
    /// Sets up the empty view and its font metrics, then hooks the events that drive the tree. It
    /// must run before any Add, since the row layout needs the font sizes.
    /// </summary>
    public void Constructor(int width, int height)
    {
      Constructor(width, height, 0, 0, null);
      // Safe before the font is measured because GetWidth and GetHeight return 0 while rootNode is
      // null.
      Clear();

      calc = true;
      showIcons = true;
      Font normalFont = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
      fontWidthInPixels = normalFont.GetWidth('H');
      fontHeightInPixels = normalFont.Ascender + normalFont.Descender;
      SetFont(normalFont);
      SetForegroundColor(Color.Black);
      // Without this the view would not deliver onDoubleClicked, which is the only way to toggle a
      // node by its row.
      acceptDoubleClick = true;

      RegisterEvent("switcherViewSelected");
      RegisterEvent("switcherViewClicked");
      RegisterEvent("switcherViewDoubleClicked");

      // processAdd and processRemove from the root carry an object-pool id of the process in their
      // parameters.
      Root root = sandbox.Root;
      SubscribeEvent(root, "processAdd");
      SubscribeEvent(root, "processRemove");

      // The view's own process is cast to Compositor; the screen, window and sandbox framebuffer
      // events come from it.
      Compositor compositor = process as Compositor;
      SubscribeEvent(compositor, "sandboxFramebufferAdd");
      SubscribeEvent(compositor, "sandboxFramebufferRemove");
      SubscribeEvent(compositor, "screenAdd");
      SubscribeEvent(compositor, "screenInsert");
      SubscribeEvent(compositor, "screenRemove");
      SubscribeEvent(compositor, "windowAdd");
      SubscribeEvent(compositor, "windowRemove");
    }

    /// <summary>
    /// Derives the visible area and document size from the current tree and pushes them to the
    /// scroll bars.
    /// </summary>
    protected override void calcScrollBars()
    {
      viewWidth = width;
      viewHeight = height;
      if (hasHSB)
      {
        // Reserves 17 pixels for each visible scroll bar and STATUSBAR for a status bar before the
        // scroll ranges are set.
        viewHeight -= 17;
      }
      if (hasVSB)
      {
        viewWidth -= 17;
      }
      if (hasStatusBar)
      {
        viewHeight -= STATUSBAR;
      }

      // Walks the whole visible tree, so every call costs time in proportion to the number of
      // expanded nodes.
      documentWidth = GetWidth();
      hsbLeft = xOffset;
      hsbRight = xOffset + viewWidth - 1;

      documentHeight = GetHeight();
      vsbTop = yOffset;
      vsbBottom = yOffset + viewHeight - 1;

      updateScrollBars();
    }

    /// <summary>
    /// Returns the pixel height of the visible tree in pre-order, threading the running total
    /// through the height argument. Each row adds fontHeightInPixels + PAD, and any node with a
    /// framebuffer adds THUMBNAIL_SIZE + PAD + PAD / 2. With a font height of 18, a root with one
    /// expanded child that has a thumbnail gives 26 + 26 + 140 = 192.
    /// </summary>
    public virtual int GetHeight(SwitcherNode switcherNode = null, int height = 0)
    {
      if (rootNode == null)
      {
        return 0;
      }
      if (switcherNode == null)
      {
        switcherNode = rootNode;
      }

      height += fontHeightInPixels + PAD;
      if (switcherNode.GLFramebuffer != null)
      {
        height += THUMBNAIL_SIZE + PAD + PAD / 2;
      }

      // Children of a collapsed node add nothing, matching what renderNode shows.
      if (switcherNode.Expanded == true && switcherNode.Nodes != null)
      {
        foreach (SwitcherNode sh in switcherNode.Nodes)
        {
          height = GetHeight(sh, height);
        }
      }

      return height;
    }

    /// <summary>
    /// Returns the widest row of the visible tree, carrying the running maximum in width and adding
    /// INDENT per level.
    /// </summary>
    public virtual int GetWidth(SwitcherNode switcherNode = null, int indent = INDENT, int width = 0)
    {
      if (rootNode == null)
      {
        return 0;
      }
      if (switcherNode == null)
      {
        switcherNode = rootNode;
      }

      int icon = switcherNode.Icon;
      // Icon rows reserve 32 - PAD = 24 extra pixels; -1 means the node has no icon.
      int w1 = icon != -1 && showIcons == true ? 32 - PAD : 0;
      string str = switcherNode.Caption;
      int w2 = an.GetWidth(str);

      if (switcherNode.GLFramebuffer != null)
      {
        // A thumbnail is at least as wide as its box plus padding, so a short caption cannot make
        // the row narrower than the image.
        w2 = System.Math.Max(w2, THUMBNAIL_SIZE + PAD + PAD / 2);
      }

      // For example, at the root (indent 15) with an icon and a 60-pixel caption: 8 + 15 + 8 + 24
      // + 60 + 8 = 123.
      int w = PAD + indent + PAD + w1 + w2 + PAD;
      if (w > width)
      {
        width = w;
      }

      if (switcherNode.Expanded == true && switcherNode.Nodes != null)
      {
        foreach (SwitcherNode sh in switcherNode.Nodes)
        {
          width = GetWidth(sh, indent + INDENT, width);
        }
      }

      return width;
    }

    /// <summary>
    /// Gives the node the next id and links it under parentId, or makes it the root when parentId
    /// is 0, replacing any previous root. Returns the new id, or 0 if the parent is not found.
    /// </summary>
    int add(int parentId, SwitcherNode switcherNode)
    {
      // The counter advances before the parent lookup, so a failed add still uses up an id.
      uniqueId++;
      switcherNode.NodeId = uniqueId;

      if (parentId == 0)
      {
        rootNode = switcherNode;
      }
      else
      {
        SwitcherNode sh = FindUsing(parentId);
        if (sh == null)
        {
          // Raises ItemNotFound and returns 0, so callers can tell failure apart from a real id,
          // which is always at least 1.
          RaiseError(ErrorCode.ItemNotFound, "");
          return 0;
        }
        switcherNode.Parent = sh;
        if (sh.Nodes == null)
        {
          sh.Nodes = new List<SwitcherNode>();
        }
        sh.Nodes.Add(switcherNode);
      }

      // Scroll bars are recomputed only while calc is on.
      if (calc == true)
      {
        calcScrollBars();
      }
      return uniqueId;
    }

    /// <summary>
    /// Adds a label-only node with no object attached, so no FindUsing overload for an object can
    /// find it.
    /// </summary>
    public int Add(int parentId, int icon, uint ink, string caption, bool expanded)
    {
      return add(
        parentId,
        new SwitcherNode()
        {
          Icon = icon,
          Ink = ink,
          Caption = caption,
          Expanded = expanded,
          Process = null,
          SandboxFramebuffer = null,
          Screen = null,
          Window = null,
          GLFramebuffer = null
        }
      );
    }

    /// <summary>
    /// Attaches a process; addProcess uses this so later lookups by process can find the node.
    /// </summary>
    public int Add(int parentId, int icon, uint ink, string caption, bool expanded, Process process)
    {
      return add(
        parentId,
        new SwitcherNode()
        {
          Icon = icon,
          Ink = ink,
          Caption = caption,
          Expanded = expanded,
          Process = process,
          SandboxFramebuffer = null,
          Screen = null,
          Window = null,
          GLFramebuffer = null
        }
      );
    }

    /// <summary>
    /// Sandbox framebuffer nodes carry their own GL framebuffer for the thumbnail.
    /// </summary>
    public int Add(int parentId, int icon, uint ink, string caption, bool expanded, SandboxFramebuffer sandboxFramebuffer, GLFramebuffer glFramebuffer)
    {
      return add(
        parentId,
        new SwitcherNode()
        {
          Icon = icon,
          Ink = ink,
          Caption = caption,
          Expanded = expanded,
          Process = null,
          SandboxFramebuffer = sandboxFramebuffer,
          Screen = null,
          Window = null,
          GLFramebuffer = glFramebuffer
        }
      );
    }

    /// <summary>
    /// Screen nodes keep the screen for the click actions in onClicked and for
    /// UpdateScreenFramebuffer.
    /// </summary>
    public int Add(int parentId, int icon, uint ink, string caption, bool expanded, Screen screen, GLFramebuffer glFramebuffer)
    {
      return add(
        parentId,
        new SwitcherNode()
        {
          Icon = icon,
          Ink = ink,
          Caption = caption,
          Expanded = expanded,
          Process = null,
          SandboxFramebuffer = null,
          Screen = screen,
          Window = null,
          GLFramebuffer = glFramebuffer
        }
      );
    }

    /// <summary>
    /// Window nodes keep the window for click actions, closing via windowStateChanged and
    /// UpdateWindowFramebuffer.
    /// </summary>
    public int Add(int parentId, int icon, uint ink, string caption, bool expanded, Window window, GLFramebuffer glFramebuffer)
    {
      return add(
        parentId,
        new SwitcherNode()
        {
          Icon = icon,
          Ink = ink,
          Caption = caption,
          Expanded = expanded,
          Process = null,
          SandboxFramebuffer = null,
          Screen = null,
          Window = window,
          GLFramebuffer = glFramebuffer
        }
      );
    }

    /// <summary>
    /// Empties the tree and resets ids and selection. It raises no event, unlike removing a
    /// selected node through Remove.
    /// </summary>
    public void Clear()
    {
      uniqueId = 0;
      rootNode = null;
      selected = null;
      calcScrollBars();
    }

    /// <summary>
    /// Depth-first, pre-order search for the node whose stored region equals the given base region
    /// id; returns the first match or null.
    /// </summary>
    protected SwitcherNode findRegion(int region, SwitcherNode node = null)
    {
      if (rootNode == null)
      {
        return null;
      }
      if (node == null)
      {
        node = rootNode;
      }

      if (node.Region == region)
      {
        return node;
      }

      if (node.Nodes != null)
      {
        foreach (SwitcherNode sh in node.Nodes)
        {
          SwitcherNode sh2 = findRegion(region, sh);
          if (sh2 != null)
          {
            return sh2;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Depth-first, pre-order search by node id starting at node, or at the root when node is null;
    /// returns null when the tree is empty or nothing matches.
    /// </summary>
    public SwitcherNode FindUsing(int nodeId, SwitcherNode node = null)
    {
      if (rootNode == null)
      {
        return null;
      }
      if (node == null)
      {
        node = rootNode;
      }

      if (node.NodeId == nodeId)
      {
        return node;
      }

      if (node.Nodes != null)
      {
        foreach (SwitcherNode sh in node.Nodes)
        {
          SwitcherNode sh2 = FindUsing(nodeId, sh);
          if (sh2 != null)
          {
            return sh2;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Same pre-order walk, matching by the attached process with ==.
    /// </summary>
    public SwitcherNode FindUsing(Process process, SwitcherNode node = null)
    {
      if (rootNode == null)
      {
        return null;
      }
      if (node == null)
      {
        node = rootNode;
      }

      if (node.Process == process)
      {
        return node;
      }

      if (node.Nodes != null)
      {
        foreach (SwitcherNode sh in node.Nodes)
        {
          SwitcherNode sh2 = FindUsing(process, sh);
          if (sh2 != null)
          {
            return sh2;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Same walk, matching by attached sandbox framebuffer.
    /// </summary>
    public SwitcherNode FindUsing(SandboxFramebuffer sandboxFramebuffer, SwitcherNode node = null)
    {
      if (rootNode == null)
      {
        return null;
      }
      if (node == null)
      {
        node = rootNode;
      }

      if (node.SandboxFramebuffer == sandboxFramebuffer)
      {
        return node;
      }

      if (node.Nodes != null)
      {
        foreach (SwitcherNode sh in node.Nodes)
        {
          SwitcherNode sh2 = FindUsing(sandboxFramebuffer, sh);
          if (sh2 != null)
          {
            return sh2;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Same walk, matching by attached screen.
    /// </summary>
    public SwitcherNode FindUsing(Screen screen, SwitcherNode node = null)
    {
      if (rootNode == null)
      {
        return null;
      }
      if (node == null)
      {
        node = rootNode;
      }

      if (node.Screen == screen)
      {
        return node;
      }

      if (node.Nodes != null)
      {
        foreach (SwitcherNode sh in node.Nodes)
        {
          SwitcherNode sh2 = FindUsing(screen, sh);
          if (sh2 != null)
          {
            return sh2;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Same walk, matching by attached window.
    /// </summary>
    public SwitcherNode FindUsing(Window window, SwitcherNode node = null)
    {
      if (rootNode == null)
      {
        return null;
      }
      if (node == null)
      {
        node = rootNode;
      }

      if (node.Window == window)
      {
        return node;
      }

      if (node.Nodes != null)
      {
        foreach (SwitcherNode sh in node.Nodes)
        {
          SwitcherNode sh2 = FindUsing(window, sh);
          if (sh2 != null)
          {
            return sh2;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Same value as the Selected property.
    /// </summary>
    public SwitcherNode GetSelectedNode()
    {
      return selected;
    }

    /// <summary>
    /// Icon space drops out of GetWidth and renderNode, so the width is recomputed at once.
    /// </summary>
    public void HideIcons()
    {
      showIcons = false;
      calcScrollBars();
    }

    /// <summary>
    /// Same as add but places the node at a given position among the parent's children.
    /// </summary>
    int insert(int parentId, int index, SwitcherNode switcherNode)
    {
      uniqueId++;
      switcherNode.NodeId = uniqueId;

      if (parentId == 0)
      {
        rootNode = switcherNode;
      }
      else
      {
        SwitcherNode sh = FindUsing(parentId);
        if (sh == null)
        {
          RaiseError(ErrorCode.ItemNotFound, "");
          return 0;
        }
        switcherNode.Parent = sh;
        if (sh.Nodes == null)
        {
          sh.Nodes = new List<SwitcherNode>();
        }
        // List.Insert throws ArgumentOutOfRangeException if index is greater than the current
        // child count.
        sh.Nodes.Insert(index, switcherNode);
      }

      if (calc == true)
      {
        calcScrollBars();
      }
      return uniqueId;
    }

    /// <summary>
    /// Only screens can be inserted at a position; every other kind is appended.
    /// </summary>
    public int Insert(int parentId, int index, int icon, uint ink, string caption, bool expanded, Screen screen, GLFramebuffer glFramebuffer)
    {
      return insert(
        parentId,
        index,
        new SwitcherNode()
        {
          Icon = icon,
          Ink = ink,
          Caption = caption,
          Expanded = expanded,
          Process = null,
          SandboxFramebuffer = null,
          Screen = screen,
          Window = null,
          GLFramebuffer = glFramebuffer
        }
      );
    }

    /// <summary>
    /// Detaches a node and its subtree from the parent. An id of 0 clears the whole tree.
    /// </summary>
    public void Remove(int nodeId)
    {
      if (nodeId == 0)
      {
        Clear();
        return;
      }
      SwitcherNode sh = FindUsing(nodeId);
      SwitcherNode sh2 = sh.Parent;
      sh2.Nodes.Remove(sh);
      // An emptied parent goes back to being a leaf, so the arrow disappears and a later child
      // starts collapsed.
      if (sh2.Nodes.Count == 0)
      {
        sh2.Nodes = null;
        sh2.Expanded = false;
      }
      // A removed selection is announced with an empty parameter, so listeners see the selection
      // become empty.
      if (selected == sh)
      {
        selected = null;
        BroadcastEvent("switcherViewSelected", "");
      }
      if (calc == true)
      {
        calcScrollBars();
      }
    }

    /// <summary>
    /// Flips a node open or closed and remeasures. It does not check that the node has children.
    /// </summary>
    public void Toggle(SwitcherNode branch)
    {
      branch.Expanded = !branch.Expanded;
      calcScrollBars();
    }

    /// <summary>
    /// Swaps the thumbnail source of a screen's node; an unknown screen is ignored and no remeasure
    /// is done.
    /// </summary>
    public void UpdateScreenFramebuffer(Screen screen, GLFramebuffer glFramebuffer)
    {
      SwitcherNode sh = FindUsing(screen);
      if (sh != null)
      {
        sh.GLFramebuffer = glFramebuffer;
      }
    }

    /// <summary>
    /// Same as UpdateScreenFramebuffer, for a window's node.
    /// </summary>
    public void UpdateWindowFramebuffer(Window window, GLFramebuffer glFramebuffer)
    {
      SwitcherNode sh = FindUsing(window);
      if (sh != null)
      {
        sh.GLFramebuffer = glFramebuffer;
      }
    }

    /// <summary>
    /// Returns the node id for a process, creating the node first if needed. The new node goes
    /// under its parent process's node when there is one, otherwise under the root.
    /// </summary>
    int addProcess(Process process, bool expanded = false)
    {
      int parentId = 0;

      SwitcherNode switcherNodebase = FindUsing(process);
      if (switcherNodebase == null)
      {
        string name = process.Name;

        Process parentProcess = process.GetParentProcess();
        SwitcherNode parentSwitcherNode = FindUsing(parentProcess);
        if (parentSwitcherNode == null)
        {
          parentSwitcherNode = rootNode;
        }

        // Ink depends on the process kind: BackgroundProcess, AppKit or AppletKit, or any other.
        uint ink = 0xff00ffff;
        if (process is BackgroundProcess)
        {
          ink = 0xff00ff00;
        }
        else if (process is AppKit || process is AppletKit)
        {
          ink = Color.White;
        }
        parentId = Add(parentSwitcherNode.NodeId, -1, ink, name, expanded, process);
      }
      else
      {
        // An existing node keeps its place, caption and expanded state; expanded only applies to
        // new nodes.
        parentId = switcherNodebase.NodeId;
      }

      return parentId;
    }

    /// <summary>
    /// The owning process node is created expanded, so the new framebuffer child is visible at
    /// once.
    /// </summary>
    int addSandboxFramebuffer(SandboxFramebuffer sandboxFramebuffer)
    {
      int parentId = addProcess(sandboxFramebuffer.Process, true);

      return Add(parentId, 304, 0xffffffff, "Sandbox", false, sandboxFramebuffer, sandboxFramebuffer.GLFramebuffer);
    }

    int addScreen(Screen screen)
    {
      // The owning process node is created collapsed, unlike for a sandbox framebuffer.
      int parentId = addProcess(screen.Process);

      return Add(parentId, 304, 0xffffffff, "Screen", false, screen, screen.BackingStore.GLFramebuffer);
    }

    int addWindow(Window window)
    {
      int parentId = addProcess(window.Process);

      // Tile index in the Icons tileset used for window rows; screens and sandboxes use 304.
      int icon1 = 303;
      return Add(parentId, icon1, 0xffffffff, "Window", false, window, window.BackingStore.GLFramebuffer);
    }

    /// <summary>
    /// Like addScreen but places the screen node at index 1 under its process.
    /// </summary>
    int insertScreen(Screen screen)
    {
      int parentId = addProcess(screen.Process);

      return Insert(parentId, 1, 304, 0xffffffff, "Screen", false, screen, screen.BackingStore.GLFramebuffer);
    }

    /// <summary>
    /// Selects the node under the pointer on any of its three regions and broadcasts its id. Region
    /// 0 means no node was hit.
    /// </summary>
    public override void onMouseDown(Object from, Object to, int region)
    {
      if (to == this)
      {
        if (region != 0)
        {
          // Rounds the region down to the node's base: with base 4, regions 4, 5 and 6 give v = 0,
          // 1, 2 and all map back to 4.
          int v = (region - 1) % DEPTH_LINKS_PER_NODE;
          region -= v;

          SwitcherNode sh = findRegion(region);
          if (sh != null)
          {
            selected = sh;
            BroadcastEvent("switcherViewSelected", sh.NodeId.ToString());
          }
        }
        return;
      }

      base.onMouseDown(from, to, region);
    }

    /// <summary>
    /// A click on the arrow (v 0) toggles the node; a click on the thumbnail (v 2) acts on the
    /// attached object; a click on the row (v 1) only broadcasts.
    /// </summary>
    public override void onClicked(Object from, Object to, int region)
    {
      if (to == this)
      {
        if (region != 0)
        {
          int v = (region - 1) % DEPTH_LINKS_PER_NODE;
          region -= v;

          SwitcherNode sh = findRegion(region);
          if (sh != null)
          {
            if (v == 0)
            {
              Toggle(sh);
            }
            if (v == 2)
            {
              // A sandbox framebuffer thumbnail toggles the compositor's switcher.
              if (sh.SandboxFramebuffer != null)
              {
                sandbox.Compositor.Switcher.Toggle();
              }

              Screen screen = sh.Screen;
              if (screen != null)
              {
                // Backdrop screens go home and send all screens to the back, inactive screens come
                // to front, and the active screen bounces.
                if (screen.IsBackdrop == true)
                {
                  screen.Home();
                  screen.TailAllScreens();
                }
                else if (sandbox.Compositor.IsActive(screen) == false)
                {
                  screen.FlipToFront();
                }
                else
                {
                  screen.Bounce();
                }
              }

              Window window = sh.Window;
              if (window != null)
              {
                // Windows that cannot be minimized are only activated. Otherwise a minimized
                // window is restored, and a restored one is activated or, if already active,
                // minimized. Any other state does nothing.
                if (window.CanMinMax == false)
                {
                  window.Activate();
                }
                else if (window.IsMinimized == true)
                {
                  window.Restore();
                }
                else if (window.IsRestored == true)
                {
                  if (window.IsActive == false)
                  {
                    window.Activate();
                  }
                  else
                  {
                    window.Minimize();
                  }
                }
              }
            }

            // Sent for every click that hits a node, whatever the action above.
            BroadcastEvent("switcherViewClicked", sh.NodeId.ToString());
          }
        }
        return;
      }

      base.onClicked(from, to, region);
    }

    /// <summary>
    /// Double-clicking the row (v 1) toggles the node, so both the arrow click and the row
    /// double-click expand it.
    /// </summary>
    public override void onDoubleClicked(Object from, Object to, int region)
    {
      if (to == this)
      {
        if (region != 0)
        {
          int v = (region - 1) % DEPTH_LINKS_PER_NODE;
          region -= v;

          SwitcherNode sh = findRegion(region);
          if (sh != null)
          {
            if (v == 1)
            {
              Toggle(sh);
            }

            BroadcastEvent("switcherViewDoubleClicked", sh.NodeId.ToString());
          }
        }
        return;
      }

      base.onDoubleClicked(from, to, region);
    }

    /// <summary>
    /// Scrolls five rows per wheel step: delta 1 with an 18-pixel font moves yOffset up by 90.
    /// </summary>
    public override void onMouseWheel(Object from, Object to, int delta)
    {
      if (to == this)
      {
        yOffset -= delta * 5 * fontHeightInPixels;
        if (yOffset < 0)
        {
          // Clamped only at the top; the lower bound is left to calcScrollBars.
          yOffset = 0;
        }
        calcScrollBars();
        return;
      }

      base.onMouseWheel(from, to, delta);
    }

    /// <summary>
    /// Routes events by sender: root events change process nodes, compositor events change screens
    /// and window subscriptions, windowStateChanged adds or removes window nodes, and anything else
    /// is treated as a sandbox framebuffer event.
    /// </summary>
    protected override void eventHandler(Event evt)
    {
      base.eventHandler(evt);

      if (evt.From == sandbox.Root)
      {
        // The parameter is an object-pool id; as yields null when the object is not a Process.
        int id = Util.Int(evt.Parameters);
        Process process = sandbox.ObjectPool[id] as Process;

        switch (evt.Type)
        {
        case "processAdd":
            addProcess(process);
            break;

        case "processRemove":
          SwitcherNode sh = FindUsing(process);
          Remove(sh.NodeId);
          break;
        }
      }

      else if (evt.From == sandbox.Compositor)
      {
        int id = Util.Int(evt.Parameters);
        Screen screen = sandbox.ObjectPool[id] as Screen;
        // The same id is cast both ways; only the cast that fits the event type is used.
        WindowKit windowKit = sandbox.ObjectPool[id] as WindowKit;

        switch (evt.Type)
        {
        case "screenAdd":
          addScreen(screen);
          break;

        case "screenInsert":
          insertScreen(screen);
          break;

        case "screenRemove":
          SwitcherNode sh = FindUsing(screen);
          Remove(sh.NodeId);
          break;

        case "windowAdd":
          // Only subscribes here; the window node itself is added when the window reports Opening.
          SubscribeEvent(windowKit, "windowStateChanged");
          break;

        case "windowRemove":
          UnsubscribeEvent(windowKit, "windowStateChanged");
          break;
        }
      }

      else if (evt.Type == "windowStateChanged")
      {
        Window window = evt.From as Window;
        // The parameter carries the new WindowState as an integer.
        WindowState windowState = (WindowState)Util.Int(evt.Parameters);

        switch (windowState)
        {
        case WindowState.Opening:
          addWindow(window);
          break;

        // Restored and minimized states remeasure the tree.
        case WindowState.Restored:
        case WindowState.Minimized:
          calcScrollBars();
          break;

        // Guarded by a null check, so a closed window that never got a node is ignored.
        case WindowState.Closed:
          SwitcherNode sh = FindUsing(window);
          if (sh != null)
          {
            Remove(sh.NodeId);
          }
          break;
        }
      }

      else
      {
        // Any other sender's parameter is read as the object-pool id of a sandbox framebuffer.
        int id = Util.Int(evt.Parameters);
        SandboxFramebuffer sandboxFramebuffer = sandbox.ObjectPool[id] as SandboxFramebuffer;

        switch (evt.Type)
        {
        case "sandboxFramebufferAdd":
          addSandboxFramebuffer(sandboxFramebuffer);
          break;

        case "sandboxFramebufferRemove":
          SwitcherNode sh = FindUsing(sandboxFramebuffer);
          Remove(sh.NodeId);
          break;
        }
      }
    }

    /// <summary>
    /// Draws the tree from its scroll offset, numbering regions from 1 so that 0 never names a
    /// node.
    /// </summary>
    protected override void render(Ortho gl)
    {
      base.render(gl);
      gl.SetFont(an);
      gl.SetTileset(sandbox.GetResourceTileset("Icons"));

      int nodeId = 1;
      int x = -xOffset;
      int y = -yOffset;
      if (y >= viewHeight)
      {
        return;
      }

      if (rootNode != null)
      {
        renderNode(gl, ref nodeId, rootNode, 0, ref x, ref y);
      }
    }

    /// <summary>
    /// Draws one row and, when visible, its thumbnail, then recurses into expanded children. It
    /// assigns regions index (arrow), index + 1 (row) and index + 2 (thumbnail), advances y past
    /// what it drew, and advances index by DEPTH_LINKS_PER_NODE per node, even for hidden ones.
    /// </summary>
    protected virtual void renderNode(Ortho gl, ref int index, SwitcherNode switcherNode, int indent, ref int x, ref int y)
    {
      // Rows span the wider of view and document, so highlights fill the view even when the
      // content is narrower.
      int width = System.Math.Max(viewWidth, documentWidth);

      int x1, y1, x2, y2;
      x1 = x;
      y1 = y + PAD / 2;
      x2 = x + width - 1;
      y2 = y + PAD / 2 + fontHeightInPixels - 1;
      string str = switcherNode.Caption;

      AppKit appKit = switcherNode.Process as AppKit;
      // Rows whose process is a backdrop AppKit are always filled, and brighter when selected;
      // other rows are filled only when selected.
      if (appKit == null || appKit.IsBackdrop == false)
      {
        if (selected == switcherNode)
        {
          gl.Ink = 0xff808080;
          gl.RectangleFill(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
        }
      }
      else
      {
        uint ink = 0xff7a2168;
        gl.Ink = selected == switcherNode ? ink : Color.Darken(ink, 0.5f);
        gl.RectangleFill(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
      }

      if (IsHoverOnly == true)
      {
        // Hover highlights the row when the pointer is over either its arrow or its row region.
        if (GetHoverRegion == index || GetHoverRegion == index + 1)
        {
          gl.Ink = 0x55c46830;
          gl.RectangleFill(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
        }
      }

      bool expanded = switcherNode.Expanded;
      List<SwitcherNode>nodes = switcherNode.Nodes;

      Image image = expanded == true ? sandbox.GetResourceImage("Down") : sandbox.GetResourceImage("Right");
      int center1 = y + an.Ascender + 1;
      int center2 = y + an.Descender + 1;
      if (nodes != null)
      {
        gl.Ink = Color.White;
        gl.Stamp(x1 + indent + 16, center1 - 3, image, true);
      }

      int icon = switcherNode.Icon;
      // Without an icon the caption starts at indent + 32; with one it moves right by 24 to leave
      // room for the tile.
      if (showIcons == false || icon == -1)
      {
        gl.Ink = switcherNode.Ink;
        gl.Print(x1 + indent + 32, center2 + 4, str);
      }
      else
      {
        gl.Ink = Color.White;
        gl.Tile(x1 + indent + 24, center2 - 12, icon);
        gl.Ink = switcherNode.Ink;
        gl.Print(x1 + indent + 24 + 32, center2 + 4, str);
      }

      // The row region is linked over the whole row; the arrow region is added after it and only
      // for nodes with children.
      gl.DepthLink(thisId, index + 1);
      gl.GhostRectangle(x1, y1 - PAD / 2, x2, y2 + PAD / 2);
      if (nodes != null)
      {
        gl.DepthLink(thisId, index);
        gl.GhostRectangle(x1 + indent + PAD, y1 + 1, x1 + indent + PAD + 16, y2 - 1);
      }

      // Thumbnails are shown for leaves and for expanded nodes only.
      if (nodes == null || expanded == true)
      {
        GLFramebuffer glFramebuffer = switcherNode.GLFramebuffer;
        if (glFramebuffer != null)
        {
          Screen screen = switcherNode.Screen;
          Window window = switcherNode.Window;

          int w = THUMBNAIL_SIZE;
          int h = THUMBNAIL_SIZE;
          int wOver2 = w / 2;
          int hOver2 = h / 2;

          gl.PushMatrix();
          // Places the thumbnail box below the caption, right of the arrow column.
          gl.Translate(x1 + indent + PAD + 16 + PAD, center2 + fontHeightInPixels + PAD + 1);

          gl.PushMatrix();
          // Inner frame centred on the box; the screen, window or plain framebuffer image is
          // scaled inside it.
          gl.Translate(wOver2, hOver2);
          gl.Ink = Color.White;
          if (screen != null)
          {
            Shader shader = screen.BlitShader;

            int screenX = 0;
            int screenY = 0;
            int screenWidth = screen.Width;
            int screenHeight = screen.Height;

            int canvasWidth;
            int canvasHeight;
            double scaleX;
            double scaleY;
            // CalcImageScale gives the scale factors that map the full source size onto the
            // 128-square box.
            Graphics.CalcImageScale(screenWidth, screenHeight, w, h, out canvasWidth, out canvasHeight, out scaleX, out scaleY);

            gl.PushMatrix();
            gl.Translate(screenX, screenY);
            gl.Scale(scaleX, scaleY);

            if (shader == null)
            {
              gl.Put(0, 0, glFramebuffer.ColorTexture, screenWidth, screenHeight, true, true);
            }
            else
            {
              gl.Put(shader, 0, 0, glFramebuffer.ColorTexture, screenWidth, screenHeight, true, true);
            }

            gl.PopMatrix();
          }
          else if (window != null)
          {
            Shader shader = window.BlitShader;

            int windowX = 0;
            int windowY = 0;
            int windowWidth = window.WindowWidth;
            int windowHeight = window.WindowHeight;
            // A collapsed window is drawn using a fixed height built from its border width instead
            // of its full height, and shifted up by half the scaled height.
            if (window.Collapsed == true)
            {
              windowHeight = 32 + (window.Border * 2) + 1;
            }
            float tx1 = window.TX1;
            float ty1 = window.TY1;
            float tx2 = window.TX2;
            float ty2 = window.TY2;

            int canvasWidth;
            int canvasHeight;
            double scaleX;
            double scaleY;
            Graphics.CalcImageScale(windowWidth, windowHeight, w, h, out canvasWidth, out canvasHeight, out scaleX, out scaleY);

            if (window.Collapsed == true)
            {
              windowY -= canvasHeight / 2;
            }

            gl.PushMatrix();
            gl.Translate(windowX, windowY);
            gl.Scale(scaleX, scaleY);

            if (shader == null)
            {
              // Window images use the window's texture rectangle TX1..TY2, not the whole
              // framebuffer.
              gl.Put(0, 0, glFramebuffer.ColorTexture, windowWidth, windowHeight, tx1, ty1, tx2, ty2, false, true);
            }
            else
            {
              gl.Put(shader, 0, 0, glFramebuffer.ColorTexture, windowWidth, windowHeight, tx1, ty1, tx2, ty2, false, true);
            }

            gl.PopMatrix();
          }
          else
          {
            int glFramebufferX = 0;
            int glFramebufferY = 0;
            int glFramebufferWidth = glFramebuffer.Width;
            int glFramebufferHeight = glFramebuffer.Height;

            int canvasWidth;
            int canvasHeight;
            double scaleX;
            double scaleY;
            Graphics.CalcImageScale(glFramebufferWidth, glFramebufferHeight, w, h, out canvasWidth, out canvasHeight, out scaleX, out scaleY);

            gl.PushMatrix();
            gl.Translate(glFramebufferX, glFramebufferY);
            gl.Scale(scaleX, scaleY);
            gl.Put(0, 0, glFramebuffer.ColorTexture, glFramebufferWidth, glFramebufferHeight, true, true);
            gl.PopMatrix();
          }

          gl.PopMatrix();

          // The thumbnail region is linked after the inner centred frame is popped, so it covers
          // the box from its top-left corner.
          gl.DepthLink(thisId, index + 2);
          gl.GhostRectangle(0, 0, THUMBNAIL_SIZE - 1, THUMBNAIL_SIZE - 1);
          // The outline is drawn one pixel outside the box and takes the hover colour when region
          // index + 2 is hovered.
          gl.Ink = IsHoverOnly == true && GetHoverRegion == index + 2 ? 0xffff8000 : 0xff202020;
          gl.Rectangle(-1, -1, THUMBNAIL_SIZE, THUMBNAIL_SIZE);

          gl.PopMatrix();

          // Same step as GetHeight adds for a thumbnail, so drawing and measured height stay in
          // line.
          y += THUMBNAIL_SIZE + PAD + PAD / 2;
        }
      }

      // Set after drawing, so findRegion can map this node's base region back to it on the next
      // click.
      switcherNode.Region = index;

      if (nodes != null)
      {
        if (expanded == true)
        {
          foreach (SwitcherNode sh in nodes)
          {
            // Cleared before the viewport check, so a child cut off by the bottom edge cannot be
            // matched by findRegion.
            sh.Region = 0;
            y += fontHeightInPixels + PAD;
            // Stops drawing once the next row would start below the view; later nodes are left
            // unnumbered.
            if (y >= viewHeight)
            {
              return;
            }
            // Each child's base follows the previous node's block, so the root gets 1, its first
            // child 4, that child's first child 7, and so on.
            index += DEPTH_LINKS_PER_NODE;
            renderNode(gl, ref index, sh, indent + INDENT, ref x, ref y);
          }
        }
        else
        {
          // A collapsed subtree still uses up its ids, so later nodes keep the same regions
          // whether it is open or closed.
          addIndex(ref index, nodes);
        }
      }
    }

    /// <summary>
    /// Walks a collapsed subtree only to advance index. Every node is counted, those with children
    /// too, as the expanded layout counts them.
    /// </summary>
    void addIndex(ref int index, List<SwitcherNode>nodes)
    {
      foreach (SwitcherNode sh in nodes)
      {
        index += DEPTH_LINKS_PER_NODE;
        if (sh.Nodes != null)
        {
          addIndex(ref index, sh.Nodes);
        }
      }
    }

    /// <summary>
    /// Drops the tree and selection before the base view shuts down.
    /// </summary>
    protected override void shutdown()
    {
      rootNode = null;
      selected = null;

      base.shutdown();
    }
  }
}
