/*
 * Carries one reader event to handlers. Data events fill Payload and Length, and close events fill
 * CloseType. A field a constructor does not set keeps its default: a null payload, a length of 0
 * and the default CloseType.
 */
using System;

namespace weltetra.reader.api
{
    public class ReaderEventArgs : EventArgs
    {
        private ReaderEventKind eventKind;
        private string message;
        private byte[] payload;
        private int length;
        private CloseType closeType;

        public ReaderEventArgs(ReaderEventKind eventKind, string message, byte[] payload, int length)
        {
            this.eventKind = eventKind;
            this.message = message;
            this.payload = payload;
            this.length = length;
        }
        public ReaderEventArgs(ReaderEventKind eventKind, string message, CloseType closeType)
        {
            this.eventKind = eventKind;
            this.message = message;
            this.closeType = closeType;
        }
        /// <summary>
        /// Data events built this way get an empty Message rather than null.
        /// </summary>
        public ReaderEventArgs(ReaderEventKind eventKind, byte[] payload, int length)
            : this(eventKind, string.Empty, payload, length)
        {
        }
        public ReaderEventKind EventKind { get { return eventKind; } }
        public string Message { get { return message; } }
        public byte[] Payload { get { return payload; } }
        public int Length { get { return length; } }
        public CloseType CloseType { get { return closeType; } }
    }
}
