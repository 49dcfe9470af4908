/*
 * Document object built on Data that adds undo/redo and hooks for clipboard, find/replace and
 * select-all. Constructor registers the document's events and subscribes the object to its own
 * documentModified and undo events, so broadcasting them routes back into eventHandler.
 * eventHandler keeps isModified in step with the undo history. Undo and Redo hand off to the
 * UndoManager and broadcast only when it reports success. The clipboard, find/replace and
 * select-all members return false, 0 or an empty string here, and the undo manager goes back to
 * the sandbox object pool at shutdown.
 */
using System;
using System.Collections.Generic;


using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class Document : Data
    {
        /// <summary>
        /// Set to null in Constructor. CanUndo, CanRedo, Undo and Redo check for null, and shutdown
        /// returns it to the sandbox object pool.
        /// </summary>
        protected UndoManager undoManager;

        public UndoManager UndoManager { get => undoManager; }

        // virtual properties
        public virtual bool CanUndo { get => undoManager != null && !undoManager.IsUndoStackEmpty; }
        public virtual bool CanRedo { get => undoManager != null && !undoManager.IsRedoStackEmpty; }
        public virtual bool CanCut { get => false; }
        public virtual bool CanCopy { get => false; }
        public virtual bool CanPaste { get => false; }
        public virtual bool CanFind { get => false; }
        public virtual bool CanReplace { get => false; }
        public virtual bool CanSelectAll { get => false; }

        public Document(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        // object virtual methods

        public override string Inspect()
        {
            return "Document";
        }        

        /// <summary>
        /// Runs after the C# constructor. It registers the events this document can broadcast, then
        /// subscribes the document to its own documentModified and undo events so that eventHandler
        /// sees them.
        /// </summary>
        public void Constructor()
        {
            base.Constructor();

            undoManager = null;

            // events
            RegisterEvent("documentModified");


            RegisterEvent("undo");
            RegisterEvent("undoStackEmpty");
            RegisterEvent("redo");
            RegisterEvent("redoStackFull");
            RegisterEvent("cut");
            RegisterEvent("copy");
            RegisterEvent("paste");
            RegisterEvent("selectAll");

            SubscribeEvent(this, "documentModified");
            SubscribeEvent(this, "undo");
        }        

        public void Undo()
        {
            // The undo event goes out only when the manager reports that a step was undone;
            // eventHandler then checks whether the undo stack has emptied.
            if (undoManager != null && undoManager.Undo())
                BroadcastEvent("undo", "");
        }

        public void Redo()
        {
            if (undoManager != null && undoManager.Redo())
                BroadcastEvent("redo", "");
        }

        public virtual void Cut()
        {
        }

        public virtual void Copy()
        {
        }

        public virtual void Paste()
        {
        }

        public virtual string GetLastFind()
        {
            return "";
        }

        public virtual string GetLastReplace()
        {
            return "";
        }

        public virtual bool Find(string data)
        {
            return false;
        }

        public virtual bool FindNext()
        {
            return false;
        }

        public virtual bool FindLast()
        {
            return false;
        }

        public virtual bool Replace(string oldDate, string newData)
        {
            return false;
        }

        public virtual int ReplaceAll(string oldDate, string newData)
        {
            return 0;
        }

        public virtual void SelectAll()
        {
        }

        // object virtual methods

        protected override void eventHandler(Event evt)
        {
            base.eventHandler(evt);

            string type = evt.Type;
            string parameters = evt.Parameters;

            switch (type)
            {
                // Any modification marks the document as changed and discards the redo history.
                case "documentModified":
                    isModified = true;
                    undoManager.NoRedos();
                    break;
                case "undo":
                    // Once undo has emptied the stack, the document counts as unmodified again and
                    // undoStackEmpty is broadcast.
                    if (undoManager != null && undoManager.IsUndoStackEmpty)
                    {
                        isModified = false;
                        BroadcastEvent("undoStackEmpty", "");
                    }
                    break;
            }
        }

        protected override void shutdown()
        {
            // The manager goes back to the sandbox pool before base.shutdown runs, and the field
            // is cleared so later checks see no manager.
            sandbox.ObjectPool.Free(undoManager);
            undoManager = null;
            base.shutdown();
        }
    }
}
