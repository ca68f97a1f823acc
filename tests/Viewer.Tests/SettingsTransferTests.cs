using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using ProjectReference = ralveto.ProjectReference;
using settings.transfer;
using Xunit;

namespace Viewer.Tests
{
    public class SettingsTransferTests
    {
        [Fact]
        public void TagsGoFromTheSourceIntoTheTarget()
        {
            using (var cloud = new CloudCalls())
            {
                string source = cloud.Server.AddProject("Source", CloudCalls.Email), target = cloud.Server.AddProject("Target", CloudCalls.Email);
                ResultInfo res;
                Web.Request(Web.Methods.issueTagsEdit, out res, Web.PROJECT_ID_TAG, source, "op", "add", "tags", "[\"roof\",\"mep\"]");
                Assert.True(res.IsOk, res.ToString());

                // The picker's rights loader, then the transfer of the checked option (as TransferRequestHandler sends it).
                var rights = CloudCalls.Call<List<TransferSettings.Responce>>(done =>
                    new OptionRightsLoader(new ProjectReference(source, null), new List<string> { target }).Load(done));
                var r = Assert.Single(rights);
                Assert.Equal(target, r.UUID);
                Assert.Equal(TransferSettings.Responce.Right.ALLOWED, r.GetRights(OptionType.Tags));
                var request = new TransferSettings.Request { UUID = target, token = r.token, options = { TransferRequestHandler.OptionName(OptionType.Tags) } };
                var answer = CloudCalls.Call<ResultInfo>(done =>
                    TransferSettings.RequestRequest(new ProjectReference(source, null), new List<TransferSettings.Request> { request }, (result, list) => done(result)));
                Assert.True(answer.IsOk, answer.ToString());

                var header = Web.Request(Web.Methods.projectGet, out res, Web.PROJECT_ID_TAG, target);
                Assert.Equal(new[] { "roof", "mep" }, Enumerable.Range(0, header["issueTags"].Count).Select(i => (string)header["issueTags"][i]));
                // A token is good for one transfer.
                answer = CloudCalls.Call<ResultInfo>(done =>
                    TransferSettings.RequestRequest(new ProjectReference(source, null), new List<TransferSettings.Request> { request }, (result, list) => done(result)));
                Assert.Equal(Result.Forbidden, answer.res);
            }
        }
    }
}
