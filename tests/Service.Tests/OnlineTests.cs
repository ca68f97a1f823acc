/*
 * Tests how the service's sign-in state reaches apps. call sends an RPC with a MsgOnline payload
 * (null when arg is null), asserts the call itself returned Ok, and decodes the answer. next takes
 * online messages collected from eventOnOnline, skipping any that don't match. The first test
 * signs in through the service's share app; the second signs in through one child app's own
 * process.
 */
using System;
using System.Collections.Concurrent;
using DorviLin;
using Xunit;

namespace Service.Tests
{
    /// <summary>S3: the service's sign-in state (from the cloud client) goes to every app.</summary>
    [Collection("service")]
    public class OnlineTests
    {
        readonly ServiceFixture service;

        public OnlineTests(ServiceFixture service)
        {
            this.service = service;
        }

        MsgOnline call(AppCommon target, string method, MsgOnline arg)
        {
            RPC.Result result;
            // The target is passed both as the peer to ask and as the app object the request goes
            // through.
            var data = Rpc.RequestBytes(target, target, method, arg == null ? null : MsgOnline.SerializeToBytes(arg), out result);
            Assert.Equal(RPC.Result.Ok, result);
            return MsgOnline.Deserialize(data);
        }

        static MsgOnline next(BlockingCollection<MsgOnline> seen, Func<MsgOnline, bool> which)
        {
            // Each TryTake waits up to Wait, so a steady stream of non-matching messages can
            // stretch the total wait well past Wait.
            for (MsgOnline msg; seen.TryTake(out msg, ServiceFixture.Wait);)
                if (which(msg))
                    return msg;
            throw new TimeoutException();
        }

        [Fact]
        public void ASignInOnTheServiceReachesEveryAppAndTheAppsThatJoinLater()
        {
            AppMirrorClient other, late;
            var seen = new BlockingCollection<MsgOnline>();
            Action<MsgOnline> onOnline = msg => seen.Add(msg);
            // The handler collects every state message the service sends this process. It is
            // removed at the end because the fixture outlives the test.
            service.Me.appShare.eventOnOnline += onOnline;
            using (var process = service.StartApp(AppType.Revit, out other))
            {
                // A wrong password gives a non-Ok result and no ticket.
                var refused = call(service.Me.appShare, "rpcRequestOnlineLogin", new MsgOnline { email = ServiceFixture.Email, pwd = "wrong" });
                Assert.NotEqual((int)amazon.lib.Result.Ok, refused.res);
                Assert.Null(refused.ticket);

                var answer = call(service.Me.appShare, "rpcRequestOnlineLogin", new MsgOnline { email = ServiceFixture.Email, pwd = ServiceFixture.Password });
                Assert.Equal((int)amazon.lib.Result.Ok, answer.res);
                Assert.Equal(ServiceFixture.Email, answer.email);
                // The sign-in message that carries the e-mail must also carry a non-empty ticket.
                Assert.False(string.IsNullOrEmpty(next(seen, msg => msg.email == ServiceFixture.Email).ticket));
                // rpcRequestOnlineSeen answers the last MsgOnline the app received from its share
                // mirror via OnConnected.
                Assert.Equal(ServiceFixture.Email, call(other, "rpcRequestOnlineSeen", null).email);
                // An app takes the state into its own process.
                Assert.Equal(ServiceFixture.Email, Rpc.Request(other, other, "rpcRequestSignedIn", null).asString);

                using (var lateProcess = service.StartApp(AppType.Revit, out late))
                {
                    // This app joined after the sign-in, yet it still sees the e-mail, so the
                    // service hands the current state to apps that join later.
                    Assert.Equal(ServiceFixture.Email, call(late, "rpcRequestOnlineSeen", null).email);

                    Assert.Equal((int)amazon.lib.Result.Ok, call(service.Me.appShare, "rpcRequestOnlineLogout", new MsgOnline()).res);
                    // Waits for the sign-out message, which is the one with a null e-mail.
                    next(seen, msg => msg.email == null);
                    // rpcRequestSignedIn answers null when the app's process is not logged in.
                    Assert.Null(Rpc.Request(late, late, "rpcRequestSignedIn", null).asString);
                    lateProcess.Kill();
                }
                process.Kill();
            }
            service.Me.appShare.eventOnOnline -= onOnline;
        }

        [Fact]
        public void ASignInMadeInOneAppReachesAnotherAndSoDoesTheSignOut()
        {
            AppMirrorClient one, two;
            using (var first = service.StartApp(AppType.Revit, out one))
            using (var second = service.StartApp(AppType.Viewer, out two))
            {
                var login = new MsgArg { asStrings = new MsgStrings { list = { ServiceFixture.Email, ServiceFixture.Password } } };
                // asStrings holds the e-mail, then the password. App one signs in through
                // RevisionControl in its own process.
                Assert.Equal((int)amazon.lib.Result.Ok, Rpc.Request(one, one, "rpcRequestSignIn", login).asInt.val);
                Assert.Equal(ServiceFixture.Email, call(two, "rpcRequestOnlineSeen", null).email);
                // The test process's own UserInfo shows the e-mail too, so the sign-in reached
                // this app as well.
                Assert.Equal(ServiceFixture.Email, vim.UserInfo.CurrentUserEMail);

                // An empty MsgArg has no asStrings, which TestApp.rpcRequestSignIn treats as a
                // request to sign out.
                Assert.Equal((int)amazon.lib.Result.Ok, Rpc.Request(one, one, "rpcRequestSignIn", new MsgArg()).asInt.val);
                Assert.Null(call(two, "rpcRequestOnlineSeen", null).email);
                first.Kill();
                second.Kill();
            }
        }
    }
}
