namespace BrivoZo.Exec
{
	// Class
	// What the ClassPool knows of one LiquidClass: its name (the tag GetTypeOf returns), the class
	// it derives from (IsA walks these links) and how many data space slots each of its objects
	// needs. RuntimeClass adds the method slots of classes defined at run time.
	public class Class
	{
		public LiquidClass LiquidClass
		{
			get;
			set;
		}
		
		public LiquidClass Parent
		{
			get;
			set;
		}
		
		public string Tag
		{
			get;
			set;
		}
		
		public int MemoryRequired
		{
			get;
			set;
		}
	}
	
	// Method
	// A method of a run time class: its name and the code address it starts at.
	public class Method
	{
		public string Name
		{
			get;
			set;
		}
		
		public int Address
		{
			get;
			set;
		}
	}
	
	// Field
	// A field of a run time class: its name and its slot in the object's data space.
	public class Field
	{
		public string Name
		{
			get;
			set;
		}
		
		public int Offset
		{
			get;
			set;
		}
	}
	
	// Function
	// A function of a run time class: its name and its target, either a code address or a stub.
	public class Function
	{
		public string Name
		{
			get;
			set;
		}
		
		public Target Target
		{
			get;
			set;
		}
	}
}
