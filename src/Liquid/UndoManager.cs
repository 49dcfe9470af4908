/*
 * Keeps a linear history of Memento entries, with an index marking how many of them are currently
 * applied. PushMemento records a new entry and drops any undone entries after it. Undo steps the
 * index back and passes that entry to the undo delegate; Redo passes the entry at the index to the
 * redo delegate and steps forward. The delegate-taking Constructor must run first, because it
 * creates the list.
 */
using System;
using System.Collections.Generic;
using BrivoZo;
using BrivoZo.Exec;

namespace BrivoZo.Liquid;

public class Memento
{
	protected string action;

	public string Action => action;
}
public class UndoManager : Object
{
	protected UndoDelegate undoDelegate;

	protected RedoDelegate redoDelegate;

	protected List<Memento> historyList;

	/// <summary>
	/// Number of applied entries; the entries from this index onward have been undone and can be
	/// redone.
	/// </summary>
	protected int historyListIndex;

	protected bool redoAvailable;

	public bool IsUndoStackEmpty => historyListIndex == 0;

	public bool IsRedoStackEmpty => !redoAvailable;

	public UndoManager(Sandbox sandbox, int id)
		: base(sandbox, id)
	{
	}

	public override string Inspect()
	{
		return "UndoManager";
	}

	public void Constructor(UndoDelegate undoDelegate, RedoDelegate redoDelegate)
	{
		Constructor();
		this.undoDelegate = undoDelegate;
		this.redoDelegate = redoDelegate;
		historyList = new List<Memento>();
		historyListIndex = 0;
		redoAvailable = false;
	}

	public void ClearMementos()
	{
		historyList.Clear();
		historyListIndex = 0;
		redoAvailable = false;
	}

	public void NoRedos()
	{
		redoAvailable = false;
	}

	public void PushMemento(Memento memento)
	{
		if (historyListIndex >= historyList.Count)
		{
			historyList.Add(memento);
		}
		else
		{
			// With 3 entries and index 1, slot 1 is overwritten and RemoveRange(2, 1) leaves 2
			// entries, so the index becomes 2.
			historyList[historyListIndex] = memento;
			historyList.RemoveRange(historyListIndex + 1, historyList.Count - historyListIndex - 1);
		}
		historyListIndex++;
		redoAvailable = false;
	}

	public Memento PopMemento()
	{
		if (historyListIndex > 0)
		{
			historyListIndex--;
			return historyList[historyListIndex];
		}
		return null;
	}

	public bool Undo()
	{
		Memento memento = PopMemento();
		if (memento == null)
		{
			return false;
		}
		undoDelegate(memento);
		redoAvailable = true;
		return true;
	}

	public bool Redo()
	{
		if (!redoAvailable)
		{
			return false;
		}
		// Reached only after an Undo, so an entry exists at this index.
		Memento memento = historyList[historyListIndex];
		redoDelegate(memento);
		historyListIndex++;
		// Redo stays available until the index reaches the end of the list.
		redoAvailable = historyListIndex != historyList.Count;
		return true;
	}

	protected override void shutdown()
	{
		undoDelegate = null;
		redoDelegate = null;
		historyList = null;
		base.shutdown();
	}
}
