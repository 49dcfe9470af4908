using BrivoZo.DSL;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid;

/// <summary>
/// Represents an attribute that can change over time and be monitored for changes or validation errors.
/// </summary>
public class Attribute : Object
{
	protected string name;
	protected LiquidClass type;

	protected bool bValue;
	protected double dValue;
	public string sValue;
	public uint uValue;

	protected bool hasChanged;
	protected LinkedQueue<Transition> transitions;
	protected Transition currentTransition;
	protected bool isValid;
	protected List<Validator> validators;

	public string Name
	{
		set { name = value; }
		get { return name; }
	}

	/// <summary>
	/// The class type of the attribute, which can be one of the following: bool, double, string, uint (color).
	/// </summary>
	public LiquidClass Type
	{
		get { return type; }
	}

	/// <summary>
	/// Tracking occurs when changes to the attribute are broadcasted. This property also resets the tracking at the same time.
	/// </summary>
	public bool HasChanged
	{
		get
		{
			bool temp = hasChanged;
			hasChanged = false;
			return temp;
		}
	}

	public bool IsInTransition
	{
		get { return currentTransition != null; }
	}

	public bool IsValid
	{
		get { return isValid; }
	}

	public Attribute(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}

	/// <summary>
	/// Inspects the contents of the attribute.
	/// </summary>
	public override string Inspect()
	{
		// String values are wrapped in quotes by GetValue, so the output distinguishes text from
		// numbers and colours.
		return $"Attribute (Type: {type}, Name: {name}, Value: {GetValue()})";
	}

	/// <summary>
	/// Each Constructor overload fixes the attribute's type for its lifetime; every later Assign,
	/// validator and transition must match it or an IllegalType error is raised.
	/// </summary>
	public void Constructor(bool value)
	{
		Constructor();

		type = LiquidClass.Bool;
		bValue = value;
		transitions = new LinkedQueue<Transition>();
		isValid = true;
		validators = new List<Validator>();

		// Interrupts must be enabled so the per-tick interrupt method can advance queued
		// transitions.
		EnableInterrupts();

		// Both events are registered at construction, so notify and validate can broadcast them
		// before any subscriber exists.
		RegisterEvent("attributeChanged");
		RegisterEvent("attributeInvalid");
	}

	/// <summary>
	/// An int is stored as a Double attribute, so a later Assign(double) on it is accepted and
	/// Assign(int) writes into the same field.
	/// </summary>
	public void Constructor(int value)
	{
		Constructor();

		type = LiquidClass.Double;
		dValue = value;
		transitions = new LinkedQueue<Transition>();
		isValid = true;
		validators = new List<Validator>();

		EnableInterrupts();

		RegisterEvent("attributeChanged");
		RegisterEvent("attributeInvalid");
	}

	public void Constructor(double value)
	{
		Constructor();

		type = LiquidClass.Double;
		dValue = value;
		transitions = new LinkedQueue<Transition>();
		isValid = true;
		validators = new List<Validator>();

		EnableInterrupts();

		RegisterEvent("attributeChanged");
		RegisterEvent("attributeInvalid");
	}

	public void Constructor(string value)
	{
		Constructor();

		type = LiquidClass.String;
		sValue = value;
		transitions = new LinkedQueue<Transition>();
		isValid = true;
		validators = new List<Validator>();

		EnableInterrupts();

		RegisterEvent("attributeChanged");
		RegisterEvent("attributeInvalid");
	}

	public void Constructor(uint value)
	{
		Constructor();

		type = LiquidClass.Color;
		uValue = value;
		transitions = new LinkedQueue<Transition>();
		isValid = true;
		validators = new List<Validator>();

		EnableInterrupts();

		RegisterEvent("attributeChanged");
		RegisterEvent("attributeInvalid");
	}

	/// <summary>
	/// Broadcasts only while the change flag is set. Reading HasChanged clears the flag but does
	/// not stop this broadcast, because the flag is set again just before each call.
	/// </summary>
	private void notify()
	{
		if (hasChanged)
		{
			BroadcastEvent("attributeChanged", GetValue());
		}
	}

