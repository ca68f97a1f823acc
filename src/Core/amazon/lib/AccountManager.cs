using System;
using LitJson;
using vim;

namespace amazon.lib
{
	/// <summary>
	/// The user's accounts at linked services (Box, Forge): which are connected is asked of the
	/// web API once the user is ready, and told to Box and Forge.
	/// </summary>
	public static class AccountManager
	{
		public static void OnConnectionEstablished()
		{
			Web.RequestTry(Web.Methods.externalServiceConnections, (res, data, sync) =>
			{
				if (!res.IsOk || data == null || !data.IsArray)
				{
					Log.Write("AccountManager : external services {0}", res);
					return;
				}
				bool box = false, forge = false, procore = false;
				foreach (JsonData item in data)
				{
					string service, name, login;
					item.TryGetValue("service", out service);
					item.TryGetValue("name", out name);
					item.TryGetValue("login", out login);
					MainThreadActions.Add(() => setLogged(service, true, name, login));
					box |= service == Box.ExternalServiceName;
					forge |= service == Forge.ExternalServiceName;
					procore |= service == Procore.ExternalServiceName;
				}
				MainThreadActions.Add(() =>
				{
					if (!box) Box.setLogged(false, null, null);
					if (!forge) Forge.setLogged(false, null, null);
					if (!procore) Procore.setLogged(false, null, null);
				});
			});
		}

		internal static void OnCurrentUserLogout(bool doesErrorHappen)
		{
			Box.setLogged(false, null, null);
			Forge.setLogged(false, null, null);
			Procore.setLogged(false, null, null);
		}

		static void setLogged(string service, bool loggedIn, string name, string login)
		{
			if (service == Box.ExternalServiceName)
				Box.setLogged(loggedIn, name, login);
			else if (service == Forge.ExternalServiceName)
				Forge.setLogged(loggedIn, name, login);
			else if (service == Procore.ExternalServiceName)
				Procore.setLogged(loggedIn, name, login);
		}

		/// <summary>
		/// The name, avatar and e-mail of a user of the service (by id); answer runs on the main thread
		/// (its last argument: answered at once, always false here), with null on failure.
		/// </summary>
		public static void RequestGetUserInfo(string userId, Action<ResultInfo, UserInfo, bool> answer)
		{
			Web.RequestTry(Web.Methods.userGet, (res, data, sync) =>
			{
				UserInfo user = null;
				if (res.IsOk && data != null && data.IsObject)
				{
					string first, last, avatar, email;
					data.TryGetValue("firstname", out first);
					data.TryGetValue("lastname", out last);
					data.TryGetValue("avatar", out avatar);
					data.TryGetValue("email", out email);
					user = new UserInfo(userId, first, last, avatar, email ?? userId);
				}
				if (answer != null)
					MainThreadActions.Add(() => answer(res, user, false));
			}, "user_id", userId);
		}

		/// <summary>Disconnects the user's account at service; answer runs on the main thread.</summary>
		public static void RequestExternalServiceConnectionDelete(string service, Action<ResultInfo> answer)
		{
			Web.RequestTry(Web.Methods.externalServiceConnectionDelete, (res, data, sync) =>
			{
				MainThreadActions.Add(() =>
				{
					if (res.IsOk)
						setLogged(service, false, null, null);
					if (answer != null)
						answer(res);
				});
			}, "service", service);
		}

		/// <summary>
		/// The links of a project to linked services, from the "externalLinks" of its header. The Forge link
		/// holds the ids the attach sent (relatedId, externalCompanyId: forge.cs) in its ...String members.
		/// </summary>
		public static ProjectExternalLinks ProjectExternalLinksFromJson(JsonData externalLinks)
		{
			var links = JsonMapper.TryToObject<ProjectExternalLinks>(externalLinks.ToJson()) as ProjectExternalLinks;
			JsonData forge;
			if (links != null && links.forge != null && externalLinks.TryGetValue("forge", out forge))
			{
				string id;
				if (forge.TryGetValue("relatedId", out id))
					links.forge.relatedIdString = id;
				if (forge.TryGetValue("externalCompanyId", out id))
					links.forge.externalCompanyIdString = id;
			}
			return links;
		}
	}
}
