using BrivoZo.Exec;

namespace BrivoZo.Liquid;

/// <summary>
/// Represents a message that is typically sent from one object to another. Builds upon Objects parent/child relationships.
/// </summary>
public class Message : Object
{
	protected Object from;
	protected Object to;
	protected string type;
	protected string parameters;

	/// <summary>
	/// The source of the message.
	/// </summary>
	public Object From
	{
		get { return from; }
	}

	/// <summary>
	/// The destination of the message.
	/// </summary>
	public Object To
	{
		get { return to; }
	}

	/// <summary>
	/// Type or category of the message; similar to an event handler.
	/// </summary>
	public string Type
	{
		get { return type; }
	}

	/// <summary>
	/// An unprocessed set of parameters--a string that's broken apart into an array delimited by '/##'.
	/// </summary>
	public string Parameters
	{
		get { return parameters; }
	}

	public Message(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}

	/// <summary>
	/// Inspects the contents of the message.
	/// </summary>
	public override string Inspect()
	{
		return $"Message (Type: \"{type}\", Parameters: \"{parameters}\")";
	}

	public void Constructor(Object from, Object to, string type, string parameters)
	{
		Constructor();

		this.from = from;
		this.to = to;
		this.type = type;
		this.parameters = parameters;
	}

	/// <summary>Send the message from the recipient up through its parents and invoke the messageHandler for each accepting object. The message dispatch stops if an accepting object is a process.</summary>
	public void Dispatch()
	{
		// The walk goes from the recipient up through its parents and stops at the first null
		// parent or dead object; Died is non-zero once an object has died.
		for (Object obj = to; obj != null && obj.Died == 0; obj = obj.GetParent())
		{
			if (obj.MessagesAccepted)
			{
				// Objects that do not accept messages are skipped but do not stop the walk, so a
				// parent above them can still handle the message.
				obj.VMessageHandler(obj.LiquidClass, this);

				// A process ends the walk only if it accepted the message; a process that does not
				// accept messages lets the walk continue to its parents.
				if (obj.IsA(LiquidClass.Process))
				{
					break;
				}
			}
		}
	}

	protected override void shutdown()
	{
		// Both references are dropped so a pooled message does not keep its endpoints reachable.
		from = null;
		to = null;

		base.shutdown();
	}
}
