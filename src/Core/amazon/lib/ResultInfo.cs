using System;

namespace amazon.lib
{
    /// <summary>
    /// Result of a library call: the code, a message for the log, the exception that caused it and a
    /// message meant for the user. A value (callers keep an optional one as ResultInfo?); the default is Ok.
    /// </summary>
    public struct ResultInfo
    {
        public Result res;
        public string info;
        public Exception ex;
        public string user_info;

        public ResultInfo(Result res, string info = null, Exception ex = null)
        {
            this.res = res;
            this.info = info;
            this.ex = ex;
            user_info = null;
        }

        /// <summary>The outcome of a DorviLin RPC call: a lost service connection is NoConnections, any other failure Failed.</summary>
        public ResultInfo(DorviLin.RPC.Result rpc, string info = null)
            : this(rpc == DorviLin.RPC.Result.Ok ? Result.Ok : rpc == DorviLin.RPC.Result.Disconnected ? Result.NoConnections
                  : rpc == DorviLin.RPC.Result.NotFound ? Result.NotFound : Result.Failed, info)
        {
        }

        public static ResultInfo Ok { get { return new ResultInfo(Result.Ok); } }

        /// <summary>The message meant for the user (user_info).</summary>
        public string UserInfo { get { return user_info; } set { user_info = value; } }

        /// <summary>The viewer's names of the codes of external services (CDE links, network).</summary>
        public static class ERes
        {
            public const Result CDESCException = Result.ExternalConnectionException;
            public const Result ENET_CONNECT_ERROR = Result.RES_UNABLE_CONNECT_TO_REMOTE_SERVER;
            public const Result NETWORK_ERROR = Result.network_error;
        }

        /// <summary>The viewer's names of the codes of Procore calls.</summary>
        public static class Code
        {
            public const Result PROCORE_NO_PERMISSION = Result.Forbidden;
            public const Result PROCORE_UNAUTHORREACHED = Result.TokenInvalid;
            public const Result AUTHREQUIRED = Result.ErrorNotLogged;
        }

        public bool IsOk { get { return res == Result.Ok; } }

        /// <summary>Success, or an outcome that is no failure: nothing changed or nothing modified.</summary>
        public bool IsSucceeded { get { return res == Result.Ok || res == Result.NoChanges || res == Result.NotModified; } }

        /// <summary>Negative codes are errors; cancelling is not.</summary>
        public bool IsError() { return (int)res < 0; }

        public static ResultInfo FromException(Exception ex, string where = null)
        {
            Result code = Result.UnexpectedError;
            if (ex is OperationCanceledException) code = Result.Canceled;
            else if (ex is OutOfMemoryException) code = Result.OutOfMemory;
            else if (ex is UnauthorizedAccessException) code = Result.AccessDenied;
            else if (ex is System.IO.IOException) code = Result.IOError;
            else if (ex is SQLite.SQLiteException) code = Result.SQLError;
            Log.WriteError(where, ex);
            return new ResultInfo(code, string.IsNullOrEmpty(where) ? ex.Message : where + ": " + ex.Message, ex);
        }

        /// <summary>A result as an RPC answer: MsgArg {asInt = code, asString = info}.</summary>
        public static byte[] SerializeToBytes(ResultInfo resInfo)
        {
            return DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asInt = new DorviLin.MsgArgInt { val = (int)resInfo.res }, asString = resInfo.info });
        }

        public override string ToString()
        {
            var s = string.Format("{0}({1})", res, (int)res);
            if (!string.IsNullOrEmpty(info)) s += " " + info;
            if (ex != null) s += " [" + ex.GetType().Name + ": " + ex.Message + "]";
            return s;
        }
    }
}
