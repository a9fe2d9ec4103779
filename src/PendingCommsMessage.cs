using System;
using System.Collections.Generic;

namespace SMARTInk
{
    /// <summary>
    /// An add-in message kept until the overlay of its window exists.
    /// </summary>
    public class PendingCommsMessage
    {
        public PendingCommsMessage(IntPtr hWnd, Dictionary<string, string> msg, DateTime timestamp)
        {
            HWND = hWnd;
            MSG = msg;
            Timestamp = timestamp;
        }

        public IntPtr HWND { get; private set; }
        public Dictionary<string, string> MSG { get; private set; }
        public DateTime Timestamp { get; private set; }
    }
}
