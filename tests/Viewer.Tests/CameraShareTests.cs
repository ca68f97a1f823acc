using System.Reflection;
using amazon.lib.Notifier;
using aux;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    public class CameraShareTests
    {
        static void Set(object target, string property, object value)
        {
            target.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
        }

        static void Call(object target, System.Type type, string method, params object[] args)
        {
            type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        /// <summary>
        /// The player's network client in a project room with Bob: Ann, the camera-share master, swaps with Bob
        /// (OpCameraShare_SwapSlave), so Ann follows Bob's camera with his field of view, and keeps hers from before
        /// sharing for when she stops following.
        /// </summary>
        [Fact]
        public void AMasterThatBecomesASlaveTakesTheNewMastersViewAndGetsItsOwnBackAfter()
        {
            ViewerJobsTests.StartViewer();
            Scene.vimRoot = new GameObject("vimRoot", typeof(Scene2)).GetComponent<Scene2>();
            try
            {
                var client = Singleton<NetworkControl>.Instance.Client;
                NetworkUser ann = client.CreateUser("ann@example.test", "Ann", "", "", "ann@example.test");
                NetworkUser bob = client.CreateUser("bob@example.test", "Bob", "", "", "bob@example.test");
                Set(ann, "ActorID", 1);
                Set(bob, "ActorID", 2);
                var room = new EvvirelRoom();
                room.Users[ann.UserId] = ann;
                room.Users[bob.UserId] = bob;
                client.LocalEvvirelPlayer.ActorID = 1;
                room.Players[1] = client.LocalEvvirelPlayer;
                var bobPlayer = new EvvirelPlayer { ActorID = 2 };
                bobPlayer.CustomProperties[14] = new Notifier.protocol.Obj(30f);
                room.Players[2] = bobPlayer;
                Set(client, "LocalUser", ann);
                Set(client, "CurrentEvvirelRoom", room);
                var settings = Singleton<SettingsService>.Instance.CurrentSettings;
                settings.FOV = 60f;

                // Bob follows Ann: she is the master (as the notification service tells her client).
                Set(bob, "CameraShare_Master", ann);
                Call(ann, typeof(NetworkUser), "SetCameraShareState", NetworkUser.CameraShareState.Master);
                Call(client, typeof(NetworkClient), "OnCameraShare_LocalUser_State", NetworkUser.CameraShareState.Master);

                Call(client, typeof(NetworkBaseClient), "OpCameraShare_SwapSlave", bob);
                Assert.Equal(NetworkUser.CameraShareState.Slave, ann.CameraShare_State);
                Assert.Equal(30f, settings.FOV);

                // The view Ann gets back when she stops following (that step goes on to the scene file's tooltip, absent here).
                Assert.Equal(60f, typeof(NetworkClient).GetField("freeFOV", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client));
            }
            finally
            {
                Scene.vimRoot = null;
                ViewerJobsTests.StopViewer();
            }
        }
    }
}
