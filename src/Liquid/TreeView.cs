/*
 * Keeps a tree of captioned nodes and draws it as a scrollable list, one row per visible node,
 * turning mouse regions back into nodes. Nodes are added, inserted and removed by integer ids, and
 * each change recomputes the document size through calcScrollBars, GetWidth and GetHeight. Drawing
 * goes either into a display list (refreshDisplayListNode) or straight to the Ortho context in
 * real-time mode (renderNode). Both walks number each drawn node with a pair of depth-link regions
 * and store the number in TreeNode.Region. The mouse handlers later resolve that number with
 * findRegion, so the numbering in the drawing code and the lookup must stay in step.
 */
using System.Collections.Generic;

using BrivoZo.Exec;
using BrivoZo.Sprockets;


namespace BrivoZo.Liquid {
    public class TreeView : View {
        /// <summary>
        /// Spacing in pixels between rows and around each row's parts; a row's height is
        /// fontHeightInPixels + PAD.
        /// </summary>
        public const int PAD = 8;
        /// <summary>
        /// Horizontal indent added for each tree level, in pixels; the constructor also uses it as
        /// the font size.
        /// </summary>
        public const int INDENT = 15;

        /// <summary>
        /// Last id handed out by getNextUniqueId; Clear resets it to 0, so issued ids start at 1
        /// and 0 stays free to mean "no parent" or "the whole tree".
        /// </summary>
        protected int uniqueId;
        /// <summary>
        /// Ids returned by Remove, handed out again before uniqueId grows, last freed first.
        /// </summary>
        protected Stack<int> freeIds;
        protected TreeNode rootNode;
        protected TreeNode selected;
        /// <summary>
        /// Region numbers used by each drawn node: the first for its expand arrow, the second for
        /// the whole row.
        /// </summary>
        protected int depthLinksPerNode;
        /// <summary>
        /// When true, add, insert and Remove recompute the document size and scroll bars after each
        /// change.
        /// </summary>
        protected bool calc;
        protected bool showIcons;
        protected int fontWidthInPixels;
        protected int fontHeightInPixels;

        public TreeNode RootNode {
            get {
                return rootNode;
            }
        }

        public TreeNode Selected {
            get {
                return selected;
            }
        }

        public TreeView(Sandbox sandbox, int id) : base(sandbox, id) {
            // no implementation
        }

        public override string Inspect() {
            return $"TreeView (Size: {documentWidth}x{documentHeight})";
        }

        /// <summary>
        /// The order matters: freeIds must exist before Clear, because Clear empties it and then
        /// calls calcScrollBars.
        /// </summary>
        public void Constructor(int width, int height) {
            Constructor(width, height, 0, 0, null);

            UseDisplayList();
            freeIds = new Stack<int>();
            Clear();
            depthLinksPerNode = 2;
            calc = true;
            showIcons = false;
            Font font = sandbox.GetResourceFont("Sans", INDENT, FontFamily.Style.Regular);
            fontWidthInPixels = font.GetWidth(72);
            // Row text height; together with PAD it gives the vertical step between rows.
            fontHeightInPixels = font.Ascender + font.Descender;
            SetFont(font);
            SetForegroundColor(0xff000000);
            acceptDoubleClick = true;
            RegisterEvent("treeViewSelected");
            RegisterEvent("treeViewClicked");
            RegisterEvent("treeViewDoubleClicked");
        }

        /// <summary>
        /// Works out the visible area, then sizes the document from the current tree and updates
        /// the scroll bars.
        /// </summary>
        protected override void calcScrollBars() {
            viewWidth = width;
            viewHeight = height;

            // Each visible scroll bar takes 17 pixels from the opposite dimension.
            if (hasHSB) {
                viewHeight -= 17;
            }

            if (hasVSB) {
                viewWidth -= 17;
            }

            if (hasStatusBar) {
                viewHeight -= STATUSBAR;
            }

            // Document size is recomputed from the tree, so Toggle, ShowIcons and HideIcons must
            // call this method for the scroll range to follow.
            documentWidth = GetWidth();
            hsbLeft = xOffset;
            hsbRight = xOffset + viewWidth - 1;

            documentHeight = GetHeight();
            vsbTop = yOffset;
            vsbBottom = yOffset + viewHeight - 1;

            updateScrollBars();
        }

