/*
 * Carries a veto flag and reason for the DeletingProfile event. A handler sets Cancel to stop
 * DeviceProfile.Delete, which then throws an ApplicationException carrying Message.
 */
using System;

namespace ProfileManagement.Core
{
    public class DeletingProfileEventArgs : EventArgs
    {
        /// <summary>
        /// Defaults to false, so deletion goes ahead unless a handler sets it.
        /// </summary>
        private bool _cancel = false;
        private string _message;

        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public DeletingProfileEventArgs()
        {
        }
        public DeletingProfileEventArgs(bool cancel, string message)
        {
            _cancel = cancel;
            _message = message;
        }
    }
}
