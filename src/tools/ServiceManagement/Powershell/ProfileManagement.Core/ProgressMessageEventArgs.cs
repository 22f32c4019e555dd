/*
 * Holds a progress notification as mutable properties: message text, a completion percentage, and
 * a settable Cancel flag.
 */
using System;

namespace ProfileManagement.Core
{
    public class ProgressMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
        /// <summary>
        /// No range is enforced, so any double, including negative or above 100, is stored as
        /// given.
        /// </summary>
        public double PercentComplete { get; set; }
        public bool Cancel { get; set; }

        /// <summary>
        /// Leaves Message null, PercentComplete 0 and Cancel false.
        /// </summary>
        public ProgressMessageEventArgs()
        {
        }

        public ProgressMessageEventArgs(string message)
        {
            Message = message;
        }

        public ProgressMessageEventArgs(string message, double percentComplete)
        {
            Message = message;
            PercentComplete = percentComplete;
        }
    }
}
