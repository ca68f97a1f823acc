using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using amazon.lib;

namespace BribeRo
{
    /// <summary>
    /// The project list of the export flow: the user's projects (cloud and local, as the cloud
    /// client lists them) with their kind and last change. Open answers the chosen project with
    /// true, Back answers false, closing the window answers null.
    /// </summary>
    public class ProjectsWindow : Window
    {
        readonly Projects projects = new Projects();
        readonly ListView list = new ListView();
        Action<RevisionControl.ProjectItem, bool?> answer;

        public ProjectsWindow()
        {
            App.SetWindowIco(this);
            Title = "Projects";
            Width = 640;
            Height = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "Title", Width = 300, DisplayMemberBinding = new Binding("Title") });
            view.Columns.Add(new GridViewColumn { Header = "Type", Width = 120, DisplayMemberBinding = new Binding("SType") });
            view.Columns.Add(new GridViewColumn { Header = "Modified", Width = 160, DisplayMemberBinding = new Binding("Modified") });
            list.View = view;
            list.ItemsSource = projects;
            list.SelectionMode = SelectionMode.Single;
            list.MouseDoubleClick += (s, e) => open();
            Content = Dialog.Page(list, Dialog.Button("Back", () => end(null, false)), Dialog.Button("Open", open, true));
            Closing += (s, e) => end(null, null);
        }

        /// <summary>Lists the projects as the cloud client reports them; answer gets the choice.</summary>
        public void Init(Action<RevisionControl.ProjectItem, bool?> answer)
        {
            this.answer = answer;
            RevisionControl.OnProjectsListAdded += projectsAdded;
            RevisionControl.Request_GetProjectsList(vim.UserInfo.CurrentTicket);
        }

        void projectsAdded(List<RevisionControl.ProjectItem> items)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var item in items)
                    if (!item.IsCloud || !(item.CloudArchived || item.CloudSuspended))
                        projects.Add(new UIProjectItem(item));
            }));
        }

        void open()
        {
            var item = list.SelectedItem as UIProjectItem;
            if (item != null)
                end(item, true);
        }

        void end(RevisionControl.ProjectItem item, bool? ok)
        {
            var done = answer;
            answer = null;
            if (done != null)
                done(item, ok);
        }

        /// <summary>Closes the window without answering (the flow goes on elsewhere).</summary>
        public void close()
        {
            answer = null;
            RevisionControl.OnProjectsListAdded -= projectsAdded;
            if (App.THIS != null && App.THIS.projectsWindow == this)
                App.THIS.projectsWindow = null;
            Close();
        }
    }
}
