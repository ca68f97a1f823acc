using System;
using LitJson;
using Microsoft.Win32;
using vim;

namespace amazon.lib
{
	/// <summary>
	/// The sign-in of an app that remembers its user: the last e-mail, the "remember me" choice,
	/// the region and, when remembered, the ticket, kept in HKCU\Software\Daltalia LLC\Evvirel4\Login,
	/// so a later start signs in again without the password (Restore).
	/// </summary>
	public class Usr
	{
		const string KeyPath = @"Software\Daltalia LLC\Evvirel4\Login";

		public string login;
		public bool rememberMe;
		public ServerNode region;
		string ticket;

		public string EMail { get { return UserInfo.CurrentUserEMail ?? login; } }

		public bool IsLogin()
		{
			return UserInfo.IsLogin;
		}

		public void readRegistry()
		{
			using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
			{
				if (key == null)
					return;
				login = key.GetValue("Login") as string;
				rememberMe = (key.GetValue("RememberMe") as string) == "1";
				ticket = key.GetValue("Ticket") as string;
				var r = key.GetValue("Region") as string;
				region = string.IsNullOrEmpty(r) ? null : JsonMapper.ToObject<ServerNode>(r);
			}
		}

		void writeRegistry()
		{
			using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
			{
				key.SetValue("Login", login ?? "");
				key.SetValue("RememberMe", rememberMe ? "1" : "0");
				key.SetValue("Ticket", rememberMe && ticket != null ? ticket : "");
				key.SetValue("Region", region == null ? "" : JsonMapper.ToJson(region));
			}
		}

		/// <summary>Signs in again with the remembered ticket; false when there is none or it no longer holds.</summary>
		public bool Restore()
		{
			readRegistry();
			if (!rememberMe || string.IsNullOrEmpty(ticket) || string.IsNullOrEmpty(login))
				return false;
			ResultInfo res;
			return RevisionControl.CreateTicket(ticket, login, region ?? new ServerNode(), out res) != null;
		}

		/// <summary>Remembers the outcome of a sign-in (the ticket only when it succeeded and remember is set).</summary>
		void signedIn(string email, ServerNode node, bool remember, ResultInfo res)
		{
			login = email;
			rememberMe = remember;
			region = node;
			ticket = res.IsOk && UserInfo.CurrentTicket != null ? UserInfo.CurrentTicket.Value : null;
			writeRegistry();
		}

		public void RequestLogin(string email, string password, ServerNode node, bool remember, Action<ServerNode, ResultInfo> answer)
		{
			RevisionControl.RequestLogin(email, (password ?? "").ToCharArray(), node, remember, (r, res) =>
			{
				signedIn(email, r, remember, res);
				answer(r, res);
			});
		}

		public void RequestLogin2fa(string email, string password, ServerNode node, bool remember, Action<ServerNode, string, string, ResultInfo> answer)
		{
			RevisionControl.RequestLogin2fa(email, (password ?? "").ToCharArray(), node, remember, (r, key, method, res) =>
			{
				if (key == null)
					signedIn(email, r, remember, res);
				answer(r, key, method, res);
			});
		}

		public void Request2fa(string email, ServerNode node, bool remember, string key, string code, string method, Action<ResultInfo> answer)
		{
			RevisionControl.Request2fa(email, node, remember, key, code, method, res =>
			{
				signedIn(email, node, remember, res);
				answer(res);
			});
		}

		public void RequestLogout(Action<ResultInfo> answer)
		{
			ticket = null;
			writeRegistry();
			RevisionControl.RequestLogout(answer);
		}
	}
}
