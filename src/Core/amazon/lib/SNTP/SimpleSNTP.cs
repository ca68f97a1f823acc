/*
 * Holds the result of a server query and its error details. QueryServerCompletedEventArgs always
 * starts with a non-null ErrorData whose Error is false. The internal ErrorData constructors
 * record a failure from either a message or an exception, copying the exception's Message.
 */
using System;
using System.Net.Sockets;

namespace amazon.lib.SNTP
{
    public class QueryServerCompletedEventArgs : EventArgs
    {
        internal QueryServerCompletedEventArgs()
        {
            ErrorData = new ErrorData();
        }

        public SNTPData Data { get; internal set; }
        public ErrorData ErrorData { get; internal set; }
        public bool Succeeded { get; internal set; }
    }

    public class ErrorData
    {
        internal ErrorData(string errorText)
        {
            ErrorText = errorText;
            Error = true;
        }

        internal ErrorData(Exception exception)
        {
            ErrorText = exception.Message;
            Exception = exception;
            Error = true;
        }

        /// <summary>
        /// Leaves Error false and ErrorText and Exception null, which means no failure.
        /// </summary>
        internal ErrorData()
        {
        }

        public bool Error { get; private set; }
        public string ErrorText { get; private set; }
        public Exception Exception { get; private set; }
    }
}
