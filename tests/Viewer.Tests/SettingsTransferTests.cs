/*
 * Drives a settings transfer between cloud projects the way the import-settings screens do,
 * against the local server that CloudCalls wraps. The first test gives a source project tags, an
 * invited member and a stored setting. It then lists projects as the picker does, loads rights for
 * two targets, sends the transfer and reads each target back from the server. Sending the same
 * requests a second time must be refused. The second test checks that cancelling a loader that has
 * already finished goes through without an exception.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using amazon.lib;
using ProjectReference = ralveto.ProjectReference;
using settings.transfer;
using Xunit;

namespace Viewer.Tests
{
    public class SettingsTransferTests
    {
        [Fact]
        public void TagsTeamAndAKeptSettingGoFromTheSourceIntoTwoTargetsOfThePickersList()
        {
            using (var cloud = new CloudCalls())
            {
                // Source and the open target are kept by id. The third project is only found
                // later, by its title.
                string source = cloud.Server.AddProject("Source", CloudCalls.Email), open = cloud.Server.AddProject("Target 1", CloudCalls.Email);
                cloud.Server.AddProject("Target 2", CloudCalls.Email);
                cloud.Server.AddUser("bob@example.test", "pw-2");
                ResultInfo res;
                Web.Request(Web.Methods.issueTagsEdit, out res, Web.PROJECT_ID_TAG, source, "op", "add", "tags", "[\"roof\",\"mep\"]");
                // Bob is invited so that the team copied to each target can be checked for his
                // address.
                Web.Request(Web.Methods.projectTeamRoleInvite, out res, Web.PROJECT_ID_TAG, source, "invitations", "[\"bob@example.test\"]", "role_id", "3");
                // A setting the source keeps (made on the website).
                var state = (CloudServer.State)typeof(CloudServer.Server).GetField("state", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cloud.Server);
                state.projects[source].settings["clashSyncSettings"] = Newtonsoft.Json.Linq.JToken.Parse("{\"interval\":5}");

                // The picker's list, in the viewer signed in (LoginScreen's sign-in).
                threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync(CloudCalls.Email, "pw", null);
                ViewerJobsTests.FramesUntil(() => login.IsCompleted);
                // Call returns the value the loader passes to done.
                var listed = CloudCalls.Call<List<ProjectWrapper>>(done => new CloudProjectsLoader(done));
                // Titles are sorted before comparing, so the order of the list does not matter.
                Assert.Equal(new[] { "Source", "Target 1", "Target 2" }, listed.Select(p => p.Title).OrderBy(t => t));
                // The import screen's target: the item of the open project (ImportSettingsProjectPicker).
                Assert.Contains(listed, p => p.Uuid == RevisionControl.GetProjectsListItem(new ProjectReference(open, null)).CloudUUID);

                var options = new Options(false);
                options.SetSourceProject(listed.Single(p => p.Title == "Source"));
                options.SetTargetProjects(listed.Where(p => p.Title != "Source").ToList());
                foreach (var o in new[] { OptionType.Tags, OptionType.UsersAndPermissions, OptionType.ClashSyncSettings })
                    options.SetOption(o, true);
                // The options picker's rights (OptionRightsLoader, taken by ApplyRightsData), then the transfer (TransferRequestHandler).
                var rights = CloudCalls.Call<List<TransferSettings.Responce>>(done =>
                    new OptionRightsLoader(options.sourceProject.Reference, options.targetProjects.ConvertAll(x => x.Uuid)).Load(done));
                foreach (ProjectWrapper target in options.targetProjects)
                    target.Rights = rights.Single(r => r.UUID == target.Uuid);
                // Built from the options and the rights just attached to each target.
                var requests = TransferRequestHandler.GetRequestsForTargets(options);
                var answer = CloudCalls.Call<ResultInfo>(done => TransferSettings.RequestRequest(options.sourceProject.Reference, requests, (result, list) => done(result)));
                Assert.True(answer.IsOk, answer.ToString());

                foreach (ProjectWrapper target in options.targetProjects)
                {
                    var header = Web.Request(Web.Methods.projectGet, out res, Web.PROJECT_ID_TAG, target.Reference.BucketName);
                    // The tags must arrive in the order the source added them: roof, then mep.
                    Assert.Equal(new[] { "roof", "mep" }, Enumerable.Range(0, header["issueTags"].Count).Select(i => (string)header["issueTags"][i]));
                    var team = Web.Request(Web.Methods.projectTeam, out res, Web.PROJECT_ID_TAG, target.Reference.BucketName)["entities"];
                    Assert.Contains("bob@example.test", Enumerable.Range(0, team.Count).Select(i => (string)team[i]["user"]["email"]));
                    // Read straight from the server state, where each target should now hold the
                    // source's interval of 5.
                    Assert.Equal(5, (int)state.projects[target.Reference.BucketName].settings["clashSyncSettings"]["interval"]);
                }
                // A token is good for one transfer.
                answer = CloudCalls.Call<ResultInfo>(done => TransferSettings.RequestRequest(options.sourceProject.Reference, requests, (result, list) => done(result)));
                Assert.Equal(Result.Forbidden, answer.res);
            }
        }

        [Fact]
        public void TheFinishedProjectListCanBeCancelledAsThePickersNextLoadDoes()
        {
            using (var cloud = new CloudCalls())
            {
                cloud.Server.AddProject("Source", CloudCalls.Email);
                threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync(CloudCalls.Email, "pw", null);
                ViewerJobsTests.FramesUntil(() => login.IsCompleted);
                CloudProjectsLoader loader = null;
                // The loader is captured inside the lambda so that it can be cancelled after its
                // list has arrived. The test passes as long as Cancel does not throw.
                var listed = CloudCalls.Call<List<ProjectWrapper>>(done => loader = new CloudProjectsLoader(done));
                Assert.Equal("Source", listed.Single().Title);
                // ImportSettingsProjectPicker.LoadProjectList cancels the previous (finished) loader.
                loader.Cancel();
            }
        }
    }
}
