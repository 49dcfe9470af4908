using System;
using System.Collections.Generic;

namespace BrivoZo.Exec
{
	// ValuePool
	// Slots of plain values handed out by index. Index 0 is never handed out: the sandbox reads it
	// as "unset". Freed indexes are reused.
	public class ValuePool<T>
	{
		private readonly List<T> values = new List<T>() { default(T) };
		private readonly List<int> owners = new List<int>() { 0 };
		private readonly Stack<int> freeIndexes = new Stack<int>();
		
		public T this[int index]
		{
			get { return values[index]; }
			set { values[index] = value; }
		}
		
		// New stores data for the object id and returns its index.
		public int New(int id, T data)
		{
			if (freeIndexes.Count != 0)
			{
				int index = freeIndexes.Pop();
				values[index] = data;
				owners[index] = id;
				return index;
			}
			values.Add(data);
			owners.Add(id);
			return values.Count - 1;
		}
		
		public void Free(int index)
		{
			values[index] = default(T);
			owners[index] = 0;
			freeIndexes.Push(index);
		}
	}
	
	public class LongPool : ValuePool<long> { }
	
	public class DoublePool : ValuePool<double> { }
	
	public class StringPool : ValuePool<string> { }
	
	// ClassPool
	// One Class per LiquidClass. The hierarchy is the one of the Liquid classes themselves: a
	// class's parent is the nearest base type of its BrivoZo.Liquid class that is also named in
	// LiquidClass (Button : Control : GraphicElement gives GraphicElement), and Liquid.Object is
	// BASE_CLASS. Value types and classes with no Liquid type derive from nothing.
	public class ClassPool
	{
		private readonly Class[] classes;
		
		public Class this[LiquidClass liquidClass]
		{
			get { return classes[(int)liquidClass]; }
		}
		
		public ClassPool()
		{
			LiquidClass[] all = (LiquidClass[])Enum.GetValues(typeof(LiquidClass));
			classes = new Class[all.Length];
			foreach (LiquidClass liquidClass in all)
			{
				classes[(int)liquidClass] = new Class()
				{
					LiquidClass = liquidClass,
					Parent = parentOf(liquidClass),
					Tag = liquidClass.ToString(),
					MemoryRequired = 0
				};
			}
		}
		
		public string GetTag(LiquidClass liquidClass)
		{
			return classes[(int)liquidClass].Tag;
		}
		
		// True when liquidClass is ancestor or liquidClass derives from it.
		public bool IsA(LiquidClass liquidClass, LiquidClass ancestor)
		{
			for (LiquidClass c = liquidClass; ; c = classes[(int)c].Parent)
			{
				if (c == ancestor) return true;
				if (c == LiquidClass.None) return false;
			}
		}
		
		private static LiquidClass parentOf(LiquidClass liquidClass)
		{
			if (liquidClass <= LiquidClass.BASE_CLASS) return LiquidClass.None;
			Type type = typeof(Liquid.Object).Assembly.GetType("BrivoZo.Liquid." + liquidClass);
			if (type == null) return LiquidClass.None;
			for (type = type.BaseType; type != null && type != typeof(Liquid.Object); type = type.BaseType)
			{
				LiquidClass parent;
				if (type.Namespace == "BrivoZo.Liquid" && Enum.TryParse(type.Name, out parent))
				{
					return parent;
				}
			}
			return type == null ? LiquidClass.None : LiquidClass.BASE_CLASS;
		}
	}
}
