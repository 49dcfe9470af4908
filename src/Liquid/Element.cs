using BrivoZo.Exec;

namespace BrivoZo.Liquid;

/// <summary>
/// Represents an element that houses one or more attributes that can change over time, monitor those changes and validation errors, and handle events from its subscriptions, children, or parents.
/// </summary>
public class Element : Entity
{
	protected Dictionary<string, Attribute> attributes;
	protected bool inSync;

	/// <summary>
	/// The underlying attributes of the element.
	/// </summary>
	public Dictionary<string, Attribute> Attributes
	{
		get { return attributes; }
	}

	/// <summary>
	/// Setting this to false triggers a synchronization of the element's attributes with its parents.
	/// Setting this to true does not prevent future synchronizations from occurring.
	/// </summary>
	public bool InSync
	{
		set { inSync = value; }
		get { return inSync; }
	}

	public Element(Sandbox sandbox, int id) : base(sandbox, id)
	{
	}

	/// <summary>
	/// Inspects the contents of the element.
	/// </summary>
	public override string Inspect()
	{
		return $"Element";
	}

	public void Constructor()
	{
		base.Constructor();

		attributes = new Dictionary<string, Attribute>();
		// Starts out of sync so the first synchronization pass always runs.
		inSync = false;

		EnableInterrupts();
	}

