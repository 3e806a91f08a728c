/*
 * Stand-in for Silverlight's System.Windows.Threading.Dispatcher: one queue of work for the one UI
 * thread, run by the emulator at the start of each frame.
 */
using System;
using System.Collections.Generic;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal static readonly Queue<Action> Queue = new Queue<Action>();

        public void BeginInvoke(Action action)
        {
            Queue.Enqueue(action);
        }

        /// <summary>
        /// Runs the work queued before this frame; work queued while it runs waits for the next.
        /// </summary>
        internal static void RunQueued()
        {
            int count = Queue.Count;
            for (int i = 0; i < count; i++)
            {
                Queue.Dequeue()();
            }
        }
    }
}
