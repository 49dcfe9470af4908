/*
 * Serves as the base for every object in a sandbox. Identity, class and owning process are looked
 * up from the sandbox pools by id when the object is built. It holds a string property map, a
 * publish/subscribe event system, message sending through the owning process, and interrupt
 * registration with the sandbox object trees. Events are kept in two mirrored places: the
 * broadcaster's events dictionary lists the subscribers for each type, and each subscriber's
 * subscriptions list holds (broadcaster, type) tuples. Subscribe, unsubscribe and cancel calls
 * update both sides together. The public V* methods are the entry points that dispatch to
 * protected virtuals, and teardown runs dispose (once, guarded by isDisposed) and then shutdown,
 * which nulls the collections.
 */
using System;
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    public partial class Object : IComparable<Object>
    {
        protected readonly Exec.Sandbox sandbox;
        protected readonly int thisId;
        protected readonly LiquidClass liquidClass;
        protected readonly Process process;
        protected long born;
        protected long died;
        protected bool isAdopted;
        protected bool isMarked;
        protected bool isDisposed;
        protected bool isEnabled;
        /// <summary>
        /// Sized from the class's MemoryRequired plus one slot, e.g. 4 gives 5 ints; a class
        /// needing no memory gets null.
        /// </summary>
        protected int[] dataSpace;
        protected bool interruptsEnabled;
        protected long lastInterrupt;
        protected bool messagesAccepted;
        protected Dictionary<string, string> properties;
        /// <summary>
        /// When false, BroadcastEvent delivers nothing, though an unregistered type still raises an
        /// error.
        /// </summary>
        protected bool broadcast;
        /// <summary>
        /// Maps each registered event type to the objects subscribed to it; every entry here must
        /// match a (this, type) tuple in each subscriber's subscriptions.
        /// </summary>
        protected Dictionary<string, List<Object>> events;
        /// <summary>
        /// Holds the (broadcaster, type) pairs this object listens to; these are matched by value,
        /// so a freshly created tuple finds an existing entry.
        /// </summary>
        protected List<Tuple<Object, string>> subscriptions;
        public Exec.Sandbox Sandbox => sandbox;                 // Accessors
        public int ThisId => thisId;
        public LiquidClass LiquidClass => liquidClass;
        public Process Process => process;
        public long Born => born;
        public long Died => died;
        public bool IsAdopted
        {
            get { return isAdopted; }
            set { isAdopted = value; }
        }
        public bool IsMarked
        {
            get { return isMarked; }
            set { isMarked = value; }
        }
        public bool IsEnabled => isEnabled;
        public int[] DataSpace => dataSpace;
        public bool InterruptsEnabled => interruptsEnabled;
        public bool MessagesAccepted => messagesAccepted;
        public Dictionary<string, string> Properties => properties;
        public Dictionary<string, List<Object>> Events => events;
        public List<Tuple<Object, string>> Subscriptions => subscriptions;
        /// <summary>
        /// Compares against the sandbox-wide focus, which the default onFocus sets.
        /// </summary>
        public bool HasFocus => sandbox.Focus == this;

        public Object(Exec.Sandbox sandbox, int id)
        {                                       // Constructor
            this.sandbox = sandbox;
            thisId = id;
            liquidClass = sandbox.ObjectPool.GetLiquidClass(id);
            // A Process object is its own process; every other object takes the process the pool
            // records for its id.
            if (IsA(LiquidClass.Process))
                process = this as Process;
            else
                process = sandbox.ObjectPool.GetProcess(id);
            born = Program.AtomicClock;
            died = 0L;
            isAdopted = false;
            isMarked = false;
            isDisposed = false;
            isEnabled = true;
            var d = sandbox.ClassPool[liquidClass].MemoryRequired;
            dataSpace = d > 0 ? new int[d + 1] : null;
            interruptsEnabled = false;
            // Interrupt timing starts at creation, so the first deltaTime covers the time since
            // this object was born.
            lastInterrupt = born;
            messagesAccepted = true;
            properties = new Dictionary<string, string>();
            broadcast = true;
            events = new Dictionary<string, List<Object>>();
            subscriptions = new List<Tuple<Object, string>>();
        }
        /// <summary>
        /// The hash is the id, so hashed collections place objects by thisId.
        /// </summary>
        public override int GetHashCode() { return thisId; }    // Methods
        public virtual string Inspect() { return "Object " + thisId; }
        /// <summary>
        /// Wraps the id in brackets, e.g. id 42 streams as "[42]".
        /// </summary>
        public virtual string[] ToStream() { return new string[1] { "[" + thisId + "]" }; }
        public override string ToString() { return Inspect(); }
        public void Constructor() { }
        /// <summary>
        /// Orders objects by ThisId, with null sorting before any object.
        /// </summary>
        public int CompareTo(Object other)                      // IComparable methods
        {
            Object lhs = this, rhs = other;
            if (lhs == null && rhs == null) return 0;
            if (lhs == null) return -1;
            if (rhs == null) return 1;
            if (lhs.ThisId < rhs.ThisId) return -1;
            if (lhs.ThisId > rhs.ThisId) return 1;
            return 0;
        }
        public virtual void Deserialize(System.IO.Stream stream) { }   // Serialization methods
        public virtual void Serialize(System.IO.Stream stream) { }
        public void AcceptMessages(bool state)                  // LiquidBasic methods
        {
            messagesAccepted = state;
        }
        public void BroadcastEvent(string type, string arguments = "")
        {
            if (!events.ContainsKey(type))
            {
                RaiseError(ErrorCode.EventNotRegistered, type);
                return;
            }
            if (broadcast)
            {
                // The subscriber list is copied first, so a handler may subscribe or unsubscribe
                // during delivery without breaking the loop; each subscriber gets its own Event,
                // which is freed as soon as its handler returns.
                foreach (var subscriber in new List<Object>(events[type]))
                {
                    var evt = sandbox.ObjectFactory.NewEvent(this, type, arguments, thisId);
                    subscriber.eventHandler(evt);
                    sandbox.ObjectPool.Free(evt);
                    evt = null;
                }
            }
        }
        public void CancelAllEvents()
        {                                   // Used by Dispose() and manually
            // Drains every subscriber list and removes the matching (this, type) tuple from each
            // subscriber; event types stay registered but end up with no subscribers.
            foreach (KeyValuePair<string, List<Object>> entry in events)
            {
                var type = entry.Key;
                var subscribers = entry.Value;
                while (subscribers.Count != 0)
                {
                    var subscriber = subscribers[0];
                    subscribers.RemoveAt(0);
                    var sub = Tuple.Create(this, type);
                    subscriber.subscriptions.Remove(sub);
                }
            }
        }
        /// <summary>
        /// Detaches this object from every broadcaster it subscribed to, then clears the
        /// subscriptions list.
        /// </summary>
        public void CancelAllSubscriptions()
        {                                   // Used by Dispose() and manually
            foreach (var sub in subscriptions)
            {
                var broadcaster = sub.Item1;
                var type = sub.Item2;
                // This local events is the broadcaster's dictionary, not this object's field of
                // the same name.
                var events = broadcaster.events;
                if (!events.ContainsKey(type))
                {
                    RaiseError(ErrorCode.EventNotRegistered, type);
                    return;
                }
                var subscribers = events[type];
                if (!subscribers.Contains(this))
                {
                    RaiseError(ErrorCode.EventNotSubscribed, type);
                    return;
                }
                subscribers.Remove(this);
            }
            subscriptions.Clear();
        }
        public void CanFocus(bool state)
        {
            isEnabled = state;
        }
        public void DisableInterrupts()
        {
            // The guard means ObjectTrees sees one Disable per change of state; EnableInterrupts
            // mirrors it.
            if (interruptsEnabled)
            {
                interruptsEnabled = false;
                sandbox.ObjectTrees.Disable(this);
            }
        }
        public void EchoMessage(string type, string parameters = "")
        {
            // The message is sent from this object to its parent through this object's own process
            // queue.
            var parent = GetParent();
            SendMessage(parent, type, parameters);
        }
        public void EnableInterrupts()
        {
            if (!interruptsEnabled)
            {
                interruptsEnabled = true;
                sandbox.ObjectTrees.Enable(this);
            }
        }
        public Object GetParent()
        {
            return sandbox.ObjectPool.GetParent(this);
        }
        public Process GetParentProcess()
        {
            // Returns the parent's process, or this object's own process when the pool reports no
            // parent; dispose relies on a root returning itself.
            var parent = sandbox.ObjectPool.GetParent(this);
            return parent != null ? parent.Process : process;
        }
        public string GetProperty(string key)                   // Takes a string key, returns a value
        {
            if (!properties.ContainsKey(key))
            {
                RaiseError(ErrorCode.KeyNotFound, key);
                return "";
            }
            return properties[key];
        }
        public List<string> GetPropertyList()                   // Returns a list of the object's keys
        {
            var keys = new List<string>();
            foreach (KeyValuePair<string, string> entry in properties)
                keys.Add(entry.Key);
            return keys;
        }
        public int GetReferenceCount()
        {
            return sandbox.ObjectPool.GetReferenceCount(thisId);
        }
        public string GetTypeOf()
        {
            return sandbox.ClassPool.GetTag(liquidClass);
        }
        public bool IsA(LiquidClass liquidClass)
        {
            return sandbox.ObjectPool.IsA(thisId, liquidClass);
        }
        public void RaiseError(ErrorCode errorCode, string errorData = "")
        {
            // All errors go to the owning process, so objects of one process share its error
            // state.
            process.RaiseError(errorCode, errorData);
        }
        public void RegisterEvent(string type)
        {
            // Registering the same type twice raises EventAlreadyRegistered with no error data and
            // keeps the existing subscriber list.
            if (events.ContainsKey(type))
            {
                RaiseError(ErrorCode.EventAlreadyRegistered);
                return;
            }
            var subscribers = new List<Object>();
            events.Add(type, subscribers);
        }
        public void RemoveProperty(string key)                  // Takes a string key, returns nothing
        {
            // Dictionary.Remove returns false for an absent key, which becomes a KeyNotFound
            // error.
            if (!properties.Remove(key))
            {
                RaiseError(ErrorCode.KeyNotFound, key);
                return;
            }
        }
        public void ResumeEvents()
        {
            broadcast = true;
        }
        public void SendMessage(Object to, string type, string parameters = "")
        {
            // The message goes into the sender's process queue, not the receiver's, and the local
            // handle is freed right after enqueueing.
            var message = sandbox.ObjectFactory.NewMessage(this, to, type, parameters, thisId);
            process.EnqueueMessage(message);
            sandbox.ObjectPool.Free(message);
        }
        public void SetParent(Object parent)
        {
            // parent must not be null, since its ThisId is read directly.
            sandbox.ObjectPool.SetParent(thisId, parent.ThisId);
        }
        public void SetProperty(string key, string value)       // Takes a string key, value, returns nothing
        {
            // Adds or overwrites; unlike Get and Remove, it never raises an error.
            if (!properties.ContainsKey(key))
                properties.Add(key, value);
            else
                properties[key] = value;
        }
        public void SubscribeEvent(Object broadcaster, string type)
        {
            // Both sides are updated: this object joins the broadcaster's list and the pair is
            // recorded in subscriptions; an unregistered type or a repeat subscription raises an
            // error and changes nothing.
            var events = broadcaster.events;
            if (!events.ContainsKey(type))
            {
                RaiseError(ErrorCode.EventNotRegistered, type);
                return;
            }
            var subscribers = events[type];
            if (subscribers.Contains(this))
            {
                RaiseError(ErrorCode.EventAlreadySubscribed, type);
                return;
            }
            subscribers.Add(this);
            var subscription = Tuple.Create(broadcaster, type);
            subscriptions.Add(subscription);
        }
        public void SuspendEvents()
        {
            broadcast = false;
        }
        /// <summary>
        /// Removes the subscriber list and the matching subscription tuple from each subscriber.
        /// </summary>
        public void UnregisterEvent(string type)
        {
            if (!events.ContainsKey(type))
            {
                RaiseError(ErrorCode.EventNotRegistered, type);
                return;
            }
            // Enumerating events[type] here is fine because only the subscribers' own
            // subscriptions lists change inside the loop.
            foreach (var subscriber in events[type])
            {
                subscriber.subscriptions.Remove(Tuple.Create(this, type));
            }
            events.Remove(type);
        }
        public void UnsubscribeEvent(Object broadcaster, string type)
        {
            var events = broadcaster.events;
            // An unregistered type returns silently, while a registered type this object is not
            // subscribed to raises EventNotSubscribed.
            if (!events.ContainsKey(type))
                return;
            var subscribers = events[type];
            if (!subscribers.Contains(this))
            {
                RaiseError(ErrorCode.EventNotSubscribed, type);
                return;
            }
            subscribers.Remove(this);
            var subscription = Tuple.Create(broadcaster, type);
            subscriptions.Remove(subscription);
        }
        /// <summary>
        /// The default handler moves sandbox focus to the message target, which is what HasFocus
        /// then reports.
        /// </summary>
        public virtual void onFocus(Object from, Object to, string name)                { sandbox.Focus = to; }
        public virtual void onKeyDown(Object from, Object to, int key)                  { }
        public virtual void onKeyUp(Object from, Object to, int key)                    { }
        public virtual void onKeyPress(Object from, Object to, int key)                 { }
        public Object VClone()                                                  { return clone(); }                             // Virtual methods
        public int VCompare(int rhs)
        {
            var lhs = thisId;
            // Id 0 sorts lowest: thisId 0 with rhs 7 gives -1, thisId 7 with rhs 0 gives 1, and
            // both 0 gives 0; otherwise the virtual compare decides.
            if (lhs == 0) return (rhs == 0) ? 0 : -1;
            if (rhs == 0) return 1;
            return compare(lhs, rhs);
        }
        public void VDestructor(LiquidClass liquidClass)                       { destructor(); }
        public void VDispose(LiquidClass liquidClass)
        {
            // isDisposed makes dispose run at most once however many times VDispose is called.
            if (!isDisposed)
            {
                dispose();
                isDisposed = true;
            }
        }
        public void VEventHandler(LiquidClass liquidClass, Event evt)          { eventHandler(evt); }
        public void VInterrupt(LiquidClass liquidClass)
        {
            var now = process.Clock;
            // Elapsed process clock is divided by 1000 and truncated, e.g. now 5,500,000 with
            // lastInterrupt 5,000,000 gives deltaTime 500.
            int deltaTime = (int)((now - lastInterrupt) / 1000L);
            lastInterrupt = now;
            interrupt(deltaTime);
            // Children are interrupted after this object's own interrupt has run.
            sandbox.ObjectTrees.InterruptChildren(thisId);
        }
        public void VMessageHandler(LiquidClass liquidClass, Message message)  { messageHandler(message); }
        public void VShutdown(LiquidClass liquidClass)                         { shutdown(); }
        protected virtual int compare(int lhs, int rhs)                        { return lhs < rhs ? -1 : lhs > rhs ? 1 : 0; }
        protected virtual Object clone()                                        { return sandbox.ObjectPool.Copy(this); }
        protected virtual void interrupt(int deltaTime)                                 { }
        protected virtual void messageHandler(Message message)
        {
            var from = message.From;
            var to = message.To;
            // Key messages carry the key code as text in Parameters, parsed by Util.Int; focus
            // passes Parameters through as the name, and unknown types are ignored.
            switch (message.Type)
            {
                case "focus":
                    onFocus(from, to, message.Parameters);
                    break;
                case "keyDown":
                    onKeyDown(from, to, Util.Int(message.Parameters));
                    break;
                case "keyUp":
                    onKeyUp(from, to, Util.Int(message.Parameters));
                    break;
                case "keyPressed":
                    onKeyPress(from, to, Util.Int(message.Parameters));
                    break;
            }
        }
        protected virtual void eventHandler(Event evt) { }
        protected virtual void destructor() { }                   // Nothing to delete in this base class
        protected virtual void dispose()
        {
            died = Program.AtomicClock;
            DisableInterrupts();
            // Broadcasting is suspended before events are cancelled, so no further deliveries go
            // out during teardown.
            SuspendEvents();
            CancelAllEvents();
            CancelAllSubscriptions();
            // Purges queued messages for this id from its own process and then each ancestor; at
            // the root GetParentProcess returns the same process, e.g. child P1 then root P0,
            // after which P0 equals its own parent and the loop stops.
            for (var proc = process; proc != null; proc = proc.GetParentProcess())
            {
                proc.PurgeMessagesTo(thisId);
                var parent = proc.GetParentProcess();
                if (proc == parent) break;
            }
        }
        protected virtual void shutdown()
        {
            dataSpace = null;       // Tear down structures now because
            properties = null;      // the .NET GarbageCollector is slow
            events = null;
            subscriptions = null;
        }
    }
}
