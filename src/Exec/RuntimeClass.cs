using System.Collections.Generic;

namespace BrivoZo.Exec
{
	// RuntimeClass
	// This class stores helper method stats that only depend on the class (and not the instance):
	// - Law of Demeter - friend classes Sandbox, ObjectPool, ClassPool, LiquidParser.
	// - Where is it used? All objects.
	// - Who is responsible for it? ClassPool, LiquidParser.
	// - Why does it exist? Don't want to make a copy for every object like Smalltalk.
	// - Why doesn't it exist? Don't use virtual methods because it's a friend.	
	// - Class object pointers are index constants needed by the ObjectPool class only.
	// - But they need publicly accessible method fields, so no separate object structure is needed.
	public class RuntimeClass : Class
	{
		// Interface methods...
		public int Clone
		{
			get;
			set;
		}
		public int Compare
		{
			get;
			set;
		}
		public int MessageHandler
		{
			get;
			set;
		}
		public int EventHandler
		{
			get;
			set;
		}
		public int Interrupt
		{
			get;
			set;
		}
		public int Update
		{
			get;
			set;
		}
		public int Render
		{
			get;
			set;
		}
		public int Destructor
		{
			get;
			set;
		}
		public int Dispose
		{
			get;
			set;
		}
		public int Shutdown
		{
			get;
			set;
		}
		
		/// <summary>
		/// FieldsIsObject is kept alongside Fields, one flag per field, marking which fields hold
		/// object references.
		/// </summary>
		public List<Field> Fields
		{
			get;
			set;
		}
		
		public bool[] FieldsIsObject
		{
			get;
			set;
		}
		
		// Non interface methods...
		public List<Method> Methods
		{
			get;
			set;
		}
		
		public List<Function> Functions
		{
			get;
			set;
		}
	}
}
