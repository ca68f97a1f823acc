/*
 * Base for filters that select issues by user email. GetDatas offers a current-user entry, the
 * team's users, the emails held by MissingAssigneeTracker and, when enabled, a Not Set entry.
 * ConvertIds turns saved ids back into the selectedMails set that derived MatchFilter
 * implementations test against. The current-user key is stored as is and resolved to the local
 * user's email only when the selection is rebuilt, so it follows whoever is signed in at that
 * time.
 */
namespace issue.filter {
using vim;
using System.Linq;
using aux;
using global::services;
using static ralveto.Project;
using System.Collections.Generic;
using vim4;
using iGUI;
using markup;

/// <summary>Base class for filters for users</summary>
public abstract class BaseUsersCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
{
    /// <summary>Reserved id for the case if user is empty</summary>
    protected const string notSetUserId = "1f6765f6-1f1c-48b7-9fcd-f54aedbbec0d";

    private const string currentUserString = "Current User";
    private const string notSetUserString = "Not Set";

    /// <summary>Selected emails to filter</summary>
    protected HashSet<string> selectedMails = new HashSet<string>();

    /// <summary>
    /// Shared tracker instance taken once in the constructor; GetDatas and CheckUserExists both
    /// read its Emails.
    /// </summary>
    private MissingAssigneeTracker missingAssigneeTracker;
    /// <summary>
    /// When false, the Not Set id is neither offered nor accepted as existing; ConvertIds then
    /// treats it like any other email, and it lands in missings unless a user has that id.
    /// </summary>
    private bool hasNotSetUserOption;
    ///<summary>
    ///hasNotSetUserOption - true if filter has 'Not Set' option
    ///</summary>
    public BaseUsersCoreFilter(bool hasNotSetUserOption)
    {
        missingAssigneeTracker = LSingleton<MissingAssigneeTracker>.Instance;
        this.hasNotSetUserOption = hasNotSetUserOption;
    }

    /// <summary>Gets a list of datas for filter</summary>
    /// <returns>List of datas for filter.</returns>
    public IEnumerable<ListFilterData<string>> GetDatas()
    {
        var allUsers = Singleton<AccountController>.Instance.Users;
        var selectedIds = GetFoundIds();

        // The order strings use different underscore prefixes ("___", "__", "_") and "X" to keep
        // the four kinds of entry apart; team users are ordered within their group by full name.
        yield return new ListFilterData<string>() { id = "_Current_User_Key_", orderString = "___", isSelected = selectedIds.Contains("_Current_User_Key_"), specificData = currentUserString };

        foreach (TeamUser user in allUsers)
        {
            var data = new ListFilterData<string>() { id = user.EMail, orderString = "__" + user.FullName, isSelected = selectedIds.Contains(user.EMail), specificData = user.FullName };
            yield return data;
        }

        // extracted users
        foreach (string email in missingAssigneeTracker.Emails)
        {
            yield return new ListFilterData<string>() { id = email, isSelected = selectedIds.Contains(email), orderString = "_" + email, specificData = email };
        }
        if (hasNotSetUserOption)
        {
            yield return new ListFilterData<string>() { id = notSetUserId, orderString = "X", isSelected = selectedIds.Contains(notSetUserId), specificData = notSetUserString }; ;
        }
    }

    protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
        existings = new HashSet<string>();
        missings = new HashSet<string>();

        if (fillSelectedDataFromIds)
        {
            // The selection is cleared only when it is being rebuilt, so a call that only
            // classifies ids leaves the current selection untouched.
            selectedMails.Clear();
        }

        foreach (string id in ids)
        {
            var exists = false;
            if (id == "_Current_User_Key_")
            {
                existings.Add(id);
                exists = true;

                // If no user is signed in, the key still counts as existing but contributes no
                // email.
                if (fillSelectedDataFromIds)
                {
                    var currentUser = Singleton<AccountController>.Instance.LocalUser;
                    if (currentUser != null)
                    {
                        selectedMails.Add(currentUser.EMail);
                    }
                }
            }
            else if (hasNotSetUserOption && id == notSetUserId)
            {
                existings.Add(id);
                exists = true;

                if (fillSelectedDataFromIds)
                {
                    selectedMails.Add(id);
                }
            }
            else if (CheckUserExists(id))
            {
                existings.Add(id);
                if (fillSelectedDataFromIds)
                {
                    selectedMails.Add(id);
                }
                exists = true;
            }

            if (!exists)
            {
                missings.Add(id);
            }
        }
    }

    private bool CheckUserExists(string id)
    {
        return missingAssigneeTracker.Emails.Contains(id) || Singleton<AccountController>.Instance.FindUser(id) != null;
    }

    public abstract override bool MatchFilter(Marker marker);
}
}
