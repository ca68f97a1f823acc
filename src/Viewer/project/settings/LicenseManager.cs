/*
 * Keeps a licence's right levels in a dictionary keyed by server id, and its users in a list plus
 * an e-mail map. Both are filled only by the answers to RequestRights and RequestUsers, which
 * replace the old contents and raise OnWasChanged. Each level descriptor's own change event is
 * forwarded to OnWasChanged, so a local rename of any level shows up as a change of the manager.
 * The level operations return an AsyncProcessRight that the request callback completes. After a
 * successful create, remove or rename, the lists are asked for again so the local state follows
 * the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using amazon.lib;
using ralveto;
using threading;
using static ralveto.Project;
using EdAccessRole = amazon.lib.RevisionControl.EdAccessRole;
using EdAccessRoleHeader = amazon.lib.RevisionControl.EdAccessRoleHeader;

namespace project.settings
{
    /// <summary>
    /// The right levels (access roles) and the users of the licence a cloud project belongs to, as
    /// the server lists them. A level renamed locally is a pending change, sent by ApplyChanges.
    /// </summary>
    public class LicenseManager : ILicenseManager
    {
        /// <summary>
        /// Used only by the user list request; every level request goes by licenseId.
        /// </summary>
        readonly ProjectReference reference;
        readonly int licenseId;
        /// <summary>
        /// Created once, then cleared and refilled in place, so the dictionary handed out by
        /// RightsMap keeps showing the current levels.
        /// </summary>
        readonly Dictionary<int, IRightLevelDescriptor> rightsMap = new Dictionary<int, IRightLevelDescriptor>();

        public LicenseManager(ProjectReference reference, int licenseId)
        {
            this.reference = reference;
            this.licenseId = licenseId;
            // Everything starts empty so the lists can be read before the first answer arrives.
            Users = new List<TeamUser>();
            UsersMap = new Dictionary<string, TeamUser>();
            AssignableRights = new List<IRightLevelDescriptor>();
        }

        public IDictionary<int, IRightLevelDescriptor> RightsMap
        {
            get { return rightsMap; }
        }

        /// <summary>
        /// A new list is built on every refill, so a reference taken earlier keeps the old levels.
        /// </summary>
        public List<IRightLevelDescriptor> AssignableRights { get; private set; }
        public List<TeamUser> Users { get; private set; }
        public Dictionary<string, TeamUser> UsersMap { get; private set; }

        public event Action OnWasChanged;

        void FireWasChanged()
        {
            OnWasChanged?.Invoke();
        }

        /// <summary>Asks the server for the licence's levels; the answer replaces them.</summary>
        public void RequestRights()
        {
            amazon.lib.RevisionControl.Request_LicenseRoleList(licenseId, (res, id, headers) =>
            {
                // On a failed or empty answer the previous levels stay and no change is reported.
                if (!res.IsOk || headers == null)
                {
                    return;
                }
                // The old descriptors are unhooked before the map is cleared, so a level dropped
                // by the refill no longer raises this manager's event.
                foreach (var descriptor in rightsMap.Values)
                {
                    descriptor.OnWasChanged -= FireWasChanged;
                }
                rightsMap.Clear();
                foreach (var header in headers)
                {
                    var descriptor = new RightLevelDescriptor(header);
                    descriptor.OnWasChanged += FireWasChanged;
                    // A repeated id in the answer keeps the last header.
                    rightsMap[header.Id] = descriptor;
                }
                // Built after the map is complete, from the new descriptors only.
                AssignableRights = rightsMap.Values.Where(x => x.IsAssignable).ToList();
                FireWasChanged();
            });
        }

        /// <summary>Asks the server for the licence's users; the answer replaces them.</summary>
        public void RequestUsers()
        {
            amazon.lib.RevisionControl.Request_LicenseTeam(reference, (res, r, team) =>
            {
                if (res != Result.SUCCESS || team == null)
                {
                    return;
                }
                // The server's list becomes Users as it is; the e-mail map is rebuilt beside it.
                Users = team;
                UsersMap = new Dictionary<string, TeamUser>();
                foreach (var user in team)
                {
                    // Users with no e-mail stay in Users but are left out of UsersMap; a repeated
                    // e-mail keeps the last user.
                    if (!string.IsNullOrEmpty(user.EMail))
                    {
                        UsersMap[user.EMail] = user;
                    }
                }
                FireWasChanged();
            });
        }

        /// <summary>The level with its permissions; the process's ResultObject is the IRightLevel (a RightLevel).</summary>
        public IAsyncProcess GetRightLevel(IRightLevelDescriptor header)
        {
            var process = new AsyncProcessRight();
            // The request header carries the descriptor's id and stored name, not a pending
            // rename.
            amazon.lib.RevisionControl.Request_LicenseRole(licenseId, new EdAccessRoleHeader(header.Id, header.Name), (res, role) =>
            {
                // On failure or an empty answer the process ends with a null result object.
                process.setResult(res, res.IsOk && role != null ? new RightLevel(licenseId, header, role) : null);
            });
            return process;
        }

        /// <summary>Creates a level with the given name and permissions; the lists are asked again after it.</summary>
        public IAsyncProcess CreateRightLevel(IRightLevel level)
        {
            var process = new AsyncProcessRight();
            // Id 0 because the level has no server id yet. The name is the pending rename when
            // there is one, else the header's name.
            var role = new EdAccessRole(new EdAccessRoleHeader(0, level.HeaderModifieredName ?? level.Header.Name));
            role.set(PermissionsOf(level));
            amazon.lib.RevisionControl.Request_LicenseRoleCreate(licenseId, role, (res, created) =>
            {
                // The process ends before the levels are asked for again, so the new level reaches
                // RightsMap later, together with OnWasChanged.
                process.setResult(res, created);
                if (res.IsOk)
                {
                    RequestRights();
                }
            });
            return process;
        }

        /// <summary>Removes a level; its users move to the replacement level.</summary>
        public IAsyncProcess RemoveRightLevel(IRightLevelDescriptor header, IRightLevelDescriptor replacementLevel)
        {
            var process = new AsyncProcessRight();
            // Id 0 is sent when no replacement level is given.
            amazon.lib.RevisionControl.Request_LicenseRoleDelete(licenseId, header.Id, replacementLevel != null ? replacementLevel.Id : 0, res =>
            {
                process.setResult(res);
                if (res.IsOk)
                {
                    // Users are asked for again too, since the removed level's users now hold
                    // another level.
                    RequestRights();
                    RequestUsers();
                }
            });
            return process;
        }

        /// <summary>The permissions of a level: each flag of IRightLevel copied to the field of the same name.</summary>
        static EdAccessRole.Permissions PermissionsOf(IRightLevel level)
        {
            var permissions = new EdAccessRole.Permissions();
            // Only public instance bool fields that have a bool property of the same name on
            // IRightLevel are set. Example: field edit_3d takes level.edit_3d, while a field with
            // no such property keeps the value a new Permissions gives it. GetProperty here looks
            // at the interface type itself.
            foreach (var field in typeof(EdAccessRole.Permissions).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var property = typeof(IRightLevel).GetProperty(field.Name);
                if (field.FieldType == typeof(bool) && property != null && property.PropertyType == typeof(bool))
                {
                    field.SetValue(permissions, property.GetValue(level, null));
                }
            }
            return permissions;
        }

        #region IChangeable

        public bool IsChanged
        {
            // Asks each descriptor in turn; the first one reporting a change ends the scan.
            get { return rightsMap.Values.Any(x => x.IsChanged); }
        }

        /// <summary>Sends the renamed levels; the process ends when every answer came (with the first error, if any).</summary>
        public IAsyncProcess ApplyChanges()
        {
            var process = new AsyncProcessRight();
            // Copied to a list first, so the refill done by RequestRights cannot change what the
            // loop below walks.
            var changed = rightsMap.Values.Where(x => x.IsChanged).ToList();
            if (changed.Count == 0)
            {
                // With nothing to send, the process completes at once with Ok and no request goes
                // out.
                return process.setResult(ResultInfo.Ok);
            }
            // Shared by all callbacks. Example: three renamed levels count down 3, 2, 1, 0, and
            // only the answer that reaches 0 ends the process and asks for the levels again.
            int pending = changed.Count;
            ResultInfo? firstError = null;
            foreach (var descriptor in changed)
            {
                // Only the id and the pending name are sent; no permissions go with the rename.
                var role = new EdAccessRole(new EdAccessRoleHeader(descriptor.Id, descriptor.ModifieredName));
                amazon.lib.RevisionControl.Request_LicenseRoleEdit(licenseId, role, (res, edited) =>
                {
                    if (!res.IsOk && !firstError.HasValue)
                    {
                        // Later errors are dropped, so the process reports only the first failure.
                        firstError = res;
                    }
                    if (--pending == 0)
                    {
                        process.setResult(firstError ?? ResultInfo.Ok);
                        // Asked after every answer, also when some failed, so the map shows what
                        // the server kept.
                        RequestRights();
                    }
                });
            }
            return process;
        }

        public void Revert()
        {
            // Works locally only: each descriptor drops its pending change and nothing is sent.
            foreach (var descriptor in rightsMap.Values)
            {
                descriptor.Revert();
            }
        }

        #endregion
    }
}
