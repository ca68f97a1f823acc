namespace vim
{
    /// <summary>Failures of calls to the cloud services, by kind (the viewer names them by alias).</summary>
    public static class VimNetwork
    {
        public class Exception : System.Exception
        {
            public Exception(string message, System.Exception inner = null) : base(message, inner) { }
        }

        /// <summary>The service did not answer in time.</summary>
        public class TimeOut : Exception
        {
            public TimeOut(string message, System.Exception inner = null) : base(message, inner) { }
        }

        /// <summary>The service refused the user (not signed in, ticket expired, no rights).</summary>
        public class AuthorizationException : Exception
        {
            public AuthorizationException(string message, System.Exception inner = null) : base(message, inner) { }
        }

        /// <summary>The service answered with data that cannot be read.</summary>
        public class InvalidDataException : Exception
        {
            public InvalidDataException(string message, System.Exception inner = null) : base(message, inner) { }
        }
    }
}