	/// <summary>
	/// Rechecks every validator against the string form of the value. isValid is reset to true
	/// first, so it ends false only if a validator fails on the current value.
	/// </summary>
	private void validate()
	{
		isValid = true;

		string data = CastToString();

		foreach (Validator validator in validators)
		{
			if (!validator.Validate(data))
			{
				isValid = false;

				// One attributeInvalid event is broadcast per failing validator, so a value that
				// breaks two rules raises two events.
				BroadcastEvent("attributeInvalid", GetValue());
			}
		}
	}

	/// <summary>Add the Validator object to the attribute's validators list.</summary>
	public void AddValidator(Validator validator)
	{
		// The validator's type must equal the attribute's type; for example, a minLength validator
		// (String) on a Double attribute is refused.
		if (type != validator.Type)
		{
			RaiseError(ErrorCode.IllegalType);
			return;
		}

		sandbox.ObjectPool.Copy(validator);
		validators.Add(validator);

		// raise invalid event
		string data = CastToString();
		if (!validator.Validate(data))
		{
			isValid = false;
			BroadcastEvent("attributeInvalid", GetValue());
		}
	}

	/// <summary>Set the attribute to a bool value, and broadcast the changed value if the value differs.</summary>
	public void Assign(bool value)
	{
		if (type != LiquidClass.Bool)
		{
			RaiseError(ErrorCode.IllegalType);
			return;
		}

		// Assigning the current value is a no-op: pending transitions stay queued and no event
		// fires.
		if (bValue != value)
		{
			// A direct assignment cancels any running or queued slide, so a transition cannot
			// overwrite the new value on the next tick.
			ClearTransitions();

			bValue = value;
			hasChanged = true;

			// The change event goes out before validation, so attributeChanged always precedes any
			// attributeInvalid for the same assignment.
			notify();
			validate();
		}
	}

	/// <summary>Set the attribute to an int value, and broadcast the changed value if the value differs.</summary>
	public void Assign(int value)
	{
		if (type != LiquidClass.Double)
		{
			RaiseError(ErrorCode.IllegalType);
			return;
		}

		if (dValue != value)
		{
			ClearTransitions();

			dValue = value;
			hasChanged = true;

			notify();
			validate();
		}
	}

	/// <summary>Set the attribute to a double value, and broadcast the changed value if the value differs.</summary>
	public void Assign(double value)
	{
		if (type != LiquidClass.Double)
		{
			RaiseError(ErrorCode.IllegalType);
			return;
		}

		if (dValue != value)
		{
			ClearTransitions();

			dValue = value;
			hasChanged = true;

			notify();
			validate();
		}
	}

	/// <summary>Set the attribute to a string value, and broadcast the changed value if the value differs.</summary>
	public void Assign(string value)
	{
		if (type != LiquidClass.String)
		{
			RaiseError(ErrorCode.IllegalType);
			return;
		}

		// String comparison is by value, so assigning equal text does nothing.
		if (sValue != value)
		{
			ClearTransitions();

			sValue = value;
			hasChanged = true;

			notify();
			validate();
		}
	}

	/// <summary>Set the attribute to a uint value, and broadcast the changed value if the value differs.</summary>
	public void Assign(uint value)
	{
		if (type != LiquidClass.Color)
		{
			RaiseError(ErrorCode.IllegalType);
			return;
		}

		if (uValue != value)
		{
			ClearTransitions();

			uValue = value;
			hasChanged = true;

			notify();
			validate();
		}
	}

	/// <summary>Cast the attribute to a bool value.</summary>
	public bool CastToBool()
	{
		switch (type)
		{
			case LiquidClass.Bool:
				return bValue;

			case LiquidClass.Double:
				// Any non-zero number, including NaN, counts as true.
				return dValue != 0 ? true : false;

			case LiquidClass.String:
				// Only "", "0" and "false" are false; "False" and " 0" are true because the
				// comparison is exact.
				return sValue != "" && sValue != "0" && sValue != "false" ? true : false;

			case LiquidClass.Color:
				return uValue != 0 ? true : false;
		}

		RaiseError(ErrorCode.InternalError);
		return false;
	}

