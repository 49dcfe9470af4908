/*
 * Schedules messages for later delivery. add turns a delay in seconds into a Transaction with an
 * absolute DeliveryTime, and a priority queue ordered by that time holds pending transactions. On
 * each Next call, run delivers every transaction whose time has come as a new Message to the
 * recipient's process, then re-enqueues those that still have iterations left. transactionCount
 * tracks how many queued transactions each recipient has, which lets PurgeMessagesTo skip the
 * queue rebuild when none are pending.
 */
using System;
using System.Collections.Generic;
using BrivoZo.Exec;
using BrivoZo.DSL;

namespace BrivoZo.Liquid;

/// <summary>
/// Ordered by DeliveryTime only, so the queue's head is the earliest due transaction; ties compare
/// equal.
/// </summary>
public struct Transaction : IComparable<Transaction>
{
    public Object From      { get; set; } // From object
    public Object To        { get; set; } // To object
    public string Type       { get; set; } // Messge type
    public string Parameters { get; set; } // Message additional data
    public int    ParentId   { get; set; }

    public long DeliveryTime { get; set; } // Delivery time for message
    public int Delay { get; set; }        // Delay time before sending again
    public int Iterations { get; set; }    // Number of messages to send
    public int CompareTo(Transaction other)
    {
        if (DeliveryTime < other.DeliveryTime)
        {
            return -1;
        }
        if (DeliveryTime > other.DeliveryTime)
        {
            return 1;
        }
        return 0;
    }
}

public class Router : BackgroundProcess
{
    /// <summary>
    /// Number of queued transactions per recipient; an entry is removed when its count reaches
    /// zero.
    /// </summary>
    private Dictionary<Object, int> transactionCount;
    private PriorityQueue<Transaction> transactionQueue;

    public Router(Sandbox sandbox, int id) : base(sandbox, id)
    {
    }

    public override string Inspect()
    {
        return "Router";
    }

    public void Constructor(string arguments)
    {
        base.Constructor(arguments);
        transactionCount = new Dictionary<Object, int>();
        transactionQueue = new PriorityQueue<Transaction>();
    }
    
    protected override void setLiquidClass()
    {
        name = "Router";
    }

    public override void Next()
    {
        base.Next();
        run();
    }

    private void add(Object from, Object to, string type, string parameters, int parentId, int delay = 0, int iterations = 1)
    {
        // Example: a delay of 2 becomes 2000, so with the clock at 5000 the first delivery is due
        // at 7000 and repeats every 2000.
        delay *= 1000; // convert from seconds
        Transaction transaction = new Transaction(){From = from, To = to, Type = type, Parameters = parameters, ParentId = parentId, DeliveryTime = sandbox.Clock + delay, Delay = delay, Iterations = iterations};
        enqueue(transaction);
    }

    private void enqueue(Transaction transaction)
    {
        // Every enqueue increments the recipient's count, including replays from run.
        if (transactionCount.ContainsKey(transaction.To))
        {
            transactionCount[transaction.To]++;
        }
        else
        {
            transactionCount.Add(transaction.To, 1);
        }
        transactionQueue.Enqueue(transaction);
    }

    private void run()
    {
        if (transactionQueue.Count == 0)
        {
            return;
        }

        // Recurring transactions are collected here and re-enqueued only after the delivery loop,
        // so one with a zero delay cannot be delivered again in the same pass.
        Queue<Transaction> replayList = new Queue<Transaction>();

        // Check for delivery
        while (transactionQueue.Count != 0)
        {
            Transaction transaction = transactionQueue.Peek();
            // The queue is ordered by time, so the first transaction not yet due ends this pass.
            if (sandbox.Clock < transaction.DeliveryTime)
            {
                break;
            }

            transactionQueue.Dequeue();
            transactionCount[transaction.To]--;
            
            if (transactionCount[transaction.To] == 0)
            {
                transactionCount.Remove(transaction.To);
            }
            
            Message message = sandbox.ObjectFactory.NewMessage(transaction.From, transaction.To, transaction.Type,
                transaction.Parameters, transaction.ParentId);
            // The message is handed to the recipient's process, then freed in the object pool.
            message.Process.EnqueueMessage(message);
            sandbox.ObjectPool.Free(message);
            message = null;
            
            // Iterations < 0 is continuously transact
            // Iterations == 0 or 1 is single transaction
            // Iterations >= 2 is recurring transaction
            if (transaction.Iterations != 0)
            {
                // Example: a transaction with Iterations 3 is delivered, drops to 2 and is
                // replayed; one with Iterations 1 drops to 0 and is dropped. A negative value is
                // never decremented, so that transaction replays until purged.
                transaction.DeliveryTime += transaction.Delay;

                if (transaction.Iterations >= 1)
                {
                    transaction.Iterations--;
                }

                if (transaction.Iterations != 0)
                {
                    replayList.Enqueue(transaction);
                }
            }
        }

        // Reinitialize processing for remaining delayed items
        while (replayList.Count != 0)
        {
            Transaction transaction = replayList.Dequeue();
            enqueue(transaction);
        }
    }

    public void DelayMessage(Object from, Object to, string type, string parameters, int parentId, int delay)
    {
        // One delivery, delay seconds from now.
        add(from, to, type, parameters, parentId, delay, 1);
    }

    public void PulseMessage(Object from, Object to, string type, string parameters, int parentId, int pulse, int iterations)
    {
        // Delivers iterations times, pulse seconds apart, with the first delivery after pulse
        // seconds; a negative count repeats until purged.
        add(from, to, type, parameters, parentId, pulse, iterations);
    }

    public void PurgeMessagesTo(int id)
    {
        var temp = sandbox.ObjectPool[id];
        // Without a count entry nothing is queued for this recipient, so the queue is left as is.
        // Otherwise the queue is rebuilt without any transaction addressed to id.
        if (transactionCount.ContainsKey(temp))
        {
            var tempQueue = new PriorityQueue<Transaction>();
            while (transactionQueue.Count != 0)
            {
                var transaction = transactionQueue.Dequeue();
                if(transaction.To.ThisId != id)
                {
                    tempQueue.Add(transaction);
                }
            }
            transactionCount.Remove(temp);
            transactionQueue = tempQueue;
        }
    }

    protected override void shutdown()
    {
        base.shutdown();
        transactionCount = null;
        transactionQueue = null;
    }
}
