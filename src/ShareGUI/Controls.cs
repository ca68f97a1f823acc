using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BribeRo
{
    /// <summary>
    /// The sign-in button of the windows' title bars: the suite's Evvirel.SignButton showing the
    /// signed-in user (name, avatar) and whether the cloud is reachable.
    /// </summary>
    public class SignButton : Evvirel.SignButton
    {
        public void updateProperties()
        {
            var user = vim.UserInfo.IsLogin ? vim.UserInfo.CurrentUser : null;
            UserName = user == null ? null : user.FullName;
            updateProperties(user != null && amazon.lib.Web.IsConnected == true, user == null ? null : user.AvatarUrl);
        }
    }

    /// <summary>A button that stays pressed while IsSelected (the clash filter's toggle).</summary>
    public class ImageButton : ToggleButton
    {
        public bool IsSelected
        {
            get { return IsChecked == true; }
            set { IsChecked = value; }
        }

        protected override void OnToggle()
        {
            // The Click handler decides whether the state changes.
        }
    }

    /// <summary>The dialogs' parts: a button, and a page with its buttons in a row at the bottom right.</summary>
    public static class Dialog
    {
        public static Button Button(string text, Action click, bool isDefault = false, bool isCancel = false)
        {
            var button = new Button { Content = text, Margin = new Thickness(6), Padding = new Thickness(16, 2, 16, 2), IsDefault = isDefault, IsCancel = isCancel };
            if (click != null)
                button.Click += (s, e) => click();
            return button;
        }

        public static DockPanel Page(UIElement content, params Button[] buttons)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var button in buttons)
                row.Children.Add(button);
            var page = new DockPanel();
            DockPanel.SetDock(row, Dock.Bottom);
            page.Children.Add(row);
            page.Children.Add(content);
            return page;
        }
    }

    /// <summary>The busy indicator of the wait page.</summary>
    public class CircularProgressBar : ProgressBar
    {
        public CircularProgressBar()
        {
            IsIndeterminate = true;
            Width = 120;
            Height = 6;
        }
    }

    /// <summary>
    /// The pick-list page over the clash list: every item with a check box; OK writes the checked
    /// items into the caller's list, Cancel leaves it. Base of the tags and watchers pages.
    /// </summary>
    public class MarkersDialogList : UserControl
    {
        protected readonly StackPanel items = new StackPanel();
        protected readonly CheckBox crossBox = new CheckBox { Content = "Match all", Margin = new Thickness(4) };
        readonly TextBox newItem = new TextBox { Margin = new Thickness(4) };
        List<string> selected;
        Action<bool> done;

        public MarkersDialogList()
        {
            newItem.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter && !string.IsNullOrWhiteSpace(newItem.Text))
                {
                    add(newItem.Text.Trim(), true, false);
                    newItem.Text = null;
                }
            };
            var list = new DockPanel();
            DockPanel.SetDock(crossBox, Dock.Top);
            DockPanel.SetDock(newItem, Dock.Top);
            list.Children.Add(crossBox);
            list.Children.Add(newItem);
            list.Children.Add(new ScrollViewer { Content = items });
            var page = Dialog.Page(list, Dialog.Button("OK", () => end(true), true), Dialog.Button("Cancel", () => end(false), false, true));
            page.Background = System.Windows.Media.Brushes.White;
            Content = page;
        }

        protected void init(List<string> all, List<string> selected, bool single, bool allowNew, Action<bool> done)
        {
            this.selected = selected;
            this.done = done;
            newItem.Visibility = allowNew ? Visibility.Visible : Visibility.Collapsed;
            items.Children.Clear();
            foreach (var item in all)
                add(item, selected.Contains(item), single);
        }

        void add(string item, bool isChecked, bool single)
        {
            ToggleButton box = single ? new RadioButton { GroupName = "single" } : new CheckBox();
            box.Content = item;
            box.IsChecked = isChecked;
            box.Margin = new Thickness(4, 2, 4, 2);
            items.Children.Add(box);
        }

        void end(bool ok)
        {
            if (ok)
            {
                selected.Clear();
                foreach (ToggleButton box in items.Children)
                    if (box.IsChecked == true)
                        selected.Add((string)box.Content);
            }
            done?.Invoke(ok);
        }
    }

    /// <summary>
    /// Picks tags or filter values; cross (when not null) is the "match all" choice; sort lists the
    /// values alphabetically (a fixed list such as the statuses keeps its order).
    /// </summary>
    public class MarkersDialogTags : MarkersDialogList
    {
        public void Init(List<string> all, List<string> selected, bool? cross, bool allowNew, Action<bool, bool?> done, bool sort = false)
        {
            crossBox.Visibility = cross.HasValue ? Visibility.Visible : Visibility.Collapsed;
            crossBox.IsChecked = cross;
            if (sort)
                all.Sort(StringComparer.CurrentCultureIgnoreCase);
            init(all, selected, false, allowNew, ok => done(ok, cross.HasValue ? crossBox.IsChecked : null));
        }
    }

    /// <summary>Picks team members by e-mail: one (an assignee) or several (watchers, a filter).</summary>
    public class MarkersDialogWatchers : MarkersDialogList
    {
        public void Init(List<string> emails, List<string> selected, bool single, Action<bool> done, bool filter = false)
        {
            crossBox.Visibility = Visibility.Collapsed;
            init(emails, selected, single, false, done);
        }
    }
}
