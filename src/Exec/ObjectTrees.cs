using System;
using System.Collections.Generic;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
	// ObjectTrees
	// For every parent id, the children taking part in each pass of the sandbox:
	// - render: shown 2D elements, drawn in priority order (lowest first, so highest on top; equal
	//   priorities in the order they were shown);
	// - render 3D: shown 3D elements, in z-position order;
	// - interrupt: objects with interrupts enabled;
	// - update: started entities.
	// A child is filed under the parent the object pool records for it when it joins, and moves
	// when it is given another parent. Each pass walks a copy of the list, so children may join or
	// leave while it runs; one that left before its turn is skipped.
	public class ObjectTrees
	{
		private readonly Sandbox sandbox;
		private readonly Tree<GraphicElement> renderTree;
		private readonly Tree<GraphicElement3D> renderTree3D;
		private readonly Tree<Liquid.Object> interruptTree;
		private readonly Tree<Entity> updateTree;
		
		public ObjectTrees(Sandbox sandbox)
		{
			this.sandbox = sandbox;
			renderTree = new Tree<GraphicElement>((a, b) => a.CompareTo(b));
			renderTree3D = new Tree<GraphicElement3D>((a, b) => a.CompareTo(b));
			interruptTree = new Tree<Liquid.Object>(null);
			updateTree = new Tree<Entity>(null);
		}
		
		// Render tree (2D)
		
		public void Show(GraphicElement graphicElement)
		{
			renderTree.Add(graphicElement, parentOf(graphicElement));
		}
		
		public void Hide(GraphicElement graphicElement)
		{
			renderTree.Remove(graphicElement);
		}
		
		public void RenderChildren(int parentId, Ortho gl)
		{
			foreach (GraphicElement child in renderTree.Snapshot(parentId))
			{
				if (child.IsVisible)
				{
					child.VRender(child.LiquidClass, gl);
				}
			}
		}
		
		// The shown children of parentId in drawing order (a copy).
		public List<GraphicElement> GetRenderChildren(int parentId)
		{
			return new List<GraphicElement>(renderTree.Snapshot(parentId));
		}
		
		// Render tree (3D)
		
		public void Show3D(GraphicElement3D graphicElement3D)
		{
			renderTree3D.Add(graphicElement3D, parentOf(graphicElement3D));
		}
		
		public void Hide3D(GraphicElement3D graphicElement3D)
		{
			renderTree3D.Remove(graphicElement3D);
		}
		
		// Draws the shown 3D children of parentId but skip, when given.
		public void RenderChildren3D(int parentId, Perspective gl, GraphicElement3D skip)
		{
			foreach (GraphicElement3D child in renderTree3D.Snapshot(parentId))
			{
				if (child.IsVisible && child != skip)
				{
					child.VRender(child.LiquidClass, gl);
				}
			}
		}
		
		// Interrupt tree
		
		public void Enable(Liquid.Object obj)
		{
			interruptTree.Add(obj, parentOf(obj));
		}
		
		public void Disable(Liquid.Object obj)
		{
			interruptTree.Remove(obj);
		}
		
		// Each child's VInterrupt goes on to its own children.
		public void InterruptChildren(int parentId)
		{
			foreach (Liquid.Object child in interruptTree.Snapshot(parentId))
			{
				if (child.InterruptsEnabled)
				{
					child.VInterrupt(child.LiquidClass);
				}
			}
		}
		
		// Update tree
		
		public void Start(Entity entity)
		{
			updateTree.Add(entity, parentOf(entity));
		}
		
		public void Stop(Entity entity)
		{
			updateTree.Remove(entity);
		}
		
		// Updates the whole started subtree under parentId, each entity before its children.
		public void UpdateChildren(int parentId)
		{
			foreach (Entity child in updateTree.Snapshot(parentId))
			{
				if (child.IsRunning)
				{
					child.VUpdate(child.LiquidClass);
					UpdateChildren(child.ThisId);
				}
			}
		}
		
		// Queues the whole started subtree under parentId in the order UpdateChildren would run
		// it, for a process that updates a few at a time.
		public void GetUpdateUnits(int parentId, Queue<Entity> updateUnits)
		{
			foreach (Entity child in updateTree.Snapshot(parentId))
			{
				updateUnits.Enqueue(child);
				GetUpdateUnits(child.ThisId, updateUnits);
			}
		}
		
		// Called by the object pool when obj gets parentId as its parent.
		internal void Move(Liquid.Object obj, int parentId)
		{
			if (obj is GraphicElement graphicElement) renderTree.Move(graphicElement, parentId);
			if (obj is GraphicElement3D graphicElement3D) renderTree3D.Move(graphicElement3D, parentId);
			if (obj is Entity entity) updateTree.Move(entity, parentId);
			interruptTree.Move(obj, parentId);
		}
		
		// Called by the object pool when the slot of parentId is given back: what is still filed
		// under it leaves the trees.
		internal void Drop(int parentId)
		{
			renderTree.Drop(parentId);
			renderTree3D.Drop(parentId);
			interruptTree.Drop(parentId);
			updateTree.Drop(parentId);
		}
		
		private int parentOf(Liquid.Object obj)
		{
			Liquid.Object parent = sandbox.ObjectPool.GetParent(obj);
			return parent != null ? parent.ThisId : 0;
		}
		
		// Tree
		// Children lists by parent id, kept in order when an order is given, else in joining order.
		private class Tree<T> where T : Liquid.Object
		{
			private readonly Comparison<T> order;
			private readonly Dictionary<int, List<T>> children = new Dictionary<int, List<T>>();
			private readonly Dictionary<T, int> filedUnder = new Dictionary<T, int>();
			
			public Tree(Comparison<T> order)
			{
				this.order = order;
			}
			
			public void Add(T item, int parentId)
			{
				if (filedUnder.ContainsKey(item))
				{
					return;
				}
				List<T> list;
				if (!children.TryGetValue(parentId, out list))
				{
					list = new List<T>();
					children.Add(parentId, list);
				}
				int index = list.Count;
				if (order != null)
				{
					// After the last child that does not sort after item.
					while (index > 0 && order(list[index - 1], item) > 0)
					{
						index--;
					}
				}
				list.Insert(index, item);
				filedUnder.Add(item, parentId);
			}
			
			public void Remove(T item)
			{
				int parentId;
				if (filedUnder.TryGetValue(item, out parentId))
				{
					filedUnder.Remove(item);
					List<T> list = children[parentId];
					list.Remove(item);
					if (list.Count == 0)
					{
						children.Remove(parentId);
					}
				}
			}
			
			public void Move(T item, int parentId)
			{
				int oldParentId;
				if (filedUnder.TryGetValue(item, out oldParentId) && oldParentId != parentId)
				{
					Remove(item);
					Add(item, parentId);
				}
			}
			
			public void Drop(int parentId)
			{
				List<T> list;
				if (children.TryGetValue(parentId, out list))
				{
					foreach (T item in list)
					{
						filedUnder.Remove(item);
					}
					children.Remove(parentId);
				}
			}
			
			public T[] Snapshot(int parentId)
			{
				List<T> list;
				return children.TryGetValue(parentId, out list) ? list.ToArray() : new T[0];
			}
		}
	}
}
