/*
 * Saves and restores login state in PlayerPrefs: the last login name shown in the attached
 * TextControl, the remember-me flag, and the ticket and region used to sign in again
 * automatically. Start waits for platform initialization by subscribing and also trying once at
 * once. After that, PostInitialization fills the text field. In mirror mode it restores the ticket
 * through ReadTicket. Otherwise it hooks ticket changes so they are saved and restores a stored
 * ticket. Every save depends on the remember flag, which is read from prefs during
 * PostInitialization.
 */
using UnityEngine;
using ui.text;

using aux;

using amazon.lib;
using vim;

[RequireComponent(typeof(ui.text.TextControl))]
public class LastLoginSaver : MonoBehaviour
{
	private const string keyRememberMe = "cloud.remember.me";
	private const string keyCloudLastTicket = "cloud.last.ticket.v.4.0";
	private const string keyCloudLastLogin = "cloud.last.login";
	private const string keyCloudLastEmail = "cloud.last.email";
	private const string keyCloudLastRegion = "cloud.last.region";

	private TextControl holder;
	/// <summary>
	/// Defaults to true, so saves made before PostInitialization reads the stored flag treat the
	/// user as remembered.
	/// </summary>
	private bool remember = true;

	public void SaveRememberMe()
	{
		PlayerPrefs.SetInt(keyRememberMe, remember ? 1 : 0);
	}

	public void SaveLastUser(string login, string email)
	{
		// The flag is written before the branch so the choice persists either way; forgetting
		// deletes login, email and region but leaves the stored ticket.
		SaveRememberMe();
		if (remember)
		{
			PlayerPrefs.SetString(keyCloudLastLogin, login);
			PlayerPrefs.SetString(keyCloudLastEmail, email);
		}
		else
		{
			PlayerPrefs.DeleteKey(keyCloudLastLogin);
			PlayerPrefs.DeleteKey(keyCloudLastEmail);
			PlayerPrefs.DeleteKey(keyCloudLastRegion);
		}
	}

	public void SaveLastAuthentication(ITicket ticket, ServerNode region)
	{
        // In mirror mode nothing is saved, not even the remember-me flag.
        if (Web.ShareOnlineMirror == true)
            return;

        SaveRememberMe();
		if (!remember)
			return;
		if (ticket != null)
		{
			//save last connection region
			// save ticket
			if (!HostApp.IsEnterprise || !vim.UserInfo.CurrentUser.pending)
			{
				PlayerPrefs.SetString(keyCloudLastTicket, ticket.Value);
				// The region is stored as JSON and read back with LitJson in PostInitialization.
				PlayerPrefs.SetString(keyCloudLastRegion, TypeHelper.ToJson(region));
				return;
			}
		}

		PlayerPrefs.DeleteKey(keyCloudLastTicket);
		PlayerPrefs.DeleteKey(keyCloudLastRegion);
	}

	private void Start()
	{
		holder = GetComponent<TextControl>();

		// Consolidated binaries skip restoring entirely and subscribe to nothing.
		if (config.StartupSettings.IsBinaryConsolidated)
			return;

		Platform.Instance.OnInitializedWasChanged += PostInitialization;
		PostInitialization();
	}

	private void PostInitialization()
	{
		// Calls made before the platform is initialized return here, and the initialization event
		// brings the method back later.
		if (!Platform.Instance.Initialized) return;

		string s = PlayerPrefs.GetString(keyCloudLastLogin, "");
		// The last login name is shown even when remember-me is off.
		holder.Value = s;

        if (Web.ShareOnlineMirror == true)
        {
            if (Singleton<RevisionControl>.Instance.ReadTicket(null))
            {
                Debug.Log($"Restored ticket: {vim.UserInfo.CurrentUserEMail}");
            }
            else
            {
                Debug.Log($"NOT Restored ticket");
            }

            return;
        }
        else
        {
            Singleton<RevisionControl>.Instance.TicketChanged += (ITicket ticket) =>
            {
                SaveLastAuthentication(ticket, Singleton<RevisionControl>.Instance.Region);
                // Flushes prefs right away so a changed ticket survives an abrupt exit.
                PlayerPrefs.Save();
            };
        }

        // A missing key reads as 1, so remember-me is on by default.
        remember = PlayerPrefs.GetInt(keyRememberMe, 1) != 0;
		if (!remember) return;

		string t = PlayerPrefs.GetString(keyCloudLastTicket, "");
		string r = PlayerPrefs.GetString(keyCloudLastRegion, "");

		ServerNode regionNode = null;
		if (!string.IsNullOrEmpty(r))
			try
			{
				regionNode = LitJson.JsonMapper.ToObject<ServerNode>(r);
			}
			catch { }

		if (!string.IsNullOrEmpty(t))
		{
			ResultInfo result;
			if (Singleton<RevisionControl>.Instance.RestoreTicket(t, s, regionNode, out result))
				Debug.Log("Restored ticket: " + s);
			else if (result.res == Result.OLD_TICKET)
			{
				// An expired ticket is removed from prefs together with its region; other failures
				// keep the stored ticket for the next launch.
				SaveLastAuthentication(null, regionNode);
				PlayerPrefs.Save();
			}
		}
	}
}
