/*
 * Declares callback delegates for undo and redo of a Memento and for window events.
 */
namespace BrivoZo.Liquid;

public delegate void RedoDelegate(Memento memento);
public delegate void UndoDelegate(Memento memento);
public delegate void WindowHandler(Window window);
public delegate void WindowPostHandler(int returnValue);
