/*
 * Shows a resource browser as a tree: a Resources root with six category nodes whose children
 * mirror the bitmaps, fonts, tilesets, tilemaps, shaders and sounds of a BasicView, each drawn
 * with a thumbnail preview. Insert and remove events from the BasicView become node inserts and
 * removals, kept in ascending resource id order within each category. Each change to the tree or
 * to its expansion recomputes the document size through calcScrollBars, which walks the visible
 * nodes with GetWidth and GetHeight. render gives each drawn node a block of three depth-link
 * regions, and the mouse handlers map a hit region back to its node through findRegion, so hits
 * resolve against the layout of the last render.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using System;
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    // BasicResourceTreeView
    // ---------------------
    
    public class BasicResourceTreeView : View
    {
		/// <summary>
		/// Padding in pixels used between rows, around captions and around thumbnails; GetHeight,
		/// GetWidth and renderNode must use the same spacing or the scroll range will not match
		/// what is drawn.
		/// </summary>
		public const  int PAD = 8;
		/// <summary>
		/// Extra horizontal indent per tree depth; it is also the pixel size of the Code font
		/// loaded in Constructor.
		/// </summary>
		public const  int INDENT = 15;
		/// <summary>
		/// Each node takes three consecutive depth-link regions: base for the caret, base+1 for the
		/// row, base+2 for the thumbnail.
		/// </summary>
		public const  int DEPTH_LINKS_PER_NODE = 3;
		/// <summary>
		/// Width and height of the square preview drawn under resource nodes.
		/// </summary>
		public const  int THUMBNAIL_SIZE = 256;

		/// <summary>
		/// Last node id handed out. Clear resets it, so ids start at 1; 0 is kept to mean "no
		/// parent, make this the root" in Add/Insert and "everything" in Remove.
		/// </summary>
		protected int uniqueId;
		protected Node rootNode;
        protected Node selected;

        /// <summary>
        /// When true, add, insert and Remove recompute scroll bars after each change; it is set
        /// only after Clear in Constructor.
        /// </summary>
        protected bool calc;
        protected bool showIcons;

        protected int fontWidthInPixels;
        protected int fontHeightInPixels;

		protected BasicView basicView;

		/// <summary>
		/// Node ids of the six category nodes, used as parents when resources are inserted.
		/// </summary>
		protected int bitmapsNode;
		protected int fontsNode;
		protected int tilesetsNode;
		protected int tilemapsNode;
		protected int shadersNode;
		protected int soundsNode;

		/// <summary>
		/// Dark checkerboard texture stamped behind every thumbnail; created in Constructor and
		/// returned to the object pool in shutdown.
		/// </summary>
		protected Texture checkerboard;

		// Public properties
		// -----------------

		public Node RootNode
		{
			get { return rootNode; }
		}

        public Node Selected
        {
            get { return selected; }
        }

        // Constructor
        // -----------

		public BasicResourceTreeView(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        // Inspect
        // -------

        public override string Inspect()
        {
            return $"BasicResourceTreeView (Size: {documentWidth}x{documentHeight})";
        }

		// Constructor
		// -----------

		public void Constructor(int width, int height, BasicView basicView)
		{
			// Base setup comes first, because Clear below calls calcScrollBars, which reads the
			// view size and scroll-bar flags.
			base.Constructor(width, height, 0, 0, null);

			this.basicView = basicView;

			// With no root yet, GetWidth and GetHeight return 0, so this sets an empty document.
			// Node ids restart here, so Resources gets id 1 and the categories get 2 to 7.
			Clear();
            calc = true;
            showIcons = true;

			Font font = sandbox.GetResourceFont("Code", INDENT);
            fontWidthInPixels = font.GetWidth(72);
            // Row height is ascender plus descender; every row in GetHeight and renderNode
            // advances by this plus PAD.
            fontHeightInPixels = font.Ascender + font.Descender;
            SetFont(font);
            SetForegroundColor(0xff000000);
            acceptDoubleClick = true;

            // treeViewSelected carries the node id as text, or an empty string when the selection
            // is cleared by Remove.
            RegisterEvent("treeViewSelected");
            RegisterEvent("treeViewClicked");
            RegisterEvent("treeViewDoubleClicked");

			// Parent 0 makes this the root. It starts expanded so the categories show; the
			// categories start collapsed.
			int resources = Add(0, -1, 0xffffffff, "Resources", true);
			bitmapsNode = Add(resources, -1, 0xffffffff, "Bitmaps", false);
			fontsNode = Add(resources, -1, 0xffffffff, "Fonts", false);
			tilesetsNode = Add(resources, -1, 0xffffffff, "Tilesets", false);
			tilemapsNode = Add(resources, -1, 0xffffffff, "Tilemaps", false);
			shadersNode = Add(resources, -1, 0xffffffff, "Shaders", false);
			soundsNode = Add(resources, -1, 0xffffffff, "Sounds", false);

			// Add default assets
			var node = FindUsing(bitmapsNode, null);
			// The category has no children yet, so FindNext returns 0. Default entries use
			// resource id -1, which sorts them ahead of every real resource, whose ids are 0 or
			// above.
			var index = FindNext(node, ResourceType.Bitmap, -1);
			Insert(bitmapsNode, index, -1, 0xffffffff, "Default Brushes", false, ResourceType.Bitmap, -1);

			node = FindUsing(tilesetsNode, null);
			index = FindNext(node, ResourceType.Tileset, -1);
			Insert(tilesetsNode, index, -1, 0xffffffff, "Default Tileset", false, ResourceType.Tileset, -1);

			node = FindUsing(shadersNode, null);
			index = FindNext(node, ResourceType.Shader, -1);
			Insert(shadersNode, index, -1, 0xffffffff, "Default Shader", false, ResourceType.Shader, -1);

			// Create checkerboard
			checkerboard = sandbox.ObjectFactory.NewTexture(thisId);
			// 8x8 cells in two near-black shades, drawn under thumbnails so transparent pixels
			// stay visible.
			checkerboard.Checkerboard(8, 8, 0xff101010, 0xff202020);

			// Subscribe to events

			SubscribeEvent(basicView, "bitmapInsert");
			SubscribeEvent(basicView, "bitmapRemove");

			SubscribeEvent(basicView, "fontInsert");
			SubscribeEvent(basicView, "fontRemove");

			SubscribeEvent(basicView, "tilesetInsert");
			SubscribeEvent(basicView, "tilesetRemove");

			SubscribeEvent(basicView, "tilemapInsert");
			SubscribeEvent(basicView, "tilemapRemove");

			SubscribeEvent(basicView, "shaderInsert");
			SubscribeEvent(basicView, "shaderRemove");

			SubscribeEvent(basicView, "soundInsert");
			SubscribeEvent(basicView, "soundRemove");
		}

		// calcScrollBars
		// --------------

		protected override void calcScrollBars()
		{
			viewWidth = width;
			viewHeight = height;

			// 17 pixels are taken for each visible scroll bar, and the status bar height is taken
			// as well.
			if (hasHSB) viewHeight -= 17;
			if (hasVSB) viewWidth -= 17;
			if (hasStatusBar) viewHeight -= STATUSBAR;

			// The document size is the widest and tallest extent of the visible nodes; the
			// scroll-bar ranges follow the current offsets.
			documentWidth = GetWidth();
			hsbLeft = xOffset;
			hsbRight = xOffset + viewWidth - 1;

			documentHeight = GetHeight();
			vsbTop = yOffset;
			vsbBottom = yOffset + viewHeight - 1;

			updateScrollBars();
		}

		// GetHeight
		// ---------

		public virtual int GetHeight(Node node = null, int height = 0)
		{
            // Returns the total pixel height of the node and its expanded descendants, with the
            // running total passed down the recursion; collapsed branches add nothing below their
            // own row.
            if (rootNode == null) return 0;

            if (node == null) node = rootNode;

            height += fontHeightInPixels + PAD;
			// Resource nodes also reserve room for a thumbnail. With an 18-pixel font, a plain row
			// is 26 pixels and a resource row is 26 + 256 + 8 + 4 = 294.
			if (node.ResourceType != ResourceType.None) height += THUMBNAIL_SIZE + PAD + 4;

            if (node.Expanded && node.Nodes != null)
			{
				foreach (var child in node.Nodes)
				{
					height = GetHeight(child, height);
				}
			}

			return height;
		}

		// GetWidth
		// --------

		public virtual int GetWidth(Node node = null, int indent = INDENT, int width = 0)
		{
			// Returns the widest row over the node and its expanded descendants, adding INDENT for
			// each depth level.
			if (rootNode == null) return 0;

			if (node == null) node = rootNode;

			var icon = node.Icon;
			int iconWidth = (showIcons && icon != -1) ? 16 + PAD : 0;

			var caption = node.Caption;
			var captionWidth = an.GetWidth(caption);
			// Resource rows are at least as wide as their thumbnail (268 pixels), so a short
			// caption does not shrink the document below the preview.
			if (node.ResourceType != ResourceType.None) captionWidth = Math.Max(captionWidth, THUMBNAIL_SIZE + PAD + 4);

			// For example, at indent 15 with no icon and an 80-pixel caption: 8 + 15 + 8 + 0 + 80
			// + 8 = 119 pixels.
			var resourceWidth = PAD + indent + PAD + iconWidth + captionWidth + PAD;
			if (resourceWidth > width) width = resourceWidth;

			if (node.Expanded && node.Nodes != null)
			{
				foreach (var child in node.Nodes)
				{
					width = GetWidth(child, indent + INDENT, width);
				}
			}

			return width;
		}

		// add
		// ---

		private int add(int parentId, Node node)
		{
			// The id counter advances even if the parent lookup below fails, so a failed call uses
			// up that id.
			++uniqueId;
			node.NodeId = uniqueId;

			if (parentId == 0)
			{
				// Parent 0 replaces the whole tree: the previous root and all its nodes are
				// dropped.
				rootNode = node;
			}
			else
			{
				// The parent is found by a depth-first search from the root, so the cost grows
				// with the size of the tree.
				var parent = FindUsing(parentId);

				if (parent == null)
				{
					RaiseError(ErrorCode.ItemNotFound, "");
					return 0;
				}

				node.Parent = parent;

				// Leaf nodes keep Nodes as null, not as an empty list; renderNode relies on this
				// to decide whether to draw a caret.
				if (parent.Nodes == null)
				{
					parent.Nodes = new List<Node>();
				}

				parent.Nodes.Add(node);
			}

            if (calc) calcScrollBars();

			return uniqueId;
		}

		// Add
		// ---

		public int Add(int parentId, int icon, uint ink, string caption, bool expanded)
		{
			// Creates a structural node with ResourceType None, so no thumbnail is drawn or
			// measured for it. Returns the new node id, or 0 if the parent was not found.
			Node node = new Node
			{
				Icon = icon,
				Ink = ink,
				Caption = caption,
				Expanded = expanded
			};

			return add(parentId, node);
		}

		/// <summary>
		/// Same as the Add above, but tags the node with a resource type and id so it gets a
		/// thumbnail and can be found by FindUsing(ResourceType, int).
		/// </summary>
		public int Add(int parentId, int icon, uint ink, string caption, bool expanded, ResourceType resourceType, int resourceId)
		{
			Node node = new Node
			{
				Icon = icon,
				Ink = ink,
				Caption = caption,
				Expanded = expanded,
				ResourceType = resourceType,
				ResourceId = resourceId
			};

			return add(parentId, node);
		}

		// Clear
		// -----

		public void Clear()
		{
			// Drops every node and the selection; the next node added becomes id 1.
			uniqueId = 0;
			rootNode = null;
			selected = null;
			calcScrollBars();
		}

		// FindNext
		// --------

		public int FindNext(Node node, ResourceType resourceType, int resourceId)
		{
			// Returns the position among node's direct children where a resource with this id
			// belongs. For children with ids [-1, 2, 5], id 3 gives 2 (before 5), and id 9 gives 3
			// (the end). An equal id goes before the existing one. A null node or a node without
			// children gives 0.
			if (node == null) return 0;

			if (node.Nodes != null)
			{
				int index = 0;

				// Check existing nodes
				for (index = 0; index < node.Nodes.Count; ++index)
				{
					var thisNode = node.Nodes[index];
					if (thisNode.ResourceType == resourceType && thisNode.ResourceId >= resourceId) return index;
				}

				// Return index past last node
				return index;
			}

			// Return index at end of node
			return 0;
		}

		/// <summary>
		/// Searches depth-first from the root. It returns the given index when the node itself
		/// matches, 1 when any descendant matches, and 0 otherwise; index only counts the children
		/// of each level.
		/// </summary>
		public int FindNext(int index, ResourceType resourceType, int resourceId, Node node = null)
		{
			if (rootNode == null) return 0;
			if (node == null) node = rootNode;

			if (node.ResourceType == resourceType && node.ResourceId >= resourceId) return index;

			if (node.Nodes != null)
			{
				foreach (var child in node.Nodes)
				{
					index++;
					if (FindNext(index, resourceType, resourceId, child) != 0) return 1;
				}
			}

			return 0;
		}

		// FindRegion
		// ----------

		protected Node findRegion(int region, Node node = null)
		{
			// Finds the node whose Region, set during the last render, equals the base region of a
			// hit; nodes not drawn since then have Region 0.
			if (rootNode == null) return null;
			if (node == null) node = rootNode;

			if (node.Region == region) return node;

			if (node.Nodes != null)
			{
				foreach (var child in node.Nodes)
				{
					var found = findRegion(region, child);
					if (found != null) return found;
				}
			}

			return null;
		}

		// FindUsing
		// ---------

		// Find the node by nodeId
		public Node FindUsing(int nodeId, Node node = null)
		{
			// Depth-first search by NodeId. It returns null when the tree is empty or the id is
			// absent.
			if (rootNode == null) return null;
			if (node == null) node = rootNode;

			if (node.NodeId == nodeId) return node;

			if (node.Nodes != null)
			{
				foreach (var child in node.Nodes)
				{
					var found = FindUsing(nodeId, child);
					if (found != null) return found;
				}
			}

			return null;
		}

		// Find the node by resource type & id
		public Node FindUsing(ResourceType resourceType, int resourceId, Node node = null)
		{
			// Finds the first node, in depth-first order, with this exact resource type and id.
			// Default entries have id -1, so they never match the ids 0 and above that remove
			// events carry.
			if (rootNode == null) return null;
			if (node == null) node = rootNode;

			if (node.ResourceType == resourceType && node.ResourceId == resourceId) return node;

			if (node.Nodes != null)
			{
				foreach (var child in node.Nodes)
				{
					var found = FindUsing(resourceType, resourceId, child);
					if (found != null) return found;
				}
			}

			return null;
		}

		// GetSelectedNode
		// ---------------

		public Node GetSelectedNode()
		{
			return selected;
		}

		// HideIcons
		// ---------

		public void HideIcons()
		{
			// Hiding icons narrows every row, so the document width is recomputed.
			showIcons = false;
			calcScrollBars();
		}

		// insert
		// ------

		private int insert(int parentId, int index, Node node)
		{
			// Mirrors add, but places the node at a given position among its siblings. index must
			// be between 0 and the parent's child count, otherwise List.Insert throws.
			++uniqueId;
			node.NodeId = uniqueId;

			if (parentId == 0)
			{
				rootNode = node;
			}
			else
			{
				var parent = FindUsing(parentId);

				if (parent == null)
				{
					RaiseError(ErrorCode.ItemNotFound, "");
					return 0;
				}

				node.Parent = parent;

				if (parent.Nodes == null)
				{
					parent.Nodes = new List<Node>();
				}

				// Category children stay sorted by resource id because callers compute index with
				// FindNext.
				parent.Nodes.Insert(index, node);
			}

			if (calc) calcScrollBars();

			return uniqueId;
		}

		// Insert
		// ------

		public int Insert(int parentId, int index, int icon, uint ink, string caption, bool expanded, ResourceType resourceType, int resourceId)
		{
			// Returns the new node id, or 0 if parentId names no node.
			var node = new Node
			{
				Icon = icon,
				Ink = ink,
				Caption = caption,
				Expanded = expanded,
				ResourceType = resourceType,
				ResourceId = resourceId
			};

			return insert(parentId, index, node);
		}

		// Remove
		// ------

		public void Remove(int nodeId)
		{
			// Id 0 means the whole tree.
			if (nodeId == 0)
			{
				Clear();
				return;
			}

			// The id must name an existing non-root node, because its Parent is dereferenced. Any
			// children of the node are dropped with it.
			var node = FindUsing(nodeId);
			var parent = node.Parent;

			parent.Nodes.Remove(node);
			// An emptied parent goes back to a leaf with a null list and is collapsed, so its
			// caret disappears and a later insert shows it collapsed.
			if (parent.Nodes.Count == 0)
			{
				parent.Nodes = null;
				parent.Expanded = false;
			}

			// Listeners are told when the selection is lost, using an empty parameter.
			if (selected == node)
			{
				selected = null;
				BroadcastEvent("treeViewSelected", "");
			}

			if (calc) calcScrollBars();
		}

		// Toggle
		// ------

		public void Toggle(Node branch)
		{
			// Flips only this branch; the expand state of its descendants is kept for when it
			// reopens.
			branch.Expanded = !branch.Expanded;
			calcScrollBars();
		}

		// onMouseDown
		// -----------

		public override void onMouseDown(Object from, Object to, int region)
		{
			// Only hits on this view are handled here; other targets go to the base view.
			if (to == this)
			{
				if (region != 0)
				{
					// Regions come in blocks of three starting at node.Region: +0 caret, +1 row,
					// +2 thumbnail. For region 8, mod is (8 - 1) % 3 = 1, so the base is 7 and the
					// hit was on the row. Region 0 means no node was hit.
					int mod = (region - 1) % 3;
					region -= mod;                  

                    var node = findRegion(region);

					if (node != null)
					{
						// A press on any of the node's three regions selects it.
						selected = node;
						BroadcastEvent("treeViewSelected", node.NodeId.ToString());
					}
				}
				return;
			}

			base.onMouseDown(from, to, region);
		}

		// onClicked
		// ---------

		public override void onClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
                if (region != 0)
                {
                    int mod = (region - 1) % 3;
                    region -= mod;

                    var node = findRegion(region);

                    if (node != null)
                    {
                        // A single click toggles only on the caret; row and thumbnail clicks just
                        // report the node.
                        if (mod == 0)
                        {
                            Toggle(node);
                        }

                        BroadcastEvent("treeViewClicked", node.NodeId.ToString());
                    }
                }
                return;
			}

			base.onClicked(from, to, region);
		}

		// onDoubleClicked
		// ---------------

		public override void onDoubleClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
                if (region != 0)
                {
                    int mod = (region - 1) % 3;
                    region -= mod;

                    var node = findRegion(region);

                    if (node != null)
                    {
                        // A double click on the row toggles the branch. The event is still
                        // broadcast, and toggling happens before it.
                        if (mod == 1)
                        {
                            Toggle(node);
                        }

                        BroadcastEvent("treeViewDoubleClicked", node.NodeId.ToString());

                        // Actions
                        if (mod == 2)
                        {

                            // Flip the tilemap
                            if (node.ResourceType == ResourceType.Tilemap)
                            {
                                // Flipped makes renderNode show the tilemap's tileset image and a
                                // "Tileset" caption instead of the map.
                                node.Flipped = !node.Flipped;
                                return;
                            }

                            // Loop the sound
                            if (node.ResourceType == ResourceType.Sound)
                            {
                                // Double-clicking toggles playback of the sound.
                                var sound = basicView.Sounds[node.ResourceId].Sound;

                                if (!sound.IsPlaying)
                                {
                                    sound.Play();
                                }
                                else
                                {
                                    sound.Stop();
                                }
                            }
                        }
                    }
                }
                return;
			}

			base.onDoubleClicked(from, to, region);
		}

		// onMouseWheel
		// ------------

		public override void onMouseWheel(Object from, Object to, int delta)
		{
			if (to == this)
			{
				// Each wheel step scrolls five rows' worth of font height: with an 18-pixel font,
				// delta 1 moves up by 90 pixels. The top is clamped to 0.
				yOffset -= delta * 5 * fontHeightInPixels;
				if (yOffset < 0) yOffset = 0;

                calcScrollBars();

				return;
			}

			base.onMouseWheel(from, to, delta);
		}

		// eventHandler
		// ------------

		protected override void eventHandler(Event evt)
		{
			Node node;
			int index;
			int nodeId;

			// The base handler runs first; the rest handles only the resource events this view
			// subscribed to on the BasicView.
			base.eventHandler(evt);

			if (evt.From == basicView)
			{
				// Every subscribed event carries the resource id as its parameter.
				var resourceId = Util.Int(evt.Parameters);

				switch (evt.Type)
				{
					case "bitmapInsert":
						{
							// Finds the category node so FindNext can compute the sorted position;
							// the new node is then inserted under that category with a numbered
							// caption.
							node = FindUsing(bitmapsNode);
							index = FindNext(node, ResourceType.Bitmap, resourceId);
							Insert(bitmapsNode, index, -1, 0xffffffff, $"Bitmap {resourceId}", false, ResourceType.Bitmap, resourceId);
						}
						break;

					case "bitmapRemove":
						{
							// Removal searches the whole tree by type and id; an id with no node
							// is ignored.
							node = FindUsing(ResourceType.Bitmap, resourceId);
							if (node == null) break;
							nodeId = node.NodeId;
							Remove(nodeId);
						}
						break;

					case "fontInsert":
						{
							node = FindUsing(fontsNode);
							index = FindNext(node, ResourceType.Font, resourceId);
							Insert(fontsNode, index, -1, 0xffffffff, $"Font {resourceId}", false, ResourceType.Font, resourceId);
						}
						break;

					case "fontRemove":
						{
							node = FindUsing(ResourceType.Font, resourceId);
							if (node == null) break;
							nodeId = node.NodeId;
							Remove(nodeId);
						}
						break;

					case "tilesetInsert":
						{
							node = FindUsing(tilesetsNode);
							index = FindNext(node, ResourceType.Tileset, resourceId);
							Insert(tilesetsNode, index, -1, 0xffffffff, $"Tileset {resourceId}", false, ResourceType.Tileset, resourceId);
						}
						break;

					case "tilesetRemove":
						{
							node = FindUsing(ResourceType.Tileset, resourceId);
							if (node == null) break;
							nodeId = node.NodeId;
							Remove(nodeId);
						}
						break;

					case "tilemapInsert":
						{
							node = FindUsing(tilemapsNode);
							index = FindNext(node, ResourceType.Tilemap, resourceId);
							Insert(tilemapsNode, index, -1, 0xffffffff, $"Tilemap {resourceId}", false, ResourceType.Tilemap, resourceId);
						}
						break;

					case "tilemapRemove":
						{
							node = FindUsing(ResourceType.Tilemap, resourceId);
							if (node == null) break;
							nodeId = node.NodeId;
							Remove(nodeId);
						}
						break;

					case "shaderInsert":
						{
							node = FindUsing(shadersNode);
							index = FindNext(node, ResourceType.Shader, resourceId);
							Insert(shadersNode, index, -1, 0xffffffff, $"Shader {resourceId}", false, ResourceType.Shader, resourceId);
						}
						break;

					case "shaderRemove":
						{
							node = FindUsing(ResourceType.Shader, resourceId);
							if (node == null) break;
							nodeId = node.NodeId;
							Remove(nodeId);
						}
						break;

					case "soundInsert":
						{
							node = FindUsing(soundsNode);
							index = FindNext(node, ResourceType.Sound, resourceId);
							Insert(soundsNode, index, -1, 0xffffffff, $"Sound {resourceId}", false, ResourceType.Sound, resourceId);
						}
						break;

					case "soundRemove":
						{
							node = FindUsing(ResourceType.Sound, resourceId);
							if (node == null) break;
							nodeId = node.NodeId;
							Remove(nodeId);
						}
						break;
				}
			}
		}

		// render
		// ------

		protected override void render(Ortho gl)
		{
			// Region numbering starts at 1 because 0 means "no node" in the mouse handlers; the
			// root gets regions 1 to 3.
			int index = 1;
			
			base.render(gl);

			// Sets the font and the Icons tileset once, so renderNode can print captions and draw
			// icon tiles.
			gl.SetFont(an);
            gl.SetTileset(sandbox.GetResourceTileset("Icons"));

			// Drawing starts at the negative scroll offset, so rows above the view fall outside
			// it.
			int x = -xOffset;
			int y = -yOffset;

			if (y >= viewHeight) return;

			if (rootNode != null) renderNode(gl, ref index, rootNode, 0, ref x , ref y);
		}

		/// <summary>
		/// Draws an image fitted inside a w by h thumbnail around its centre. CalcImageScale gives
		/// the fitted size w1 by h1 and the scale factors; the clip is the fitted area, so the
		/// checkerboard shows only where the image lies. The Translate and Scale are undone by the
		/// PopMatrix in renderNode.
		/// </summary>
		private void renderImage(Ortho gl, int w, int h, Image image)
		{
			if (image != null)
			{
				// Set clip region
				int xc = w / 2;
				int yc = h / 2;
				int w1, h1;
				double scaleX, scaleY;
				// The fitted size is halved into half-extents, because the clip rectangle is given
				// around the centre after the Translate.
				Graphics.CalcImageScale(image.Width, image.Height, w, h, out w1, out h1, out scaleX, out scaleY);
				int wh = w1 / 2;
				int wh1 = h1 / 2;

				gl.Translate(xc, yc);
				gl.ClipBegin(-wh, -wh1, wh, wh1, 0, thisId);

				// Draw the checkerboard
				gl.Ink = 0x80ffffff;
				gl.Stamp(0, 0, checkerboard, true);

				// Draw the image
				gl.Scale(scaleX, scaleY);
				gl.Ink = 0xffffffff;
				gl.Stamp(0, 0, image, image.Width, image.Height, true);

				// End clip region
				gl.ClipEnd();
			}
		}

		/// <summary>
		/// Previews a font by printing a sample string centred in the whole thumbnail; the clip
		/// covers the full w by h, since a font has no image size to fit.
		/// </summary>
		private void renderFont(Ortho gl, int w, int h, Font font)
		{
			if (font != null)
			{
				// Set clip region
				int xc = w / 2;
				int yc = h / 2;
				int wh = w / 2;
				int wh1 = h / 2;

				gl.Translate(xc, yc);
				gl.ClipBegin(-wh, -wh1, wh, wh1, 0, thisId);

				// Draw the checkerboard
				gl.Ink = 0x80ffffff;
				gl.Stamp(0, 0, checkerboard, true);               

				// Draw the font
				var defaultFont = sandbox.GetResourceFont("Code", INDENT);
				gl.SetFont(font);
				gl.Ink = 0xffffffff;
				gl.Print(0, 0, "Abc123", HorizontalAlignment.Center, VerticalAlignment.Center);
				gl.SetFont(defaultFont);

				// End clip region
				gl.ClipEnd();
			}
		}

		/// <summary>
		/// Fits the tilemap's rendered bitmap into the thumbnail, drawing the optional background
		/// bitmap under it.
		/// </summary>
		private void renderTilemap(Ortho gl, int w, int h, Tilemap tilemap)
		{
			if (tilemap != null)
			{
				// Set clip region
				int xc = w / 2;
				int yc = h / 2;
				int w1, h1;
				double scaleX, scaleY;
				var image = tilemap.Bitmap;
				Graphics.CalcImageScale(image.Width, image.Height, w, h, out w1, out h1, out scaleX, out scaleY);
				int wh = w1 / 2;
				int wh1 = h1 / 2;

				gl.Translate(xc, yc);
				gl.ClipBegin(-wh, -wh1, wh, wh1, 0, thisId);

				// Draw the checkboard
				gl.Ink = 0x80ffffff;
                gl.Stamp(0, 0, checkerboard, true);

                // Draw the background
                var backgroundBitmap = tilemap.BackgroundBitmap;
                if (backgroundBitmap != null)
                {
                    gl.PushMatrix();
                    // The background is stretched by the tile size on top of the fit scale, so
                    // each of its pixels covers one tile's area of the tilemap image.
                    // Push/PopMatrix keep this extra scale from affecting the tilemap draw.
                    gl.Scale(scaleX * tilemap.Tileset.TileWidth, scaleY * tilemap.Tileset.TileHeight);
                    gl.Ink = 0xffffffff;
                    gl.Stamp(0, 0, backgroundBitmap, true);
                    gl.PopMatrix();
                }

                // Draw the tilemap
                gl.Scale(scaleX, scaleY);
                gl.Ink = 0xffffffff;
				gl.Stamp(0, 0, image, image.Width, image.Height, true);

				// End clip region
				gl.ClipEnd();
			}
		}

		/// <summary>
		/// Shows a shader by drawing the shared "shader" sample image through it, or plainly when
		/// there is no shader.
		/// </summary>
		private void renderShader(Ortho gl, int w, int h, Shader shader)
		{
            var image = sandbox.GetResourceImage("shader");

			if (image != null)
			{
				// Set clip region
				int xc = w / 2;
				int yc = h / 2;
				int w1, h1;
				double scaleX, scaleY;

                // The fit uses THUMBNAIL_SIZE, not w and h; renderNode passes THUMBNAIL_SIZE for
                // both, so the results agree.
                Graphics.CalcImageScale(image.Width, image.Height, THUMBNAIL_SIZE, THUMBNAIL_SIZE, out w1, out h1, out scaleX, out scaleY);

                int wh = w1 / 2;
				int wh1 = h1 / 2;

				gl.Translate(xc, yc);
				gl.ClipBegin(-wh, -wh1, wh, wh1, 0, thisId);

				// Draw the checkerboard
				gl.Ink = 0x80ffffff;
				gl.Stamp(0, 0, checkerboard, true);

				// Draw the image
				gl.Scale(scaleX, scaleY);

                // Without a shader the sample image is drawn unmodified.
                if (shader == null)
				{
                    gl.Ink = 0xffffffff;
                    gl.Stamp(0, 0, image, image.Width, image.Height, true);
				}
				else
				{
                    gl.Ink = 0xffffffff;
                    gl.Stamp(shader, 0, 0, image, image.Width, image.Height, true);
				}

				// End clip region
				gl.ClipEnd();
			}
		}

        /// <summary>
        /// Sounds have no visual form, so the preview is the BasicSound image on the checkerboard,
        /// clipped to the whole thumbnail.
        /// </summary>
        private void renderSound(Ortho gl, int w, int h, Sound sound)
        {
            if (sound != null)
            {
                // Set clip region
                int xc = w / 2;
                int yc = h / 2;
                int wh = w / 2;
                int wh1 = h / 2;

                gl.Translate(xc, yc);
                gl.ClipBegin(-wh, -wh1, wh, wh1, 0, thisId);

                // Draw the checkerboard
                gl.Ink = 0x80ffffff;
                gl.Stamp(0, 0, checkerboard, true);

                // Draw the sound
                gl.Ink = 0xffffffff;
                gl.Stamp(0, 0, sandbox.GetResourceImage("BasicSound"), true);

                // End clip region
                gl.ClipEnd();
            }
        }

        /// <summary>
        /// Draws one row and, if it is expanded, its children, advancing y and the region index
        /// through ref parameters. Index grows by three per drawn node so that regions match the
        /// mod-3 decoding in the mouse handlers.
        /// </summary>
        protected virtual void renderNode(Ortho gl, ref int index, Node node, int indent, ref int x, ref int y)
		{
			// Hover and hit rectangles span the wider of the view and the document, so a row is
			// clickable across the full visible width.
			int documentX2 = Math.Max(viewWidth, documentWidth);
			int x1 = x;
			int y1 = y + 4;
			int x2 = x + documentX2 - 1;
			int y2 = y + 4 + fontHeightInPixels - 1;

			var caption = node.Caption;

			switch (node.ResourceType)
			{
				case ResourceType.Bitmap:
					if (node.ResourceId != -1)
					{
						// Bitmap id 0 is the screen, and id -1 is the Default Brushes entry, which
						// gets no size suffix.
						if (node.ResourceId == 0)
						{
							caption = "Screen";
						}
						var bitmap = node.ResourceId == 0 ? basicView.Screen.FatBitmap.Bitmap : basicView.Bitmaps[node.ResourceId].Bitmap;
						caption += $" ({bitmap.Width}x{bitmap.Height})";
						// Sync is called before the thumbnail below reads the bitmap.
						bitmap.Sync();
					}
					break;

				case ResourceType.Tileset:
					if (node.ResourceId != -1)
					{
						var tileset = basicView.Tilesets[node.ResourceId].Tileset;
						tileset.Image.Sync();
					}
					break;

				case ResourceType.Tilemap:
					if (node.ResourceId == 0)
					{
						caption = "Screen";
					}
					var tilemap = node.ResourceId == 0 ? basicView.Screen.FatTilemap.Tilemap : basicView.Tilemaps[node.ResourceId].Tilemap;
					// The caption follows what the thumbnail shows: map size in columns x rows, or
					// "Tileset" when flipped.
					if (!node.Flipped)
						caption += $" ({tilemap.Columns}x{tilemap.Rows})";
					else
						caption += $" Tileset";
					tilemap.Sync();
					break;
			}

			// Draw hover rectangle
			if (IsHoverOnly)
			{
				// The highlight covers the row when the pointer is over this node's caret or row
				// region, but not its thumbnail.
				if (GetHoverRegion == index || GetHoverRegion == index + 1)
				{
					gl.Ink = 0x55c46830;
					gl.RectangleFill(x1, y1 - 4, x2, y2 + 4);
				}
			}

			// Get image
			var expanded = node.Expanded;
			var nodes = node.Nodes;
			var image = expanded ? sandbox.GetResourceImage("Down") : sandbox.GetResourceImage("Right");

			// Get text placement
			int baselineY = y + an.Ascender + 1;
			// Text positions come from the font metrics so captions line up with the caret and
			// icon tile.
			int textY = y + an.Descender + 1;

			// Caret
			if (nodes != null)
			{
				gl.Ink = 0xffffffff;
				gl.Stamp(x1 + indent + 16, baselineY - 3, image, true);
			}

			// Icon
			var icon = node.Icon;
			// Without an icon the caption starts at indent + 32; with one it moves 24 pixels
			// further, past the tile.
			if (!showIcons || icon == -1)
			{
				gl.Ink = node.Ink;
				gl.Print(x1 + indent + 32, textY + 4, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
			}
			else
			{
				gl.Ink = 0xffffffff;
				gl.Tile(x1 + indent + 24, textY - 12, icon);
				gl.Ink = node.Ink;
				gl.Print(x1 + indent + 24 + 32, textY + 4, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
			}

			// Depth links per line (Node, Caret & Thumbnail)
			gl.DepthLink(thisId, index + 1);
            gl.GhostRectangle(x1, y1 - 4, x2, y2 + 4);

            // Caret
			if (nodes != null)
			{
				// The caret hit area uses the base index and lies inside the row's area, so a hit
				// there decodes to mod 0.
				gl.DepthLink(thisId, index);
                gl.GhostRectangle(x1 + indent + 8, y + 1 + 4, x1 + indent + 8 + 16, y2 - 1);
			}

			// Thumbnail
			if ((nodes == null || expanded) && node.ResourceType != ResourceType.None)
			{
				int width = THUMBNAIL_SIZE;
				int height = THUMBNAIL_SIZE;
				int xc = x1 + indent + PAD + 16 + PAD;
				int yc = textY + fontHeightInPixels + PAD + 1;
				
				// The outer matrix moves to the thumbnail's top-left corner; the inner one lets
				// each render helper translate and scale freely before it is undone for the hit
				// rectangle and border.
				gl.PushMatrix();
				gl.Translate(xc, yc);
				gl.PushMatrix();

				switch (node.ResourceType)
				{
					case ResourceType.Bitmap:
						{
							Image bitmap;
							if (node.ResourceId != -1)
							{
								if (node.ResourceId != 0)
								{
									bitmap = basicView.Bitmaps[node.ResourceId].Bitmap;
								}
								else
								{
									bitmap = basicView.Screen.FatBitmap.Bitmap;
								}
							}
							else
							{
								// Id -1 is the Default Brushes entry, previewed with the Brushes
								// resource image.
								bitmap = sandbox.GetResourceImage("Brushes");
							}
							image = bitmap;
							renderImage(gl, width, height, image);
						 }
						break;

					case ResourceType.Font:
						{
							var resourceFont = basicView.Fonts[node.ResourceId].Font;
							renderFont(gl, width, height, resourceFont);
						}
						break;

					case ResourceType.Tileset:
						// Id -1 is the Default Tileset entry.
						image = node.ResourceId == -1 ? basicView.DefaultTileset.Image : basicView.Tilesets[node.ResourceId].Tileset.Image;
						renderImage(gl, width, height, image);
						break;					

					case ResourceType.Tilemap:
						{
							var tilemap = node.ResourceId == 0 ? basicView.Screen.FatTilemap.Tilemap : basicView.Tilemaps[node.ResourceId].Tilemap;
							if (!node.Flipped)
							{ 
								renderTilemap(gl, width, height, tilemap);
							}
							else
							{
								renderImage(gl, width, height, tilemap.Tileset.Image);
							}
						}
						break;

					case ResourceType.Shader:
						{
							// Id -1 is the Default Shader entry.
							var shader = node.ResourceId == -1 ? sandbox.GetResourceShader("Default") : basicView.Shaders[node.ResourceId].Shader;
							renderShader(gl, width, height, shader);
						}
						break;	

					case ResourceType.Sound:
						{
							var sound = basicView.Sounds[node.ResourceId].Sound;
							renderSound(gl, width, height, sound);
						}
						break;					
				}

                // After the helper's transforms are popped, the thumbnail hit area (index + 2) and
                // a black 1-pixel border are drawn in thumbnail coordinates.
                gl.PopMatrix();
                gl.DepthLink(thisId, index + 2);
                gl.GhostRectangle(0, 0, width - 1, height - 1);
                gl.Ink = 0xff000000;
                gl.Rectangle(-1, -1, width, height);
                gl.PopMatrix();

				y += height + PAD + 4;
			}

			// Stores the base region from this render so findRegion can map a later hit back to
			// this node.
			node.Region = index;

			if (nodes != null)
			{
				if (expanded)
				{
					foreach (var child in nodes)
					{
						// Region is reset before each child is drawn, so a child cut off by the
						// view bottom is not matched through a stale region.
						child.Region = 0;
						y += fontHeightInPixels + PAD;
						// Drawing stops at the first row below the view, and the remaining nodes
						// keep their Region from earlier.
						if (y >= viewHeight) return;

						index += DEPTH_LINKS_PER_NODE;
						renderNode(gl, ref index, child, indent + INDENT, ref x, ref y);
					}
				}
				else
				{
					// For a collapsed branch, addIndex clears the hidden descendants' regions and
					// moves index on.
					addIndex(ref index, nodes);
				}
			}
		}

		/// <summary>
		/// Walks hidden descendants, setting each Region to 0 so findRegion cannot match them. It
		/// adds DEPTH_LINKS_PER_NODE for each descendant without children; nodes with children add
		/// nothing themselves.
		/// </summary>
		private void addIndex(ref int index, List<Node> nodes)
		{
			foreach (var node in nodes)
			{
				node.Region = 0;
				if (node.Nodes != null)
				{
					addIndex(ref index, node.Nodes);
				}
				else
				{
					index += DEPTH_LINKS_PER_NODE;
				}
			}
		}

		// shutdown
		// --------

		protected override void shutdown()
		{
			// The BasicView reference is dropped and the checkerboard returned to the pool before
			// base shutdown; the tree is released last.
			basicView = null;

			sandbox.ObjectPool.Free(checkerboard);
			checkerboard = null;

			base.shutdown();

			rootNode = null;
			selected = null;
		}

        #region Node class

        /// <summary>
        /// One tree entry. NodeId is assigned by add/insert and Parent is null only for the root.
        /// Nodes is null for a leaf, never empty after Remove. Region holds the base depth-link
        /// region from the last render, or 0 when not drawn. ResourceType None marks structural
        /// nodes without thumbnails. ResourceId -1 marks default entries, and 0 is the screen for
        /// bitmaps and tilemaps. Flipped switches a tilemap thumbnail to its tileset.
        /// </summary>
        public class Node
        {
            private int nodeId;
            private Node parent;
            private int icon;
            private uint ink;
            private string caption;
            private int region;
            private bool expanded;
            private List<Node> nodes;

			private ResourceType resourceType;
			private int resourceId;
            private bool flipped;

            public int NodeId
            {
                get { return nodeId; }
                set { nodeId = value; }
            }

            public Node Parent
            {
                get { return parent; }
                set { parent = value; }
            }

            public int Icon
            {
                get { return icon; }
                set { icon = value; }
            }

            public uint Ink
            {
                get { return ink; }
                set { ink = value; }
            }

            public string Caption
            {
                get { return caption; }
                set { caption = value; }
            }

            public int Region
            {
                get { return region; }
                set { region = value; }
            }

            public bool Expanded
            {
                get { return expanded; }
                set { expanded = value; }
            }

            public List<Node> Nodes
            {
                get { return nodes; }
                set { nodes = value; }
            }

            public ResourceType ResourceType
            {
				get { return resourceType; }
                set { resourceType = value; }
            }

            public int ResourceId
            {
                get { return resourceId; }
                set { resourceId = value; }
            }

            public bool Flipped
            {
                get { return flipped; }
                set { flipped = value; }
            }
        }

        #endregion

        /// <summary>
        /// Types of resource a node can preview; None is used by the root and the category nodes.
        /// </summary>
        public enum ResourceType
        {
            None,
            Bitmap,
            Font,
            Tileset,
            Tilemap,
            Shader,
            Sound
        }
    }
}