        /// <summary>
        /// Adds one row per node from the given node down, descending only into expanded nodes.
        /// Example: with fontHeightInPixels 17, an expanded root with two collapsed children gives
        /// 3 × (17 + 8) = 75. Returns 0 when the tree is empty.
        /// </summary>
        public virtual int GetHeight(TreeNode treeNode = null, int height = 0) {
            if (rootNode == null) {
                return 0;
            }

            if (treeNode == null) {
                treeNode = rootNode;
            }

            height = height + fontHeightInPixels + PAD;

            if (treeNode.Expanded && treeNode.Nodes != null) {
                foreach (TreeNode tn in treeNode.Nodes) {
                    height = GetHeight(tn, height);
                }
            }

            return height;
        }

        /// <summary>
        /// Returns the widest row among visible nodes, passing the running maximum through the
        /// recursion and adding INDENT at each level.
        /// </summary>
        public virtual int GetWidth(TreeNode treeNode = null, int indent = INDENT, int width = 0) {
            if (rootNode == null) {
                return 0;
            }

            if (treeNode == null) {
                treeNode = rootNode;
            }

            int icon = treeNode.Icon;
            int iconWidth = showIcons && icon != -1 ? 24 : 0;
            string caption = treeNode.Caption;
            int captionWidth = an.GetWidth(caption);
            // Example: a root at the default indent 15, icons hidden, caption width 50 gives 8 +
            // 15 + 8 + 0 + 50 + 8 = 89.
            int nodeWidth = PAD + indent + PAD + iconWidth + captionWidth + PAD;

            if (nodeWidth > width) {
                width = nodeWidth;
            }

            if (treeNode.Expanded && treeNode.Nodes != null) {
                foreach (TreeNode tn in treeNode.Nodes) {
                    width = GetWidth(tn, indent + INDENT, width);
                }
            }

            return width;
        }

        /// <summary>
        /// Reuses a freed id if one exists, otherwise issues the next number.
        /// </summary>
        protected int getNextUniqueId() {
            if (freeIds.Count == 0) {
                return ++uniqueId;
            }

            return freeIds.Pop();
        }

        /// <summary>
        /// Shared by both Add overloads: gives the node an id and appends it under its parent. A
        /// parentId of 0 makes the node the new root, replacing any existing tree. If the parent
        /// cannot be found, it raises ItemNotFound and returns 0.
        /// </summary>
        private int add(int parentId, TreeNode treeNode) {
            int id = getNextUniqueId();
            treeNode.NodeId = id;

            if (parentId == 0) {
                rootNode = treeNode;
            } else {
                TreeNode tn = FindUsing(parentId);

                if (tn == null) {
                    RaiseError(ErrorCode.ItemNotFound, "");
                    return 0;
                }

                treeNode.Parent = tn;
                // A node with no children keeps Nodes null; the list is created on the first
                // child.
                if (tn.Nodes == null) {
                    tn.Nodes = new List<TreeNode>();
                }
                tn.Nodes.Add(treeNode);
            }

            if (calc) {
                calcScrollBars();
            }

            return id;
        }

        public int Add(int parentId, string caption) {
            TreeNode treeNode = new TreeNode() { Icon = -1, Caption = caption, Expanded = false };
            return add(parentId, treeNode);
        }

        public int Add(int parentId, int icon, string caption, bool expanded) {
            TreeNode treeNode = new TreeNode() { Icon = icon, Caption = caption, Expanded = expanded };
            return add(parentId, treeNode);
        }

        /// <summary>
        /// Drops every node and resets id numbering and selection, so ids start again from 1.
        /// </summary>
        public void Clear() {
            uniqueId = 0;
            freeIds.Clear();
            rootNode = null;
            selected = null;
            calcScrollBars();
        }

