using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using vim;

namespace BribeRo
{
    /// <summary>
    /// A message window with OK and Exit: the sync and disk-space notices. The owner sets the text
    /// (tblMessage) and what each button does.
    /// </summary>
    public class WinText : Window
    {
        public readonly TextBlock tblMessage = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };
        readonly ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        public Action btnOkClick;
        public Action btnExitClick;

        public WinText()
        {
            App.SetWindowIco(this);
            Width = 480;
            SizeToContent = SizeToContent.Height;
            MaxHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            scroll.Content = tblMessage;
            Content = Dialog.Page(scroll, Dialog.Button("OK", () => btnOkClick?.Invoke(), true), Dialog.Button("Exit", () => btnExitClick?.Invoke(), false, true));
        }

        /// <summary>Scrolls a long message by pixels rather than by lines.</summary>
        public void SetSmoothScroll()
        {
            scroll.CanContentScroll = false;
        }
    }

    /// <summary>
    /// Chooses the worksets a night export opens (export_params.night_worksets, by uuid) among the
    /// model's worksets; OK keeps the choice.
    /// </summary>
    public class WorksetsWindow : Window
    {
        readonly StackPanel items = new StackPanel();

        public WorksetsWindow(ExportParams exportParams, List<ExportWorkset> worksets)
        {
            App.SetWindowIco(this);
            Title = "Worksets";
            Width = 360;
            Height = 420;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var chosen = new HashSet<string>((exportParams.night_worksets ?? new List<ExportWorkset>()).Select(w => w.uuid));
            foreach (var workset in worksets ?? new List<ExportWorkset>())
                items.Children.Add(new CheckBox { Content = workset.name, Tag = workset.uuid, IsChecked = chosen.Contains(workset.uuid), Margin = new Thickness(4, 2, 4, 2) });
            Content = Dialog.Page(new ScrollViewer { Content = items }, Dialog.Button("OK", () =>
            {
                exportParams.night_worksets = items.Children.OfType<CheckBox>().Where(c => c.IsChecked == true)
                    .Select(c => new ExportWorkset { uuid = (string)c.Tag }).ToList();
                DialogResult = true;
            }, true), Dialog.Button("Cancel", null, false, true));
        }
    }
}
