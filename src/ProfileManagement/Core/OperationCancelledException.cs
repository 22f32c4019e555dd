/*
 * Thrown by DeviceProfile.CopyPlatformFiles when a progress handler sets Cancel, so callers can
 * tell a user cancel apart from other failures.
 */
using System;

namespace ProfileManagement.Core
{
    public class OperationCancelledException : ApplicationException
    {
        public OperationCancelledException()
        {
        }

        public OperationCancelledException(string message)
            : base(message)
        {
        }
    }
}
