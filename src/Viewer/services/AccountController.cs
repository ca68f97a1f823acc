/*
 * Singleton MonoBehaviour that keeps the current project's team list with an email lookup, the
 * current user's avatar texture and a cache of per-user info. Start connects it to team changes,
 * project load and unload, ticket changes and logout. The team is fetched again after a load and
 * on each team change, cleared on unload unless the app is quitting, and rebuilt into a map whose
 * keys are lowercased emails. GetUserInfo is a coroutine that answers from the cache, from the
 * network room or from a remote request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using vim;
using aux;
using licenses;
using ui.screens;
using amazon.lib;
using ui.book;
using ralveto;
using System.Linq;
using services;
using amazon.lib.Notifier;

namespace services
{
	public sealed class AccountController : MonoBehaviour
	{
		[SerializeField]
		private Texture defaultAvatar;

		public static AccountController Initialize()
		{
			return Instance;
		}

		public static AccountController Instance {
			get { return Singleton<AccountController>.Instance; }
		}

		public static string ValidateEmail(string email)
		{
			return !string.IsNullOrEmpty (email) ? email.ToLowerInvariant () : string.Empty;
		}

		void Start()
		{
			LicensesHelper licHelper = Singleton<LicensesHelper>.Instance;
			licHelper.Initialize();

			UserInfo.api.OnTeamChanged += UpdateUsers;
			ProjectOpener.Instance.AfterLoad += (project, willLoad3d) => UpdateUsers ();
			LoadedProject.OnProjectWillUnloaded += (project, onAppQuit) =>
			{
				if (!onAppQuit)
				{
					ClearUsers ();
				}
			};

			Singleton<RevisionControl>.Instance.TicketChanged += (ticket) =>
			{
				UpdateAvatar();
			};
			// Called once at start so an avatar is set before any ticket change arrives.
			UpdateAvatar();
			RevisionControl.OnCurrentUserLogout += doesErrorHappen =>
			{
                LoginScreen.Instance.Minimized = false;
                if (doesErrorHappen) {
                    Trace.Error(UserText.loginInformationHasExpired);
                }
			};
		}

		void OnDestroy()
		{
			// Setting null releases the current avatar to TextureCache unless it is the default
			// texture.
			Avatar = null;
		}

		public static bool IsSelf(string email)
		{
			// An exact comparison with no lowercasing, so an email that differs only in case gives
			// false.
			return UserInfo.CurrentUser != null && email == UserInfo.CurrentUserEMail;
		}

		public string UserEmail
		{
			get
			{
				return UserInfo.CurrentUser != null ? UserInfo.CurrentUser.EMail : string.Empty;
			}
		}

		public Project.TeamUser LocalUser
		{
			get { return FindUser(UserEmail); }
		}

		public Project.TeamUser FindUser(string email)
		{
			if (string.IsNullOrEmpty(email))
			{
				return null;
			}
			Project.TeamUser teamUser;
			// Both the stored keys and the query pass through ValidateEmail, so the lookup ignores
			// case.
			if (!email2user.TryGetValue(ValidateEmail(email), out teamUser))
			{
				return null;
			}
			return teamUser;
		}

        public string TryResolveUserName(string email)
        {
            TryResolveUserName(email, out string result);
            return result;
        }

        public string TryResolveNotFoundUserName(string email)
        {
            TryResolveNotFoundUserName(email, out string result);
            return result;
        }

		public bool TryResolveUserName(string email, out string result)
		{
			if (string.IsNullOrEmpty(email))
			{
				result = string.Empty;
				return false;
			}
			var user = FindUser(email);
			if (user != null)
			{
				result = user.FullName;
				return true;
			}
			// Not in the team: the current user's name is used if the email matches exactly;
			// otherwise result is the email itself and the return value is false.
			return TryResolveNotFoundUserName(email, out result);
		}

		public bool TryResolveNotFoundUserName(string email, out string result)
		{
			if (UserInfo.CurrentUser != null && UserInfo.CurrentUser.EMail == email)
			{
				result = UserInfo.CurrentUser.FullName;
				return true;
			}
            result = email;
            return false;
		}

		#region users

		List<Project.TeamUser> users = new List<Project.TeamUser>();

		public event Action<List<Project.TeamUser>> TeamChanged;

		Dictionary<string, Project.TeamUser> email2user = new Dictionary<string, Project.TeamUser>();

		public List<Project.TeamUser> Users {
			get { return users; }
		}

		void UpdateTeam()
		{
			email2user.Clear();
			// Emails that differ only in case share one key, and the later user in the list wins.
			users.ForEach(u => email2user[ValidateEmail(u.EMail)] = u);
			if (TeamChanged != null)
			{
				TeamChanged(Users);
			}
		}

		void UpdateUsers()
		{
			try
			{
				UserInfo.api.GetTeam(out users);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			finally
			{
				// Runs even after a failure, so the map is rebuilt and TeamChanged fires from
				// whatever the users list holds.
				UpdateTeam();
			}
		}

		void ClearUsers()
		{
			users.Clear();
			UpdateTeam();
		}

		#endregion

		#region user's info

		public Texture Avatar {
			get {
				return _avatar;
			}
			private set {
				// Assigning the texture already held does nothing, so no event fires.
				if (_avatar == value)
				{
					return;
				}

				// The replaced texture is released to TextureCache unless it is the default
				// avatar.
				if (_avatar != null && _avatar != defaultAvatar)
				{
					TextureCache.UnUse (_avatar);
				}
				_avatar = value;
				if (AvatarWasChanged != null)
				{
					AvatarWasChanged (_avatar);
				}
			}
		}

		Texture _avatar;

		public event Action<Texture> AvatarWasChanged;

		public void UpdateAvatar()
		{
			var user = UserInfo.CurrentUser;
			string avatar = user != null ? user.AvatarUrl : string.Empty;
			UpdateAvatar (avatar);
		}

		void UpdateAvatar(string url)
		{
			// The default avatar is shown at once and replaced only when a download returns a
			// texture; an empty url keeps the default.
			Avatar = defaultAvatar;
			if (string.IsNullOrEmpty(url))
			{
				return;
			}
			Action<Texture> completed = texture =>
			{
				if (texture == null)
					return;			
				// If the object became inactive while downloading, the texture is released instead
				// of shown.
				if (!gameObject.activeSelf)
				{
					TextureCache.UnUse(texture);
				}
				else
				{
					Avatar = texture;
				}
			};
			ProjectHelper.RequestToDownloadImage (url, true, FilterMode.Bilinear, completed);
		}

		/// <summary>
		/// Gets the user info.
		/// </summary>
		/// <param name="userId">User identifier.</param>
		/// <param name="action">Action will be called with UserInfo as parameter, or null.</param>
		/// <returns>IEnumerator</returns>
		public IEnumerator GetUserInfo(string userId, Action<UserInfo> action)
		{
			// Always waits for the end of a frame first, so the callback never runs within the
			// call that started the coroutine.
			yield return new WaitForEndOfFrame();
			if (string.IsNullOrEmpty(userId))
			{
				if (action != null)
				{
					action(null);
				}
				yield break;
			}
			// Waits while a request for the same id is in progress, then uses its cached result if
			// that request succeeded.
			while(userInfoRequests.Contains(userId))
			{
				yield return new WaitForEndOfFrame();
			}
			UserInfo cachedInfo = null;
			if (userInfoCache.TryGetValue(userId, out cachedInfo))
			{
				if (action != null)
				{
					action(cachedInfo);
				}
				yield break;
			}
			if (Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom != null)
			{
				NetworkUser networkUser = Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom.GetUser(userId);
				// A room user is used only if it has an avatar URL; otherwise the code goes on to
				// a remote request.
				if (networkUser != null && networkUser.AvatarUrl != null)
				{
					UserInfo userInfo = new UserInfo(userId, networkUser.FirstName, networkUser.LastName, networkUser.AvatarUrl, networkUser.EMail);
					userInfoCache[userId] = userInfo;
					if (action != null)
					{
						action(userInfo);
					}
					yield break;
				}
			}
			// Marks the id as in progress so other callers wait above; the callback removes it
			// whatever the result.
			userInfoRequests.Add(userId);
			AccountManager.RequestGetUserInfo(userId, (resInfo, user, CompletedSynchronously) =>
			{
				// Failed results are not cached and an existing entry is not overwritten; the
				// callback still gets user, which may be null.
				if (resInfo.res == Result.OK && !userInfoCache.ContainsKey(userId) && user != null)
				{
					userInfoCache[userId] = user;
				}
				userInfoRequests.Remove(userId);
				if (action != null)
				{
					action(user);
				}
			});
		}

		/// <summary>
		/// Static, so the cache and the in-progress set are shared by all instances; nothing in
		/// this class clears the cache.
		/// </summary>
		private static IDictionary<string, UserInfo> userInfoCache = new Dictionary<string, UserInfo>();
		private static HashSet<string> userInfoRequests = new HashSet<string>();

		#endregion
	}
}
