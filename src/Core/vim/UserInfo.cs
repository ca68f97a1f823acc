using System;
using System.Collections.Generic;
using amazon.lib;
using LitJson;

namespace vim
{
	/// <summary>
	/// The signed-in user of the cloud service: ticket, region, storage server, capabilities and
	/// licences, as the web API reported them.
	/// </summary>
	public partial class UserInfo
	{
		public enum UserState
		{
			Anonymous = 0,
			Pending = 1,
			OK = 2,
		}

		/// <summary>
		/// Role in a licence or project team; the web API sends 0..5.
		/// </summary>
		public enum UserRole
		{
			NONE = 0,
			UR_VIEWER = 1,
			UR_COLLABORATOR = 2,
			UR_EDITOR = 3,
			UR_MANAGING_EDITOR = 4,
			UR_TEAM_OWNER = 5,
		}

		public struct Capabilities
		{
			public bool Issues;
			public bool ScreenSharing;
		}

		public class License
		{
			public int id;
			public string name;
			public UserRole role;
			public bool frozen;
			public string region;
			public string uuid;
			/// <summary>Projects of this license may not be kept on the cloud / shared with others.</summary>
			public bool disallowCloud;
			public bool disallowShared;

			/// <summary>The viewer's names of the roles (UserRole values).</summary>
			public static class Role
			{
				public const UserRole NONE = UserRole.NONE;
				public const UserRole VIEWER = UserRole.UR_VIEWER;
				public const UserRole COLABORATE = UserRole.UR_COLLABORATOR;
				public const UserRole EDITOR = UserRole.UR_EDITOR;
				public const UserRole MANAGING_EDITOR = UserRole.UR_MANAGING_EDITOR;
				public const UserRole OWNER = UserRole.UR_TEAM_OWNER;
			}
		}

		/// <summary>The issue list of the open project (Marker.api): its team, tags and issues.</summary>
		public static MarkerAPI api { get { return Marker.api; } }

		/// <summary>
		/// Storage server of a region: protocol ("https"), host, port and its buckets by kind.
		/// </summary>
		public class ServerInfo
		{
			public string protocol = "https";
			public string host;
			public int port = 443;
			public Dictionary<string, string> buckets;

			public string GetBucketName(string kind)
			{
				string name;
				return buckets != null && buckets.TryGetValue(kind, out name) ? name : kind;
			}
		}

		static UserInfo currentUser;

		public static event Action OnChange;

		public static UserInfo CurrentUser
		{
			get { return currentUser; }
			set
			{
				if (currentUser == value)
					return;
				currentUser = value;
				if (OnChange != null)
					OnChange();
			}
		}

		public static ITicket CurrentTicket { get { return currentUser == null ? null : currentUser.Ticket; } }
		public static bool IsLogin { get { return currentUser != null && currentUser.State != UserState.Anonymous; } }
		public static string CurrentUserEMail { get { return currentUser == null ? null : currentUser.EMail; } }

		public ITicket Ticket { get; private set; }
		public string EMail { get; private set; }
		public ServerNode ServerRegion { get; private set; }
		public ServerInfo ServerStorage { get; private set; }
		public UserState State { get; private set; }
		public Capabilities Caps;
		public string FullName { get; private set; }
		public string FirstName { get { return FullName == null ? null : FullName.Split(' ')[0]; } }
		public string LastName { get { int space = FullName == null ? -1 : FullName.IndexOf(' '); return space < 0 ? string.Empty : FullName.Substring(space + 1); } }
		public string AvatarUrl { get; private set; }
		public string Uuid { get; private set; }
		public bool pending;
		List<License> licenses = new List<License>();

		public string Name { get { return ticketField(0); } }
		public string userName { get { return Name; } }
		public string userEmail { get { return EMail; } }
		public string Token { get { return ticketField(1); } }

		public UserInfo(ITicket ticket, string email, ServerNode region)
		{
			Ticket = ticket;
			EMail = email;
			ServerRegion = region;
			AvatarUrl = ticketField(2);
			Uuid = ticketField(3);
			State = UserState.Pending;
			// Until the account answers, the capabilities last known on this machine apply.
			if (ralveto.Utils.ReadUserCapsFunc != null)
				ralveto.Utils.ReadUserCapsFunc(ref Caps);
		}

