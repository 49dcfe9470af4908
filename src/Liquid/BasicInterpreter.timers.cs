using BrivoZo.DSL;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /*******************************************************************/
        //
        // removeTimerSchedule
        //
        /// <summary>
        /// This function will remove a timer from being scheduled.
        /// </summary>
        /// <param name="timerId"></param>
        /*******************************************************************/
        private void removeTimerSchedule(int timerId)
        {
            // The queue is drained and rebuilt, keeping every entry whose TimerId differs. The
            // cost grows with the total number of scheduled entries, not just this timer's.
            PriorityQueue<TimerSchedule> temporaryQueue = new PriorityQueue<TimerSchedule>();
            while (timerQueue.Count > 0)
            {
                // Pop the timer schedule object
                TimerSchedule timerSchedule = timerQueue.Dequeue();

                // Move non-matching entries to the temporary queue
                if (timerSchedule.TimerId != timerId)
                {
                    temporaryQueue.Add(timerSchedule);
                }
            }
            // If there was no matching entry, the new queue holds the same entries as before.
            timerQueue = temporaryQueue;
        }


        /*******************************************************************/
        //
        // cmdWhenTimer
        //
        /// <summary>
        /// This opcodes we will define a timer (typically executes a block
        /// of instructions).
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdWhenTimer()
        {
            int pc, timerId;
            
            // Pop PC
            Value value = vmStack.Pop();
            // The PC is popped first and the timer id second.
            pc = (int)value.Real;

            // Pop the timer identifier
            value = vmStack.Pop();
            timerId = (int)value.Real;

            // Throw an error if timer id is out of bounds
            if (timerId < 1 || timerId >= timers.Length)
            {
                // Valid ids run from 1 to timers.Length - 1, so slot 0 is never used.
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // Initialize the (selected) timer if it does not exist.
            timers[timerId] = new TimerInfo()
            {
                IsDefined = true,
                IsLocked = false,
                IsDone = false,
                PC = pc,
                Delay = 0,
                Iterations = 0,
            };

            // Clear the timer schedule for the selected timer
            removeTimerSchedule(timerId);
            // The timer is now defined but has Delay 0 and no schedule. cmdTimerEvery and
            // cmdTimerOn must run again before it fires.
            return false;
        }


        /*******************************************************************/
        //
        // cmdWhenTimerDone
        //
        /// <summary>
        /// This opcode will unlock a timer (allow it to prepare to fire).
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdWhenTimerDone()
        {
            // Pop the timer identifier
            int timerId = (int)vmStack.Pop().Real;

            // Throw an exception if the timer id is out of bounds
            if (timerId < 1 || timerId >= timers.Length)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // Mark the timer as unlocked (that can be fired again)
            timers[timerId].IsLocked = false;
            return false;
        }


        /*******************************************************************/
        //
        // cmdTimerSelect
        //
        /// <summary>
        /// This opcodes we will select a previously-defined timer.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdTimerSelect()
        {
            // Pop the timer identifier
            int timer = (int)vmStack.Pop().Real;

            // Throw an exception if the timerId is out of bounds
            if (timer < 1 || timer >= timers.Length)
            {
                // Selecting only checks the range. Whether the timer is defined is checked later
                // by cmdTimerEvery and cmdTimerOn.
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // Select the timer
            selectedTimer = timer;
            return false;
        }


        /*******************************************************************/
        //
        // cmdTimerEvery
        //
        /// <summary>
        /// This opcodes we will set the timing parameters for a selected
        /// timer.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdTimerEvery()
        {
            // Pop the iteration count
            int iterations = (int)vmStack.Pop().Real;

            // Pop the delay
            int delay = (int)vmStack.Pop().Real;

            // Throw an exception if the delay is out of bounds
            if (delay < 50 || delay > 86400000)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // Throw an exception if the iteration count is out of bounds
            if (iterations < 0)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // Throw an exception if the selected timer has not been defined
            TimerInfo timerInfo = timers[selectedTimer];
            // The parameters are validated first, so a bad delay reports IllegalQuantity even for
            // an undefined timer.
            if (!timerInfo.IsDefined)
            {
                throw new BasicException(BasicError.NoTimer);
            }

            // Assign delay and iterations to timer
            timerInfo.Delay = delay;
            timerInfo.Iterations = iterations;
            // The record is edited in a local and then written back into the table.
            timers[selectedTimer] = timerInfo;

            return false;
        }
        

        /*******************************************************************/
        //
        // cmdTimerOn
        //
        /// <summary>
        /// This opcodes we will schedule a selected timer for firing.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdTimerOn()
        {
            // Throw an exception if the selected timer has not been defined
            TimerInfo timerInfo = timers[selectedTimer];
            if (!timerInfo.IsDefined)
            {
                throw new BasicException(BasicError.NoTimer);
            }

            // Get delay and iterations for the timer
            int delay = timerInfo.Delay;
            // Delay and iterations are copied into the schedule entry. A later cmdTimerEvery does
            // not affect a timer already switched on until cmdTimerOn runs again.
            int iterations = timerInfo.Iterations;

            // Clear the timer schedule for the selected timer
            removeTimerSchedule(selectedTimer);

            // Schedule the selected timer
            TimerSchedule ts = new TimerSchedule()
            {
                TimerId = selectedTimer,
                Delay = delay,
                Iterations = iterations,
                NextRun = quantumEnd + (delay * 1000L),
            };

            // Removing first keeps at most one queued entry per timer. Switching a timer on twice
            // restarts its countdown instead of adding a second entry.
            timerQueue.Enqueue(ts);
            return false;
        }
        
        /*******************************************************************/
        //
        // cmdTimerOff
        //
        /// <summary>
        /// This opcodes we will clear a selected timer's schedule.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdTimerOff()
        {
            // Clear the timer schedule for the selected timer
            removeTimerSchedule(selectedTimer);
            // The TimerInfo stays defined with its delay and iterations, so cmdTimerOn can start
            // it again.
            return false;
        }

    }
}
