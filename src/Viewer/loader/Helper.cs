using amazon.lib;

namespace loader
{
	/// <summary>Sorts failure results of service requests into what the user is told.</summary>
	public static class Helper
	{
		/// <summary>The service session is missing or expired: the user has to sign in.</summary>
		public static bool IsNoLoginResult(Result result)
		{
			return result == Result.LoggedOutBox || result == Result.NoTokenBox || result == Result.ErrorNotLogged || result == Result.TokenInvalid;
		}

		/// <summary>Signed in, but the account may not see the item.</summary>
		public static bool IsNoAccessResult(Result result)
		{
			return result == Result.AccessDenied || result == Result.Forbidden || result == Result.PermissionDenied || result == Result.UserRoleDenied;
		}

		/// <summary>The service could not be reached.</summary>
		public static bool IsOfflineResult(Result result)
		{
			return result == Result.NoConnections || result == Result.Timeout || result == Result.HostUnreachable
				|| result == Result.RES_UNABLE_CONNECT_TO_REMOTE_SERVER || result == Result.RES_UNABLE_RESOLVE_HOST || result == Result.network_error;
		}
	}
}
