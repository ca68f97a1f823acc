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
            var ok = new Button { Content = "OK", Margin = new Thickness(6), Padding = new Thickness(16, 2, 16, 2), IsDefault = true };
            var exit = new Button { Content = "Exit", Margin = new Thickness(6), Padding = new Thickness(16, 2, 16, 2), IsCancel = true };
            ok.Click += (s, e) => btnOkClick?.Invoke();
            exit.Click += (s, e) => btnExitClick?.Invoke();
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(exit);
            scroll.Content = tblMessage;
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(scroll);
            Content = panel;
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
            var ok = new Button { Content = "OK", Margin = new Thickness(6), Padding = new Thickness(16, 2, 16, 2), IsDefault = true };
            var cancel = new Button { Content = "Cancel", Margin = new Thickness(6), Padding = new Thickness(16, 2, 16, 2), IsCancel = true };
            ok.Click += (s, e) =>
            {
                exportParams.night_worksets = items.Children.OfType<CheckBox>().Where(c => c.IsChecked == true)
                    .Select(c => new ExportWorkset { uuid = (string)c.Tag }).ToList();
                DialogResult = true;
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(new ScrollViewer { Content = items });
            Content = panel;
        }
    }
}