	/// <summary>Add the Validator to the attribute's validators list.</summary>
	public void AddAttributeValidator(string key, string function)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return;
		}

		// The factory object is freed after AddValidator, so the caller gives up its own reference
		// once the attribute has taken it.
		Validator validator = sandbox.ObjectFactory.NewValidator(function, thisId);

		Attribute attribute = attributes[key];
		attribute.AddValidator(validator);

		sandbox.ObjectPool.Free(validator);
	}

	/// <summary>Add the Validator to the attribute's validators list.</summary>
	public void AddAttributeValidator(string key, string function, string parameters)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return;
		}

		Validator validator = sandbox.ObjectFactory.NewValidator(function, parameters, thisId);

		Attribute attribute = attributes[key];
		attribute.AddValidator(validator);

		sandbox.ObjectPool.Free(validator);
	}

	/// <summary>Free all the element's attributes and clear the attributes list.</summary>
	public void ClearAttributes()
	{
		foreach (KeyValuePair<string, Attribute> pair in attributes)
		{
			sandbox.ObjectPool.Free(pair.Value);
		}

		attributes.Clear();
	}

	public void ClearAttributeTransitions(string key)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return;
		}

		Attribute attribute = attributes[key];
		attribute.ClearTransitions();
	}

	/// <summary>Clear the attribute's validators list.</summary>
	public void ClearAttributeValidators(string key)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return;
		}

		Attribute attribute = attributes[key];
		attribute.ClearValidators();
	}

	/// <summary>Returns true if the attribute is in the attributes list.</summary>
	public bool ContainsAttribute(string key)
	{
		return attributes.ContainsKey(key);
	}

	/// <summary>Returns the Attribute object or raises an error if the attribute is not found.</summary>
	public Attribute GetAttribute(string key)
	{
		if (!attributes.ContainsKey(key))
		{
			// Returns null after raising the error, so callers must check for null.
			RaiseError(ErrorCode.KeyNotFound, key);
			return null;
		}

		return attributes[key];
	}

	/// <summary>Return true if the attribute has been flagged as changed.</summary>
	public bool HasAttributeChanged(string key)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return false;
		}

		// Reading the flag through this method also clears it, so a second call returns false
		// until the attribute changes again.
		return attributes[key].HasChanged;
	}

	/// <summary>Return true if the attribute is currently in a transition.</summary>
	public bool IsAttributeInTransition(string key)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return false;
		}

		return attributes[key].IsInTransition;
	}

	/// <summary>Return true if the attribute has been ruled as valid by its validators.</summary>
	public bool IsAttributeValid(string key)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return false;
		}

		return attributes[key].IsValid;
	}

	/// <summary>Add the transition to the attribute's transition list.</summary>
	public void QueueAttributeTransition(string key, double value, int duration)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return;
		}

		Attribute attribute = attributes[key];
		// The same transition is refused later by Attribute if its type does not match the
		// attribute, for example a double slide on a Color attribute.
		Transition transition = sandbox.ObjectFactory.NewTransition(value, duration, thisId);
		attribute.QueueTransition(transition);

		// The attribute copied its own reference in QueueTransition, so freeing here releases only
		// this method's reference.
		sandbox.ObjectPool.Free(transition);
	}

	/// <summary>Add the transition to the attribute's transition list.</summary>
	public void QueueAttributeTransition(string key, uint value, int duration)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return;
		}

		Attribute attribute = attributes[key];
		Transition transition = sandbox.ObjectFactory.NewTransition(value, duration, thisId);
		attribute.QueueTransition(transition);

		sandbox.ObjectPool.Free(transition);
	}

	/// <summary>Free the attribute and remove it from the attributes list.</summary>
	public void RemoveAttribute(string key)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return;
		}

		// The reference is taken before removal so the object can still be freed after the key is
		// gone.
		Attribute attribute = attributes[key];

		attributes.Remove(key);
		sandbox.ObjectPool.Free(attribute);
	}

	/// <summary>Remove the validator from the attribute's validators list.</summary>
	public void RemoveAttributeValidator(string key, string function)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return;
		}

		Attribute attribute = attributes[key];
		// If no validator has this function, GetValidator returns null and an error is raised.
		Validator validator = attribute.GetValidator(function);
		if (validator == null)
		{
			RaiseError(ErrorCode.KeyNotFound, function);
			return;
		}

		attribute.RemoveValidator(validator);
	}

	/// <summary>
	/// Sets the element's attribute to the value and flags the attribute as changed.
	/// The attribute is added to the attributes list if it doesn't already exist.
	/// Allows polymorphism on the type of attribute it's being set to.
	/// </summary>
	public void SetAttribute(string key, bool value)
	{
		// A new key creates an attribute whose type comes from this overload. An existing key goes
		// through Assign, which raises IllegalType if the types differ; for example,
		// SetAttribute("x", true) on a Double attribute fails.
		if (!attributes.ContainsKey(key))
		{
			Attribute attribute = sandbox.ObjectFactory.NewAttribute(value, thisId);
			attribute.Name = key;
			// A newly created attribute broadcasts no attributeChanged event; only later
			// assignments do.
			attributes.Add(key, attribute);
		}
		else
		{
			attributes[key].Assign(value);
		}
	}

	/// <summary>
	/// Sets the element's attribute to the value and flags the attribute as changed.
	/// The attribute is added to the attributes list if it doesn't already exist.
	/// Allows polymorphism on the type of attribute it's being set to.
	/// </summary>
	public void SetAttribute(string key, int value)
	{
		if (!attributes.ContainsKey(key))
		{
			Attribute attribute = sandbox.ObjectFactory.NewAttribute(value, thisId);
			attribute.Name = key;
			attributes.Add(key, attribute);
		}
		else
		{
			attributes[key].Assign(value);
		}
	}

	/// <summary>
	/// Sets the element's attribute to the value and flags the attribute as changed.
	/// The attribute is added to the attributes list if it doesn't already exist.
	/// Allows polymorphism on the type of attribute it's being set to.
	/// </summary>
	public void SetAttribute(string key, double value)
	{
		if (!attributes.ContainsKey(key))
		{
			Attribute attribute = sandbox.ObjectFactory.NewAttribute(value, thisId);
			attribute.Name = key;
			attributes.Add(key, attribute);
		}
		else
		{
			attributes[key].Assign(value);
		}
	}

	/// <summary>
	/// Sets the element's attribute to the value and flags the attribute as changed.
	/// The attribute is added to the attributes list if it doesn't already exist.
	/// Allows polymorphism on the type of attribute it's being set to.
	/// </summary>
	public void SetAttribute(string key, string value)
	{
		if (!attributes.ContainsKey(key))
		{
			Attribute attribute = sandbox.ObjectFactory.NewAttribute(value, thisId);
			attribute.Name = key;
			attributes.Add(key, attribute);
		}
		else
		{
			attributes[key].Assign(value);
		}
	}

	/// <summary>
	/// Sets the element's attribute to the value and flags the attribute as changed.
	/// The attribute is added to the attributes list if it doesn't already exist.
	/// Allows polymorphism on the type of attribute it's being set to.
	/// </summary>
	public void SetAttribute(string key, uint value)
	{
		if (!attributes.ContainsKey(key))
		{
			Attribute attribute = sandbox.ObjectFactory.NewAttribute(value, thisId);
			attribute.Name = key;
			attributes.Add(key, attribute);
		}
		else
		{
			attributes[key].Assign(value);
		}
	}

	/// <summary>Clear the attribute's current transitions, and add the transition to the attribute's transition list.</summary>
	public void SetAttributeTransition(string key, double value, int duration)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return;
		}

		Attribute attribute = attributes[key];
		Transition transition = sandbox.ObjectFactory.NewTransition(value, duration, thisId);
		attribute.SetTransition(transition);

		sandbox.ObjectPool.Free(transition);
	}

	/// <summary>Clear the attribute's current transitions, and add the transition to the attribute's transition list.</summary>
	public void SetAttributeTransition(string key, uint value, int duration)
	{
		if (!attributes.ContainsKey(key))
		{
			RaiseError(ErrorCode.KeyNotFound, key);
			return;
		}

		Attribute attribute = attributes[key];
		Transition transition = sandbox.ObjectFactory.NewTransition(value, duration, thisId);
		attribute.SetTransition(transition);

		sandbox.ObjectPool.Free(transition);
	}

	protected override void eventHandler(Event evt)
	{
		base.eventHandler(evt);

		string type = evt.Type;
		string parameters = evt.Parameters;

		switch (type)
		{
			case "attributeChanged":
				// Any attributeChanged event that reaches this element marks it out of sync,
				// whichever attribute sent it.
				inSync = false;
				break;
		}
	}

	protected override void shutdown()
	{
		ClearAttributes();
		attributes = null;

		base.shutdown();
	}
}
