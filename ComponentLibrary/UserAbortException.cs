using System;

namespace ComponentLibrary
{
    /// <summary>
    /// Exception raised when user aborts execution.
    /// </summary>
    public class UserAbortException : ApplicationException
    {
        /// <summary>
        /// Carries no message; the exception type alone signals the abort.
        /// </summary>
        public UserAbortException()
        {
        }
    }
}