	/// <summary>Cast the attribute to an int value.</summary>
	public int CastToInt()
	{
		switch (type)
		{
			case LiquidClass.Bool:
				return bValue != false ? 1 : 0;

			case LiquidClass.Double:
				// Convert.ToInt32 rounds half to even, so 2.5 gives 2 and 3.5 gives 4; values
				// outside the int range throw OverflowException.
				return Convert.ToInt32(dValue);

			case LiquidClass.String:
				// A string that does not parse yields 0 rather than an error.
				int.TryParse(sValue, out int temp);
				return temp;

			case LiquidClass.Color:
				// Colours above 0x7FFFFFFF come out negative; for example 0xFF000000 gives
				// -16777216.
				return (int)uValue;
		}

		RaiseError(ErrorCode.InternalError);
		return 0;
	}

	/// <summary>Cast the attribute to a float value.</summary>
	public float CastToFloat()
	{
		switch (type)
		{
			case LiquidClass.Bool:
				return bValue != false ? 1f : 0f;

			case LiquidClass.Double:
				return (float)dValue;

			case LiquidClass.String:
				float.TryParse(sValue, out float temp);
				return temp;

			case LiquidClass.Color:
				return (float)uValue;
		}

		RaiseError(ErrorCode.InternalError);
		return 0f;
	}

	/// <summary>Cast the attribute to a double value.</summary>
	public double CastToDouble()
	{
		switch (type)
		{
			case LiquidClass.Bool:
				return bValue != false ? 1d : 0d;

			case LiquidClass.Double:
				return dValue;

			case LiquidClass.String:
				double.TryParse(sValue, out double temp);
				return temp;

			case LiquidClass.Color:
				return uValue;
		}

		RaiseError(ErrorCode.InternalError);
		return 0d;
	}

	/// <summary>Cast the attribute to a string value.</summary>
	public string CastToString()
	{
		switch (type)
		{
			case LiquidClass.Bool:
				return bValue != false ? "true" : "false";

			case LiquidClass.Double:
				// The number is formatted with the current culture, and validators parse this same
				// text, so both sides use the same culture.
				return Convert.ToString(dValue);

			case LiquidClass.String:
				return sValue;

			case LiquidClass.Color:
				return Color.Cast(uValue);
		}

		RaiseError(ErrorCode.InternalError);
		return "";
	}

	/// <summary>Cast the attribute to an uint value.</summary>
	public uint CastToColor()
	{
		switch (type)
		{
			case LiquidClass.Bool:
				// true maps to opaque white and false to opaque black, not to 0.
				return bValue != false ? 0xFFFFFFFFu : 0xFF000000u;

			case LiquidClass.Double:
				// Convert.ToUInt32 rounds half to even and throws OverflowException for negative
				// or too-large values.
				return Convert.ToUInt32(dValue);

			case LiquidClass.String:
				return Color.Cast(sValue);

			case LiquidClass.Color:
				return uValue;
		}

		RaiseError(ErrorCode.InternalError);
		return 0;
	}

	/// <summary>
	/// Frees the running transition and empties the queue, so the attribute keeps whatever value
	/// the last tick produced.
	/// </summary>
	public void ClearTransitions()
	{
		if (currentTransition != null)
		{
			sandbox.ObjectPool.Free(currentTransition);
			currentTransition = null;
		}

		if (transitions.Count != 0)
		{
			while (transitions.Count > 0)
			{
				Transition transition = transitions.Dequeue();
				sandbox.ObjectPool.Free(transition);
			}
		}
	}

	public void ClearValidators()
	{
		if (validators.Count != 0)
		{
			foreach (Validator validator in validators)
			{
				sandbox.ObjectPool.Free(validator);
			}
			validators.Clear();
		}

		// With no validators the attribute is valid by definition.
		isValid = true;
	}