		/// <summary>Another user as the service describes it (no ticket: not signed in here).</summary>
		public UserInfo(string uuid, string firstName, string lastName, string avatarUrl, string email)
		{
			Uuid = uuid;
			FullName = ((firstName ?? string.Empty) + " " + (lastName ?? string.Empty)).Trim();
			AvatarUrl = avatarUrl;
			EMail = email;
			State = UserState.Anonymous;
		}

		string ticketField(int index)
		{
			if (Ticket == null || Ticket.Value == null)
				return null;
			var fields = Ticket.Value.Split('&');
			return index < fields.Length ? fields[index] : null;
		}

		/// <summary>
		/// Splits a ticket value (see amazon.lib.Ticket); false when it has fewer than six
		/// fields. The seventh, a signature, is optional.
		/// </summary>
		public static bool ExtractUserNameAndToken(string ticket, out string userName, out string token, out string avatar, out string userId, out string expires, out string validTime, out string sign)
		{
			var f = (ticket ?? "").Split('&');
			bool ok = f.Length >= 6;
			userName = ok ? f[0] : null;
			token = ok ? f[1] : null;
			avatar = ok ? f[2] : null;
			userId = ok ? f[3] : null;
			expires = ok ? f[4] : null;
			validTime = ok ? f[5] : null;
			sign = ok && f.Length > 6 ? f[6] : null;
			return ok;
		}

		/// <summary>
		/// Takes the answer of regionServices: {"storage": ServerInfo, "caps": {"issues",
		/// "screenSharing"}, "fullname", "pending"}. The user is then ready (State OK).
		/// </summary>
		public void UpdateCaps_v4(JsonData data)
		{
			if (data == null)
				return;
			if (data.Keys.Contains("storage"))
				ServerStorage = JsonMapper.ToObject<ServerInfo>(data["storage"].ToJson());
			if (data.Keys.Contains("caps"))
			{
				var caps = data["caps"];
				Caps.Issues = caps.Keys.Contains("issues") && (bool)caps["issues"];
				Caps.ScreenSharing = caps.Keys.Contains("screenSharing") && (bool)caps["screenSharing"];
			}
			if (data.Keys.Contains("fullname"))
				FullName = (string)data["fullname"];
			pending = data.Keys.Contains("pending") && (bool)data["pending"];
			State = UserState.OK;
		}

		/// <summary>
		/// Takes the answer of userLicenses: a list of {"id", "name", "role", "frozen", "uuid", "disallowCloud", "disallowShared"}.
		/// </summary>
		public void SetLicenses(JsonData data)
		{
			var list = new List<License>();
			if (data != null && data.IsArray)
			{
				foreach (JsonData item in data)
				{
					list.Add(new License
					{
						id = (int)item["id"],
						name = item.Keys.Contains("name") ? (string)item["name"] : null,
						role = item.Keys.Contains("role") ? (UserRole)(int)item["role"] : UserRole.NONE,
						frozen = item.Keys.Contains("frozen") && (bool)item["frozen"],
						uuid = item.Keys.Contains("uuid") ? (string)item["uuid"] : null,
						disallowCloud = item.Keys.Contains("disallowCloud") && (bool)item["disallowCloud"],
						disallowShared = item.Keys.Contains("disallowShared") && (bool)item["disallowShared"],
					});
				}
			}
			lock (this)
				licenses = list;
		}

		public List<License> GetLicenses()
		{
			lock (this)
				return new List<License>(licenses);
		}

		/// <summary>A user signed in in the local service: its capabilities are the service's, and it is ready.</summary>
		internal void SetShared(Capabilities caps)
		{
			Caps = caps;
			State = UserState.OK;
		}

		public void UpdateAvatar(string avatar)
		{
			AvatarUrl = avatar;
		}

		public void UpdateUuid(string uuid)
		{
			Uuid = uuid;
		}
	}
}
