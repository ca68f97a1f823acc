/*
 * Checks that a name saved in the profile tab reaches the cloud replacement and is loaded by a
 * fresh viewer that signs in on its own. The helpers build each field as a component on a new
 * GameObject, put it into the controller's private fields by reflection and then initialize the
 * controller, as the scene would. The test first saves with empty names to see the validation
 * message, then saves a real name. It then stops the viewer, signs in again with a direct login
 * request, and starts a new viewer whose tab refreshes from the server.
 */
using System.Reflection;
using amazon.lib;
using ui.screens;
using ui.text;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>The profile tab (ProfileScreen's ProfileTabController): its Save and Refresh through the cloud replacement.</summary>
    public class ProfileTests
    {
        /// <summary>An element of the scene file, as iGUI creates it.</summary>
        static T element<T>(string name) where T : ui.common.Element
        {
            // onCreate is called by hand because these elements are made in code rather than
            // loaded from the scene.
            var e = new GameObject(name).AddComponent<T>();
            e.onCreate();
            return e;
        }

        /// <summary>The tab with its name, e-mail, save and message fields, as the scene file gives them.</summary>
        static ProfileTabController tab(out TextControl first, out TextControl last, out ui.common.Element save, out ui.common.Element error, out ui.common.Element info)
        {
            var t = new ProfileTabController();
            first = element<TextControl>("First");
            last = element<TextControl>("Last");
            var email = element<TextControl>("Email");
            save = element<ui.common.Element>("Save");
            error = element<ui.common.Element>("Error");
            info = element<ui.common.Element>("Info");
            // Holds pairs of private field name and the element to put in it; the loop steps
            // through them two at a time.
            var fields = new object[] { "firstNameField", first, "lastNameField", last, "emailField", email, "saveButton", save, "errorLabel", error, "infoLabel", info };
            for (int i = 0; i < fields.Length; i += 2)
                typeof(ProfileTabController).GetField((string)fields[i], BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, fields[i + 1]);
            // Initialize runs only after every field is set, so it finds them all filled.
            t.Initialize(element<ui.common.Element>("Holder"));
            // The e-mail field holds the replacement's account, as the tab of a signed-in user
            // would.
            email.Value = CloudCalls.Email;
            return t;
        }

        [Fact]
        public void ANameSavedInTheProfileIsShownByANewViewerOnAnotherComputer()
        {
            using (var cloud = new CloudCalls())
            {
                TextControl first, last;
                ui.common.Element save, error, info;
                tab(out first, out last, out save, out error, out info);
                save.FireOnClick();
                // With both names empty, Save shows this message.
                Assert.Equal("Enter your name.", error.Title);
                first.Value = "Ann";
                last.Value = "Lee";
                save.FireOnClick();
                // Waits until either label gets text, meaning the save has answered; an empty
                // error then means it succeeded.
                ViewerJobsTests.FramesUntil(() => !string.IsNullOrEmpty(info.Title + error.Title), "save");
                Assert.Equal("", error.Title);

                // Another computer signs in and starts its viewer: its profile shows the name.
                ViewerJobsTests.StopViewer();
                ResultInfo res;
                var data = Web.Request(Web.Methods.userLogin, out res, "email", CloudCalls.Email, "password", "pw");
                // The ticket string joins the e-mail, the token from the login reply and its
                // expiration with ampersands, leaving three empty parts between token and
                // expiration.
                vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket(CloudCalls.Email + "&" + (string)data["token"] + "&&&&" + data["expiration"]), CloudCalls.Email, null);
                ViewerJobsTests.StartViewer();
                var shown = tab(out first, out last, out save, out error, out info);
                shown.Refresh();
                // The refresh is asynchronous, so frames are pumped until the first name is filled
                // in.
                ViewerJobsTests.FramesUntil(() => first.Value != "", "profile");
                Assert.Equal("Ann Lee", first.Value + " " + last.Value);
            }
        }
    }
}