	/// <summary>Returns the first Validator object from the validators list, or null if not found.</summary>
	public Validator GetValidator(string function)
	{
		// Matches on the stored function name, which has its display casing, such as "minLength"
		// or "inRange". Returns null when there is no match.
		return validators.FirstOrDefault(x => x.Function == function);
	}

	/// <summary>Returns the value of the attribute as a string with quotation marks if it's a string.</summary>
	public string GetValue()
	{
		if (type == LiquidClass.String)
		{
			return "\"" + CastToString() + "\"";
		}
		else
		{
			return CastToString();
		}
	}

	/// <summary>Add the Transition object to the attribute's transition list.</summary>
	public void QueueTransition(Transition transition)
	{
		// Only Double and Color values can slide; a Bool or String transition is refused as an
		// internal error.
		if (transition.Type != LiquidClass.Double && transition.Type != LiquidClass.Color)
		{
			RaiseError(ErrorCode.InternalError);
			return;
		}

		if (type != transition.Type)
		{
			RaiseError(ErrorCode.IllegalType);
			return;
		}

		// The attribute takes its own pool reference, because the caller frees its reference right
		// after queuing.
		sandbox.ObjectPool.Copy(transition);
		transitions.Enqueue(transition);
	}

	/// <summary>Remove the Validator object from the attribute's validators list.</summary>
	public void RemoveValidator(Validator validator)
	{
		if (type != validator.Type)
		{
			RaiseError(ErrorCode.IllegalType);
			return;
		}

		validators.Remove(validator);
		sandbox.ObjectPool.Free(validator);
		validate();
	}

	/// <summary>Clear the attribute's current transitions, and add the Transition object to its transition list.</summary>
	public void SetTransition(Transition transition)
	{
		if (transition.Type != LiquidClass.Double && transition.Type != LiquidClass.Color)
		{
			RaiseError(ErrorCode.InternalError);
			return;
		}

		if (type != transition.Type)
		{
			RaiseError(ErrorCode.IllegalType);
			return;
		}

		// Unlike QueueTransition, this drops both the running slide and the queue before adding
		// the new one.
		ClearTransitions();

		sandbox.ObjectPool.Copy(transition);
		transitions.Enqueue(transition);
	}

	/// <summary>
	/// Each tick first writes the running transition's latest value, then starts the next queued
	/// transition once none is running.
	/// </summary>
	protected override void interrupt(int deltaTime)
	{
		base.interrupt(deltaTime);

		if (currentTransition != null)
		{
			switch (type)
			{
				// Colours pass through a double, and the cast truncates any fractional part of the
				// blended value.
				case LiquidClass.Color: uValue = (uint)currentTransition.Value; break;
				case LiquidClass.Double: dValue = currentTransition.Value; break;
				default: RaiseError(ErrorCode.InternalError); return;
			}

			// The flag is set every tick while a transition runs, even if the value did not move,
			// so attributeChanged fires on each tick.
			hasChanged = true;
			notify();
			validate();

			// A transition disables its own interrupts once its duration has elapsed; that is the
			// signal it has finished and can be freed.
			if (!currentTransition.InterruptsEnabled)
			{
				sandbox.ObjectPool.Free(currentTransition);
				currentTransition = null;
			}
		}

		if (currentTransition == null && transitions.Count != 0)
		{
			Transition transition = transitions.Dequeue();

			if (type != transition.Type)
			{
				RaiseError(ErrorCode.Denied);
				return;
			}

			switch (transition.Type)
			{
				// The transition restarts from the current value and the current clock, so the
				// slide begins wherever the attribute stands now, not where it stood when it was
				// queued.
				case LiquidClass.Color: transition.Reset(uValue); break;
				case LiquidClass.Double: transition.Reset(dValue); break;
				default: RaiseError(ErrorCode.InternalError); return;
			}

			transition.EnableInterrupts();
			currentTransition = transition;

			hasChanged = true;
			notify();
			validate();
		}
	}

	protected override void shutdown()
	{
		ClearTransitions();
		// The lists are nulled after clearing, so any later call that touches them would throw.
		transitions = null;

		ClearValidators();
		validators = null;

		base.shutdown();
	}
}
