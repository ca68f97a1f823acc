/*
 * Tests the service's named locks using the test process's own app and child apps started through
 * the shared fixture. requestLock turns the four callbacks of a lock request into tagged strings
 * in a BlockingCollection, so a test reads them in order with next. next fails the test if nothing
 * arrives within ServiceFixture.Wait. requestLockFrom makes another app take a project lock for
 * itself, and hands back an event the test can wait on. The service is shared by the "service"
 * collection, so tests end their requests with CancelRequest and kill the apps they start.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using DorviLin;
using ralveto;
using Xunit;

namespace Service.Tests
{
    /// <summary>S2: project and database locks of the service, granted, refused while held, released.</summary>
    [Collection("service")]
    public class LockTests
    {
        readonly ServiceFixture service;

        public LockTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>This app's lock request; its events ("lock", "busy N", "request_free N", "end R") in order.</summary>
        ProgressAsyncInterface requestLock(string method, string folder, BlockingCollection<string> events)
        {
            // The folder travels as a serialized MsgArg string. The busy and request_free events
            // carry the other peer's id, so tests can check who holds or wants the lock.
            return service.Me.appShare.rpc.requestLock(method, new MsgArg { asString = folder }.SerializeToBytes(),
                (p, peer) => events.Add("busy " + peer),
                p => events.Add("lock"),
                (p, peer) => events.Add("request_free " + peer),
                res => events.Add("end " + res));
        }

        static string next(BlockingCollection<string> events)
        {
            string e;
            // TryTake waits at most Wait, so a missing event fails this assertion instead of
            // blocking the test for ever.
            Assert.True(events.TryTake(out e, ServiceFixture.Wait), "no lock event");
            return e;
        }

        static ManualResetEvent requestLockFrom(AppMirrorClient app, string folder)
        {
            var locked = new ManualResetEvent(false);
            // The other app's TestApp.rpcRequestLock takes the project lock and answers its result
            // as an int. The event is set only when the call itself succeeded and the answered
            // lock result is Ok too.
            app.rpc.request("rpcRequestLock", new MsgArg { asString = folder }.SerializeToBytes(), (res, data) =>
            {
                if (res == RPC.Result.Ok && MsgArg.Deserialize(data).asInt.val == (int)RPC.Result.Ok)
                    locked.Set();
            });
            return locked;
        }

        [Fact]
        public void ALockIsGrantedRefusedWhileHeldAndPassedOnWhenReleased()
        {
            const string folder = "/Projects/Alpha";
            var events = new BlockingCollection<string>();
            var mine = requestLock("rpcLockHostProject", folder, events);
            Assert.Equal("lock", next(events));
            // The host state is polled until it turns true or Wait runs out, rather than read
            // once.
            Assert.True(SpinWait.SpinUntil(() => service.Me.appShare.IsLockHost("LockHostProject", folder), ServiceFixture.Wait));
            // Holding the project lock of this folder does not make the app host of its DB lock.
            Assert.False(service.Me.appShare.IsLockHost("LockHostDB", folder));

            // The DB lock of the same folder is another lock.
            var dbEvents = new BlockingCollection<string>();
            var db = requestLock("rpcLockHostDB", folder, dbEvents);
            Assert.Equal("lock", next(dbEvents));
            // The DB lock is released at once, so only the project lock stays held for the rest of
            // the test.
            db.CancelRequest();

            AppMirrorClient other;
            using (var process = service.StartApp(AppType.Revit, out other))
            {
                // Folders differing only in case share one lock: the other app waits, and the holder is asked to free it.
                var otherLocked = requestLockFrom(other, folder.ToUpperInvariant());
                Assert.Equal("request_free " + other.PeerID, next(events));
                // 300 ms without a set shows the other app is still waiting while this app holds
                // the lock.
                Assert.False(otherLocked.WaitOne(300));

                // Releasing the lock ends this request with "end Ok" and hands the lock to the
                // waiting app.
                mine.CancelRequest();
                Assert.Equal("end Ok", next(events));
                Assert.True(otherLocked.WaitOne(ServiceFixture.Wait));

                var again = new BlockingCollection<string>();
                var second = requestLock("rpcLockHostProject", folder, again);
                // The roles are now swapped: this app waits and is told busy with the new holder's
                // peer id.
                Assert.Equal("busy " + other.PeerID, next(again));
                second.CancelRequest();
                process.Kill();
            }
        }

        /// <summary>An edit task (rpcTaskEdit) goes to a ShareGUI the service starts, which works under the asker's DB lock while it is held.</summary>
        [Fact]
        public void AnEditTaskKnowsTheDbLockOfTheAppThatAskedIt()
        {
            // Sends rpcTaskEdit as a task with a true flag and two strings, and waits for its
            // answer. The ShareGUI's TestApp.rpcTaskEdit joins the strings with "|" and puts the
            // rpcRequestCheckDBState answer into asBinary.
            Func<MsgArg> edit = () =>
            {
                var done = new BlockingCollection<byte[]>();
                var arg = new MsgArg { asBool = new MsgArgBool { val = true }, asStrings = new MsgStrings { list = { "b1", "/p/gamma.vimproj" } } };
                service.Me.rpc.task(service.Me.appShare, "rpcTaskEdit", arg.SerializeToBytes(), (res, data) => done.Add(data), new ProgressAsync());
                byte[] answer;
                Assert.True(done.TryTake(out answer, ServiceFixture.Wait));
                return MsgArg.Deserialize(answer);
            };
            // The LocationGUI registry value points the service at a script that runs Program as a
            // ShareGUI. Dispose puts the old value back.
            using (var gui = new LaunchedProgram(AppType.ShareGUI, @"Software\Daltalia LLC\Evvirel4\Service", "LocationGUI"))
            {
                var events = new BlockingCollection<string>();
                // The DB lock is named "gamma", while the edited project is "/p/gamma.vimproj".
                // The test expects the DB state answer to count it as locked.
                var db = requestLock("rpcLockHostDB", "gamma", events);
                Assert.Equal("lock", next(events));
                var locked = edit();
                Assert.Equal("b1|/p/gamma.vimproj", locked.asString);
                Assert.Equal(new byte[] { 1 }, locked.asBinary);
                db.CancelRequest();
                Assert.Equal("end Ok", next(events));
                // After the release, the same task gets a 0 state.
                Assert.Equal(new byte[] { 0 }, edit().asBinary);
            }
            // The started ShareGUI ends once its link is dropped, so no GUI app is left for later
            // tests.
            ServiceFixture.Drop<AppShareGUIMirrorServer>();
        }

        [Fact]
        public void ALockHeldByAnAppThatDropsGoesToTheNextInLine()
        {
            const string folder = "/Projects/Beta";
            AppMirrorClient other;
            // There is no using block here; the process is killed explicitly below to play the
            // holder dropping out.
            var process = service.StartApp(AppType.Revit, out other);
            Assert.True(requestLockFrom(other, folder).WaitOne(ServiceFixture.Wait));

            var events = new BlockingCollection<string>();
            var mine = requestLock("rpcLockHostProject", folder, events);
            // This app is queued behind the other app. Killing the holder should pass the lock
            // straight to it.
            Assert.Equal("busy " + other.PeerID, next(events));
            process.Kill();
            Assert.Equal("lock", next(events));
            mine.CancelRequest();
        }
    }
}
