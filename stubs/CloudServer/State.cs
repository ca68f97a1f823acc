// Stand-in for the vendor's cloud web API: what the server keeps (state.json in its data folder).
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public class State
    {
        public int nextId;
        public Dictionary<string, User> users = new Dictionary<string, User>();
        public Dictionary<string, Ticket> tickets = new Dictionary<string, Ticket>();
        public Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
        public Dictionary<string, Project> projects = new Dictionary<string, Project>();
        public List<JObject> events = new List<JObject>();
        /// <summary>Box ids of the files and folders under box/, by id (relative paths).</summary>
        public Dictionary<string, string> boxIds = new Dictionary<string, string>();
    }

    public class User
    {
        public string email, password, uid, region = "local";
        public bool twoFactor;
        /// <summary>The profile (userGet/userEdit).</summary>
        public string firstname = "", lastname = "";
        public bool receiveemails;
        /// <summary>Accounts at linked services ("box", "forge") that the user connected, with their login.</summary>
        public Dictionary<string, string> services = new Dictionary<string, string>();
    }

    public class Ticket
    {
        public string email;
        public long expires;
    }

    /// <summary>A sign-in waiting for its mailed two-factor code.</summary>
    public class Pending
    {
        public string email, code;
    }

    public class Member
    {
        public int id;
        public string email;
        public int role;
        public int access;
    }

    public class Revision
    {
        public string uuid, notes, description, project_version, author, home_viewpoint_uuid;
        public int number, baseNumber;
        public long created;
        public bool committed;
        /// <summary>Rows posted for this revision, by kind ("contents", "documents", ...).</summary>
        public Dictionary<string, List<JObject>> rows = new Dictionary<string, List<JObject>>();
    }

    public class Project
    {
        public string id, uuid, title, owner, preview;
        public long created;
        public bool archived, removed;
        public List<Member> team = new List<Member>();
        public List<Revision> revisions = new List<Revision>();
        public List<JObject> viewpoints = new List<JObject>();
        public List<JObject> screenshots = new List<JObject>();
        /// <summary>Issues (Issues.cs), with their comments and read marks inside.</summary>
        public List<JObject> issues = new List<JObject>();
        /// <summary>Who has the project open now (its notification room); not kept on disk.</summary>
        [Newtonsoft.Json.JsonIgnore] public HashSet<string> room = new HashSet<string>();
        public List<string> issueTags = new List<string>();
        public JObject externalLinks = new JObject();
        /// <summary>The RFIs of the linked Procore project, and settings kept for the settings transfer (by option name).</summary>
        public List<JObject> rfis = new List<JObject>();
        public JObject settings = new JObject();
    }
}
