// Stand-in for the overlay of Office windows, which works with the Office add-in: it keeps the
// add-in's state and the messages that it received.
using System;
using System.Collections.Generic;
using SMARTInkBase;
using SMARTInkDefaultOverlay;

namespace SMARTInkOfficeOverlay
{
    public class OfficeOverlay : SMARTDefaultOverlay
    {
        private readonly List<Dictionary<string, string>> _messages = new List<Dictionary<string, string>>();

        public OfficeOverlay(IOverlayHelper helper, IntPtr hWnd) : base(helper, hWnd)
        {
        }

        public bool AddInIsActive { get; set; }

        public IList<Dictionary<string, string>> Messages
        {
            get { return _messages; }
        }

        public void ProcessMessage(Dictionary<string, string> msgData)
        {
            _messages.Add(msgData);
        }
    }
}
