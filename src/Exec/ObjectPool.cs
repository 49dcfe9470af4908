using System;
using System.Collections.Generic;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
	// ObjectPool
	// Every object of a sandbox lives in a slot; its id is the slot index. Slot 0 is never used: id 0
	// stands for "no object" (no parent, nothing under the mouse). For each id the pool records the
	// class, the parent id and the owning process before the object itself exists, so an object's
	// constructor can look them up.
	//
	// Objects are reference counted: New gives one reference, Copy adds one and Free drops one.
	// When the count reaches zero the object is marked, and the GarbageCollector disposes it and
	// gives its slot back (Sweep). Free ids are handed out again oldest first, so a stale id (a
	// mouse hover, a message target) is rarely reused at once.
	public class ObjectPool
	{
		private const int INITIAL_CAPACITY = 1024;
		
		private readonly Sandbox sandbox;
		private Liquid.Object[] objects;
		private LiquidClass[] classes;
		private int[] parents;
		private Process[] processes;
		private int[] referenceCounts;
		private int[] childCounts;
		private readonly Queue<int> freeIds;
		private readonly Queue<Liquid.Object> marked;
		private int count;
		
		// Number of objects in use.
		public int Count
		{
			get { return count; }
		}
		
		// Number of slots, slot 0 included.
		public int Capacity
		{
			get { return objects.Length; }
		}
		
		// A free slot reads as null.
		public Liquid.Object this[int id]
		{
			get { return objects[id]; }
			set { objects[id] = value; }
		}
		
		public ObjectPool(Sandbox sandbox)
		{
			this.sandbox = sandbox;
			objects = new Liquid.Object[INITIAL_CAPACITY];
			classes = new LiquidClass[INITIAL_CAPACITY];
			parents = new int[INITIAL_CAPACITY];
			processes = new Process[INITIAL_CAPACITY];
			referenceCounts = new int[INITIAL_CAPACITY];
			childCounts = new int[INITIAL_CAPACITY];
			freeIds = new Queue<int>();
			marked = new Queue<Liquid.Object>();
			for (int id = 1; id < INITIAL_CAPACITY; id++)
			{
				freeIds.Enqueue(id);
			}
			count = 0;
		}
		
		// New reserves an id for an object of liquidClass under parentId, with one reference. The
		// owning process is the parent when the parent is a process, else the parent's own process
		// (none under id 0). The caller stores the object with this[id] before constructing it.
		public int New(int parentId, LiquidClass liquidClass)
		{
			if (freeIds.Count == 0)
			{
				grow();
			}
			int id = freeIds.Dequeue();
			classes[id] = liquidClass;
			parents[id] = parentId;
			processes[id] = IsA(parentId, LiquidClass.Process) ? (Process)objects[parentId] : processes[parentId];
			referenceCounts[id] = 1;
			childCounts[id] = 0;
			if (parentId != 0)
			{
				childCounts[parentId]++;
			}
			count++;
			Program.ClassCounters[(int)liquidClass - ((int)LiquidClass.BASE_CLASS + 1)]++;
			return id;
		}
		
		// Copy takes one more reference to obj and returns it; null is passed through.
		public Liquid.Object Copy(Liquid.Object obj)
		{
			if (obj != null)
			{
				referenceCounts[obj.ThisId]++;
			}
			return obj;
		}
		
		// Free drops one reference to obj; at zero the object is marked for the collector. Null,
		// and an object whose slot was already given back, are ignored.
		public void Free(Liquid.Object obj)
		{
			if (obj == null || objects[obj.ThisId] != obj)
			{
				return;
			}
			if (--referenceCounts[obj.ThisId] == 0)
			{
				obj.IsMarked = true;
				marked.Enqueue(obj);
			}
		}
		
		public bool IsA(int id, LiquidClass liquidClass)
		{
			return sandbox.ClassPool.IsA(classes[id], liquidClass);
		}
		
		public LiquidClass GetLiquidClass(int id)
		{
			return classes[id];
		}
		
		public Process GetProcess(int id)
		{
			return processes[id];
		}
		
		public int GetReferenceCount(int id)
		{
			return referenceCounts[id];
		}
		
		public Liquid.Object GetParent(Liquid.Object obj)
		{
			if (objects[obj.ThisId] != obj)
			{
				return null;
			}
			return objects[parents[obj.ThisId]];
		}
		
		// SetParent moves the object under a new parent, in the object trees too, and marks it
		// adopted (Window and TabControl refuse an adopted view or page).
		public void SetParent(int id, int parentId)
		{
			if (parents[id] != 0)
			{
				childCounts[parents[id]]--;
			}
			parents[id] = parentId;
			if (parentId != 0)
			{
				childCounts[parentId]++;
			}
			objects[id].IsAdopted = true;
			sandbox.ObjectTrees.Move(objects[id], parentId);
		}
		
		// All ids in use, in id order.
		public List<int> GetAll()
		{
			List<int> result = new List<int>();
			for (int id = 1; id < objects.Length; id++)
			{
				if (objects[id] != null)
				{
					result.Add(id);
				}
			}
			return result;
		}
		
		// The objects owned by process, the process itself left out, in id order.
		public List<Liquid.Object> GetProcessChildren(Process process)
		{
			List<Liquid.Object> result = new List<Liquid.Object>();
			for (int id = 1; id < objects.Length; id++)
			{
				Liquid.Object obj = objects[id];
				if (obj != null && obj != process && obj.Process == process)
				{
					result.Add(obj);
				}
			}
			return result;
		}
		
		public bool BelongsTo(Liquid.Object obj, Process process)
		{
			return obj != null && obj.Process == process;
		}
		
		// TakeMarked hands the collector the next object whose count reached zero, or null.
		internal Liquid.Object TakeMarked()
		{
			return marked.Count != 0 ? marked.Dequeue() : null;
		}
		
		// Release gives a disposed object's slot back. Its children lose their parent, and the
		// object trees forget what was filed under it.
		internal void Release(Liquid.Object obj)
		{
			int id = obj.ThisId;
			if (childCounts[id] != 0)
			{
				for (int child = 1; child < objects.Length; child++)
				{
					if (parents[child] == id)
					{
						parents[child] = 0;
					}
				}
			}
			if (parents[id] != 0)
			{
				childCounts[parents[id]]--;
			}
			sandbox.ObjectTrees.Drop(id);
			Program.ClassCounters[(int)classes[id] - ((int)LiquidClass.BASE_CLASS + 1)]--;
			objects[id] = null;
			classes[id] = LiquidClass.None;
			parents[id] = 0;
			processes[id] = null;
			referenceCounts[id] = 0;
			childCounts[id] = 0;
			count--;
			freeIds.Enqueue(id);
		}
		
		// grow doubles the slots; the new ids join the free queue.
		private void grow()
		{
			int oldCapacity = objects.Length;
			int newCapacity = oldCapacity * 2;
			Array.Resize(ref objects, newCapacity);
			Array.Resize(ref classes, newCapacity);
			Array.Resize(ref parents, newCapacity);
			Array.Resize(ref processes, newCapacity);
			Array.Resize(ref referenceCounts, newCapacity);
			Array.Resize(ref childCounts, newCapacity);
			for (int id = oldCapacity; id < newCapacity; id++)
			{
				freeIds.Enqueue(id);
			}
		}
	}
}
