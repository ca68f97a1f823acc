/*
 * Runs the Web client against a CloudFixture server that is created for each test and disposed
 * after it. signIn logs in and installs a UserInfo, built from the returned token and expiration,
 * as the static current user that later Web calls use. The tests then check which Result each
 * refusal maps to, and how a rejected ticket reaches synchronous calls and callback-based ones.
 */
using System;
using System.Net;
using System.Threading;
using amazon.lib;
using vim;
using Xunit;

namespace Core.Tests.Cloud
{
    /// <summary>
    /// The web API client against the local cloud server: how answers, refusals and rejected
    /// tickets reach the callers.
    /// </summary>
    public class WebTests : IDisposable
    {
        readonly CloudFixture cloud = new CloudFixture();

        public void Dispose()
        {
            cloud.Dispose();
        }

        static void signIn()
        {
            ResultInfo res;
            var data = Web.Request(Web.Methods.userLogin, out res, "email", CloudFixture.Email, "password", CloudFixture.Password);
            Assert.True(res.IsOk, res.ToString());
            // The ticket text is the email, token and expiration joined by ampersands, with empty
            // fields between the token and the expiration.
            var ticket = new Ticket(CloudFixture.Email + "&" + (string)data["token"] + "&&&&" + data["expiration"]);
            UserInfo.CurrentUser = new UserInfo(ticket, CloudFixture.Email, null);
        }

        [Fact]
        public void RefusalsOfTheServerComeBackAsResults()
        {
            ResultInfo res;
            Assert.Null(Web.Request(Web.Methods.userLogin, out res, "email", CloudFixture.Email, "password", "wrong"));
            Assert.Equal(Result.INCORRECT_AUTH, res.res);

            signIn();
            var data = Web.Request(Web.Methods.projectGet, out res, Web.PROJECT_ID_TAG, cloud.ProjectId);
            Assert.True(res.IsOk, res.ToString());
            Assert.Equal("Tower", (string)data["title"]);
            Assert.Equal(Result.None, Web.CheckTicket(UserInfo.CurrentTicket.Value));

            Web.Request(Web.Methods.userLicenses, out res);
            Assert.Equal(Result.UserRoleDenied, res.res);
            // An id the fixture does not hold yields DataNotFound as the result rather than an
            // exception.
            Web.Request(Web.Methods.projectGet, out res, Web.PROJECT_ID_TAG, "999");
            Assert.Equal(Result.DataNotFound, res.res);
        }

        [Fact]
        public void ARejectedTicketThrowsForSyncCallsAndAnswersOldTicketToAsyncOnes()
        {
            // Builds a ticket whose token the server does not know, with expiration 0, so the
            // server rejects it.
            UserInfo.CurrentUser = new UserInfo(new Ticket(CloudFixture.Email + "&unknown&&&&0"), CloudFixture.Email, null);
            ResultInfo res;
            var e = Assert.Throws<WebRequestWrapException>(() => Web.Request(Web.Methods.projectGetList, out res));
            Assert.Equal(HttpStatusCode.Unauthorized, e.Wrap.ResponseStatusCode);
            // After the 401 answer, CheckTicket reports the current ticket as old.
            Assert.Equal(Result.OLD_TICKET, Web.CheckTicket(UserInfo.CurrentTicket.Value));

            ResultInfo answered = new ResultInfo();
            var done = new ManualResetEvent(false);
            Web.RequestTry(Web.Methods.projectGetList, (r, data, sync) => { answered = r; done.Set(); });
            Assert.True(done.WaitOne(10000));
            Assert.Equal(Result.OLD_TICKET, answered.res);
            // A rejected ticket still leaves LastConnected true.
            Assert.True(Web.LastConnected);
        }
    }
}