        /// <summary>
        /// Depth-first search for the node whose stored Region equals the given number. It visits
        /// children whether or not their parent is expanded.
        /// </summary>
        protected TreeNode findRegion(int region, TreeNode treeNode = null) {
            if (rootNode == null) {
                return null;
            }

            if (treeNode == null) {
                treeNode = rootNode;
            }

            if (treeNode.Region == region) {
                return treeNode;
            }

            if (treeNode.Nodes != null) {
                foreach (TreeNode tn in treeNode.Nodes) {
                    TreeNode result = findRegion(region, tn);
                    if (result != null) {
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first search by id over the whole tree, collapsed branches included; returns null
        /// if the id is absent or the tree is empty.
        /// </summary>
        public TreeNode FindUsing(int nodeId, TreeNode treeNode = null) {
            if (rootNode == null) {
                return null;
            }

            if (treeNode == null) {
                treeNode = rootNode;
            }

            if (treeNode.NodeId == nodeId) {
                return treeNode;
            }

            if (treeNode.Nodes != null) {
                foreach (TreeNode tn in treeNode.Nodes) {
                    TreeNode result = FindUsing(nodeId, tn);
                    if (result != null) {
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the id of the selected node by walking the tree and comparing references, or -1
        /// when nothing is selected or the tree is empty.
        /// </summary>
        public int GetSelected(TreeNode treeNode = null) {
            if (rootNode == null) {
                return -1;
            }

            if (treeNode == null) {
                treeNode = rootNode;
            }

            if (treeNode == selected) {
                return treeNode.NodeId;
            }

            if (treeNode.Nodes != null) {
                foreach (TreeNode tn in treeNode.Nodes) {
                    int result = GetSelected(tn);
                    if (result != -1) {
                        return result;
                    }
                }
            }

            return -1;
        }

        public void HideIcons() {
            showIcons = false;
            calcScrollBars();
        }

        /// <summary>
        /// Same as add, but places the node at a given position in its parent's child list instead
        /// of at the end.
        /// </summary>
        private int insert(int parentId, int index, TreeNode treeNode) {
            int id = getNextUniqueId();
            treeNode.NodeId = id;

            if (parentId == 0) {
                rootNode = treeNode;
            } else {
                TreeNode tn = FindUsing(parentId);

                if (tn == null) {
                    RaiseError(ErrorCode.ItemNotFound, "");
                    return 0;
                }

                treeNode.Parent = tn;
                if (tn.Nodes == null) {
                    tn.Nodes = new List<TreeNode>();
                }
                // List.Insert throws ArgumentOutOfRangeException when index is negative or greater
                // than the current child count.
                tn.Nodes.Insert(index, treeNode);
            }

            if (calc) {
                calcScrollBars();
            }

            return id;
        }

        public int Insert(int parentId, int index, string caption) {
            TreeNode treeNode = new TreeNode() { Icon = -1, Caption = caption, Expanded = false };
            return insert(parentId, index, treeNode);
        }

        public int Insert(int parentId, int index, int icon, string caption, bool expanded) {
            TreeNode treeNode = new TreeNode() { Icon = icon, Caption = caption, Expanded = expanded };
            return insert(parentId, index, treeNode);
        }

        /// <summary>
        /// An id of 0 clears the whole tree. Otherwise the node is detached from its parent
        /// together with its subtree, and a missing id raises ItemNotFound.
        /// </summary>
        public void Remove(int nodeId) {
            if (nodeId == 0) {
                Clear();
                return;
            }

            TreeNode treeNode = FindUsing(nodeId);

            if (treeNode == null) {
                RaiseError(ErrorCode.ItemNotFound, "");
                return;
            }

            TreeNode parent = treeNode.Parent;
            // The root has no parent, so removing it clears the entire tree.
            if (parent == null) {
                Clear();
                return;
            }
            parent.Nodes.Remove(treeNode);
            // A parent left without children goes back to Nodes null and collapsed, so no expand
            // arrow or arrow region is drawn for it.
            if (parent.Nodes.Count == 0) {
                parent.Nodes = null;
                parent.Expanded = false;
            }
            freeIds.Push(nodeId);

            // Losing the selection is announced with an empty payload, where a normal selection
            // carries the node id.
            if (selected == treeNode) {
                selected = null;
                BroadcastEvent("treeViewSelected", "");
            }

            if (calc) {
                calcScrollBars();
            }
        }

        public void ShowIcons() {
            showIcons = true;
            calcScrollBars();
        }

        /// <summary>
        /// Flips the expanded state and recomputes the document size, since the number of visible
        /// rows changes.
        /// </summary>
        public void Toggle(TreeNode treeNode) {
            treeNode.Expanded = !treeNode.Expanded;
            calcScrollBars();
        }

        /// <summary>
        /// Region 0 is the view itself, not a node. The offset step maps either region of a node
        /// back to its first number. Example: region 4 gives (4 - 1) % 2 = 1, so the search uses
        /// region 3. Pressing anywhere on a row selects its node.
        /// </summary>
        public override void onMouseDown(Object from, Object to, int region) {
            if (to == this) {
                if (region != 0) {
                    int offset = (region - 1) % depthLinksPerNode;
                    region -= offset;
                    TreeNode treeNode = findRegion(region);
                    if (treeNode != null) {
                        selected = treeNode;
                        BroadcastEvent("treeViewSelected", $"{treeNode.NodeId}");
                    }
                }
                inSync = false;
                return;
            }

            base.onMouseDown(from, to, region);
        }

        /// <summary>
        /// A single click toggles the node only when it lands on the expand arrow (offset 0); a
        /// click anywhere on the row still raises treeViewClicked.
        /// </summary>
        public override void onClicked(Object from, Object to, int region) {
            if (to == this) {
                if (region != 0) {
                    int offset = (region - 1) % depthLinksPerNode;
                    region -= offset;
                    TreeNode treeNode = findRegion(region);
                    if (treeNode != null) {
                        if (offset == 0) {
                            Toggle(treeNode);
                        }
                        BroadcastEvent("treeViewClicked", $"{treeNode.NodeId}");
                    }
                }
                inSync = false;
                return;
            }

            base.onClicked(from, to, region);
        }

        /// <summary>
        /// A double click toggles the node only on the row region (offset 1), so a double click on
        /// the arrow does not toggle twice on top of the single-click toggle.
        /// </summary>
        public override void onDoubleClicked(Object from, Object to, int region) {
            if (to == this) {
                if (region != 0) {
                    int offset = (region - 1) % depthLinksPerNode;
                    region -= offset;
                    TreeNode treeNode = findRegion(region);
                    if (treeNode != null) {
                        if (offset == 1) {
                            Toggle(treeNode);
                        }
                        BroadcastEvent("treeViewDoubleClicked", $"{treeNode.NodeId}");
                    }
                }
                inSync = false;
                return;
            }

            base.onDoubleClicked(from, to, region);
        }

        /// <summary>
        /// Scrolls five rows per wheel step. Example: delta 1 with fontHeightInPixels 17 moves
        /// yOffset up by 85 pixels, stopping at 0.
        /// </summary>
        public override void onMouseWheel(Object from, Object to, int delta) {
            if (to == this) {
                yOffset -= delta * 5 * fontHeightInPixels;
                if (yOffset < 0) {
                    yOffset = 0;
                }

                calcScrollBars();
                return;
            }

            base.onMouseWheel(from, to, delta);
        }

        /// <summary>
        /// Rebuilds the display list from the root, starting region numbering at 1 so it matches
        /// the decoding in the mouse handlers.
        /// </summary>
        protected override void refreshDisplayList() {
            DisplayList dl = displayList;

            dl.Clear();
            dl.SetFont(an);
            dl.SetTileset(sandbox.GetResourceTileset("Icons"));

            int index = 1;
            int x = -xOffset;
            int y = -yOffset;

            // The start is -yOffset, and yOffset is clamped at 0, so y begins at or above 0.
            if (y >= viewHeight) {
                return;
            }

            if (rootNode != null) {
                refreshDisplayListNode(dl, ref index, rootNode, 0, ref x, ref y);
            }

            dl.Compile();
        }

        /// <summary>
        /// Draws one row and then its visible children, passing index and y by reference so the
        /// whole walk shares one region counter and one vertical cursor.
        /// </summary>
        protected virtual void refreshDisplayListNode(DisplayList dl, ref int index, TreeNode treeNode, int indent, ref int x, ref int y) {
            uint foreground = GetAttribute("foreground-color").CastToColor();
            // The row background spans the wider of the view and the document, so highlights reach
            // the edge even when every caption is short.
            int nodeWidth = System.Math.Max(viewWidth, documentWidth);
            int x0 = x;
            // The text box starts 4 pixels into the row; the rectangles drawn with y0 - 4 and y1 +
            // 4 cover exactly fontHeightInPixels + PAD pixels, one full row step.
            int y0 = y + 4;
            int x1 = x + nodeWidth - 1;
            int y1 = y + 4 + fontHeightInPixels - 1;
            string caption = treeNode.Caption;

            if (selected == treeNode) {
                dl.Ink = 0xff808080;
                dl.RectangleFill(x0, y0 - 4, x1, y1 + 4);
            }

            if (IsHoverOnly) {
                // Hovering either of the node's two regions highlights the whole row.
                if (GetHoverRegion == index || GetHoverRegion == index + 1) {
                    dl.Ink = 0x55c46830;
                    dl.RectangleFill(x0, y0 - 4, x1, y1 + 4);
                }
            }

            bool expanded = treeNode.Expanded;
            List<TreeNode> nodes = treeNode.Nodes;
            Image image = expanded ? sandbox.GetResourceImage("Down") : sandbox.GetResourceImage("Right");
            int yA = y + an.Ascender + 1;
            int yD = y + an.Descender + 1;

            dl.Ink = foreground;

            if (nodes != null) {
                // The expand arrow is drawn only for nodes that have children; its image shows
                // whether the node is expanded.
                dl.Stamp(x + indent + 16, yA - 3, image, true);
            }

            if (!showIcons) {
                dl.Print(x + indent + 32, yD + 4, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
            } else {
                int icon = treeNode.Icon;
                if (icon != -1) {
                    dl.Tile(x + indent + 24, yD - 12, icon);
                }
                // With icons shown, the caption moves 24 pixels right to make room for the icon,
                // the same 24 that GetWidth adds.
                dl.Print(x + indent + 32 + 24, yD + 4, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
            }

            // The second region number covers the whole row and is decoded as offset 1.
            dl.DepthLink(thisId, index + 1);
            dl.GhostRectangle(x0, y0 - 4, x1, y1 + 4);

            if (nodes != null) {
                // The first region number covers only the 16-pixel arrow box; it exists only for
                // nodes with children, yet the number is still reserved for every node.
                dl.DepthLink(thisId, index);
                dl.GhostRectangle(x + indent + 8, y0 + 1, x + indent + 8 + 16, y1 - 1);
            }

            // The stored number is what findRegion matches against when a click comes in.
            treeNode.Region = index;

            if (nodes != null) {
                if (expanded) {
                    foreach (TreeNode tn in nodes) {
                        // The child's Region is reset before it is drawn; the recursive call sets
                        // it again if the row is reached.
                        tn.Region = 0;
                        y = y + (fontHeightInPixels + PAD);
                        // Drawing stops at the first row that starts below the visible area, which
                        // ends the whole walk because the ref counters are left where they are.
                        if (y >= viewHeight) {
                            return;
                        }
                        index = index + depthLinksPerNode;
                        refreshDisplayListNode(dl, ref index, tn, indent + INDENT, ref x, ref y);
                    }
                } else {
                    // A collapsed node's descendants still use up region numbers, so later rows
                    // get the same numbers whether this branch is open or closed.
                    addIndex(ref index, nodes);
                }
            }
        }

        /// <summary>
        /// Draws the tree directly each frame only in real-time mode; other modes rely on the
        /// display list built by refreshDisplayList.
        /// </summary>
        protected override void render(Ortho gl) {
            base.render(gl);

            if (renderComponent != RenderComponent.RealTime) {
                return;
            }

            gl.SetFont(an);
            gl.SetTileset(sandbox.GetResourceTileset("Icons"));

            int index = 1;
            int x = -xOffset;
            int y = -yOffset;

            if (y >= viewHeight) {
                return;
            }

            if (rootNode != null) {
                renderNode(gl, ref index, rootNode, 0, ref x, ref y);
            }
        }

        /// <summary>
        /// Immediate-mode copy of refreshDisplayListNode; the layout, colours and region numbering
        /// must stay identical in both so clicks resolve to the same nodes in either mode.
        /// </summary>
        protected virtual void renderNode(Ortho gl, ref int index, TreeNode treeNode, int indent, ref int x, ref int y) {
            uint foreground = GetAttribute("foreground-color").CastToColor();
            int nodeWidth = System.Math.Max(viewWidth, documentWidth);
            int x0 = x;
            int y0 = y + 4;
            int x1 = x + nodeWidth - 1;
            int y1 = y + 4 + fontHeightInPixels - 1;
            string caption = treeNode.Caption;

            if (selected == treeNode) {
                gl.Ink = 0xff808080;
                gl.RectangleFill(x0, y0 - 4, x1, y1 + 4);
            }

            if (IsHoverOnly) {
                if (GetHoverRegion == index || GetHoverRegion == index + 1) {
                    gl.Ink = 0x55c46830;
                    gl.RectangleFill(x0, y0 - 4, x1, y1 + 4);
                }
            }

            bool expanded = treeNode.Expanded;
            List<TreeNode> nodes = treeNode.Nodes;
            Image image = expanded ? sandbox.GetResourceImage("Down") : sandbox.GetResourceImage("Right");
            int yA = y + an.Ascender + 1;
            int yD = y + an.Descender + 1;

            gl.Ink = foreground;

            if (nodes != null) {
                gl.Stamp(x + indent + 16, yA - 3, image, true);
            }

            if (!showIcons) {
                gl.Print(x + indent + 32, yD + 4, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
            } else {
                int icon = treeNode.Icon;
                if (icon != -1) {
                    gl.Tile(x + indent + 24, yD - 12, icon);
                }
                gl.Print(x + indent + 32 + 24, yD + 4, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
            }

            gl.DepthLink(thisId, index + 1);
            gl.GhostRectangle(x0, y0 - 4, x1, y1 + 4);

            if (nodes != null) {
                gl.DepthLink(thisId, index);
                gl.GhostRectangle(x + indent + 8, y0 + 1, x + indent + 8 + 16, y1 - 1);
            }

            treeNode.Region = index;

            if (nodes != null) {
                if (expanded) {
                    foreach (TreeNode tn in nodes) {
                        tn.Region = 0;
                        y = y + (fontHeightInPixels + PAD);
                        if (y >= viewHeight) {
                            return;
                        }
                        index = index + depthLinksPerNode;
                        renderNode(gl, ref index, tn, indent + INDENT, ref x, ref y);
                    }
                } else {
                    addIndex(ref index, nodes);
                }
            }
        }

        /// <summary>
        /// Advances the region counter past a collapsed subtree, so the indices after it follow the
        /// same sequence whatever the expansion state. The sequence must match findRegion, which
        /// searches collapsed children as well. Every child adds its own step, and then its
        /// descendants are counted.
        /// </summary>
        private void addIndex(ref int index, List<TreeNode> nodes) {
            foreach (TreeNode tn in nodes) {
                index += depthLinksPerNode;
                if (tn.Nodes != null) {
                    addIndex(ref index, tn.Nodes);
                }
            }
        }

        /// <summary>
        /// Drops the tree and id pool before the base shutdown runs.
        /// </summary>
        protected override void shutdown() {
            freeIds = null;
            rootNode = null;
            selected = null;

            base.shutdown();
        }

        /// <summary>
        /// One tree row. Icon -1 means no icon, and NodeId is the id returned by Add or Insert.
        /// </summary>
        public class TreeNode {
            private int nodeId;
            private TreeNode parent;
            private int icon;
            private string caption;
            /// <summary>
            /// Region number given by the last drawing walk, or 0 after the walk reset it; the
            /// mouse handlers look nodes up by this value.
            /// </summary>
            private int region;
            private bool expanded;
            /// <summary>
            /// Child list, or null when the node has no children; both drawing walks use null to
            /// decide whether to draw an expand arrow.
            /// </summary>
            private List<TreeNode> nodes;

            public int NodeId {
                get {
                    return nodeId;
                }
                set {
                    nodeId = value;
                }
            }

            public TreeNode Parent {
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

            public List<TreeNode> Nodes {
                get {
                    return nodes;
                }
                set {
                    nodes = value;
                }
            }
        }
    }
}
