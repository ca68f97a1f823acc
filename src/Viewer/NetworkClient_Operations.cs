/*
 * Reacts to project, licence and mail operation codes from the notifier by refreshing the loaded
 * project, permissions, team data or projects list. Project and licence operations are dropped
 * while ProjectOpener reports Buzy, but mail operations have no such check. Each code refreshes
 * only the parts that are open or visible, and an unknown code falls through every switch with no
 * effect.
 */
using Notifier.protocol;
using aux;
using vim;
using static vim.Marker;
using ralveto;
using ui.screens.gallery.mvc;
using project.settings;

public partial class NetworkClient
{
    protected override void OnProject_Operation(ProjectOperation op)
    {
        // The base handler runs before the Buzy check, so it sees every operation, including those
        // dropped below.
        base.OnProject_Operation(op);

        // While a project is opening, project operations are dropped, not deferred.
        if (Singleton<ProjectOpener>.Instance.Buzy)
        {
            return;
        }

        // Codes: 1 background project update, 2 permission recheck, 3 team and permission refresh,
        // 4 licence replacement.
        switch (op.code)
        {
            case 1:
                {
                    // Code 1 only requests a background update from RevisionControl.
                    Singleton<RevisionControl>.Instance.Request_BackgroudUpdateProject();
                    break;
                }
            case 2:
                {
                    LoadedProject.CheckPermissionAsync();
                    break;
                }
            case 3:
                {
                    vim.Marker.api.TeamAndPermissionUpdate();
                    // The team-and-permission update always runs, but the user list is refreshed
                    // only while the team manager is active.
                    if (ProjectTeamManager.IsActive)
                    {
                        ProjectTeamManager.Instance.requestUpdateUsers();
                    }
                    break;
                }
            case 4:
                {
                    // Only a project still on the old licence is moved to the new one.
                    if (LoadedProject.Instance != null
                            && LoadedProject.Instance.Params != null
                            && LoadedProject.Instance.Params.license_id == op.oldLicense)
                    {
                        // For example, a project on licence A receiving old A and new B moves to
                        // B. The same operation with old C leaves it unchanged and refreshes
                        // nothing.
                        LoadedProject.Instance.Params.license_id = op.newLicense;
                        if (ProjectTeamManager.IsActive)
                        {
                            ProjectTeamManager.Instance.requestUpdateUsersAndRights();
                        }
                    }
                    break;
                }
        }
    }

    protected override void OnLicense_Operation(LicenseOperation op)
    {
        // Unlike OnProject_Operation, this handler does not call the base handler.
        if (Singleton<ProjectOpener>.Instance.Buzy)
        {
            return;
        }

        // Codes 2 and 3 are handled the same way; 4 and 5 rebuild the visible projects list.
        switch (op.code)
        {
            case 1:
                {
                    // Code 1 refreshes rights in the team manager only, with no PermissionUpdate.
                    if (ProjectTeamManager.IsActive)
                    {
                        ProjectTeamManager.Instance.requestUpdateRights();
                    }
                    break;
                }
            case 2:
                {
                    if (vim.Marker.api.IsOpen())
                    {
                        vim.Marker.api.PermissionUpdate();
                    }

                    if (ProjectTeamManager.IsActive)
                    {
                        ProjectTeamManager.Instance.requestUpdateRights();
                    }
                    break;
                }
            case 3:
                {
                    if (vim.Marker.api.IsOpen())
                    {
                        vim.Marker.api.PermissionUpdate();
                    }

                    if (ProjectTeamManager.IsActive)
                    {
                        ProjectTeamManager.Instance.requestUpdateRights();
                    }
                    break;
                }
            case 4:
                {
                    // The projects list is rebuilt only while its screen is visible; otherwise the
                    // code is a no-op.
                    var gsv = Singleton<ProjectsScreen>.Instance.Controller;
                    if (gsv.IsVisible)
                    {
                        gsv.Rebuild();
                    }

                    break;
                }
            case 5:
                {
                    var gsv = Singleton<ProjectsScreen>.Instance.Controller;
                    if (gsv.IsVisible)
                    {
                        gsv.Rebuild();
                    }

                    // Code 5 does what code 4 does, then updates permissions if the api reports
                    // open.
                    if (vim.Marker.api.IsOpen())
                    {
                        vim.Marker.api.PermissionUpdate();
                    }
                    break;
                }
        }
    }

    protected override void OnMail_Operation(MailOperation op)
    {
        // Only code 1 is handled; other mail codes are ignored.
        switch (op.code)
        {
            case 1:
                {
                    // Mail code 1 is handled even while a project is opening, since this handler
                    // has no Buzy check.
                    var gsv = Singleton<ProjectsScreen>.Instance.Controller;
                    if (gsv.IsVisible)
                    {
                        gsv.Rebuild();
                    }
                    break;
                }
        }
    }
}
