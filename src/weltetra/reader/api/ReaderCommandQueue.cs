/*
 * Holds command strings for a reader behind one lock and raises StartDataSend when a command
 * arrives while no sending is marked as under way.
 */
using System;
using System.Collections.Generic;

namespace weltetra.reader.api
{
    /// <summary>
    /// Commands waiting for a reader; the first one enqueued starts the sending.
    /// </summary>
    public class ReaderCommandQueue
    {
        private Queue<string> commands = new Queue<string>();
        /// <summary>
        /// Within this class only Clear sets this back to false, so after the first enqueue later
        /// ones raise no event until Clear runs.
        /// </summary>
        private bool isSending;
        public event QueueEvent StartDataSend;

        public int Count { get { lock (commands) { return commands.Count; } } }
        public bool IsSending { get { return isSending; } }
        public string Peek()
        {
            lock (commands)
            {
                // Throws InvalidOperationException when the queue is empty, as Queue<T> does.
                return commands.Peek();
            }
        }
        public void Enqueue(string cmd)
        {
            bool bStart;
            lock (commands)
            {
                commands.Enqueue(cmd);
                bStart = !isSending;
                isSending = true;
            }
            // The event is raised after the lock is released, so a handler can call Count or Peek
            // from another thread without waiting on it.
            if (bStart && StartDataSend != null)
            {
                StartDataSend(this);
            }
        }
        public void Clear()
        {
            lock (commands)
            {
                commands.Clear();
                isSending = false;
            }
        }
    }
}
