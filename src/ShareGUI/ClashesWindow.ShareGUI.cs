/*
 * Builds the clash window's helper pieces in code: a fade that shows or hides a panel, a veil that
 * blocks a page's input, and a modal status-mapping dialog. The dialog makes one combo box per
 * status in each direction, fills it from the enum names, preselects each box from the options
 * passed in, and writes the chosen indexes back into those options only when OK is pressed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Options = vim.SyncClashesOptions;

namespace BribeRo
{
    /// <summary>Shows and hides the clash window's pages with a short fade.</summary>
    public static class AnimationHelper
    {
        /// <summary>
        /// One duration shared by every fade, in and out.
        /// </summary>
        static readonly Duration fade = new Duration(TimeSpan.FromMilliseconds(150));

        /// <summary>Fades panel in (show) or out; completed runs when the fade ends.</summary>
        public static void ShowPanel(FrameworkElement panel, bool show, EventHandler completed)
        {
            // Only the target opacity is given, so the fade starts from the panel's current
            // opacity, and a show can take over smoothly from a hide that is still running.
            var animation = new DoubleAnimation(show ? 1.0 : 0.0, fade);
            animation.Completed += (s, e) =>
            {
                // A hidden panel is collapsed only once its fade-out ends, so it stays on screen
                // while fading; a shown panel is made visible before its fade-in for the same
                // reason.
                if (!show)
                    panel.Visibility = Visibility.Collapsed;
                completed?.Invoke(s, e);
            };
            if (show)
                panel.Visibility = Visibility.Visible;
            panel.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        /// <summary>Shows (disable) or hides the veil that keeps a page from input.</summary>
        public static void ShowDisable(FrameworkElement veil, bool disable)
        {
            veil.Visibility = disable ? Visibility.Visible : Visibility.Collapsed;
            // Hit testing follows visibility, so a shown veil takes the mouse input itself and a
            // collapsed one lets it through.
            veil.IsHitTestVisible = disable;
        }
    }

    /// <summary>
    /// The clash sync's status mapping: for each clash status the issue status it brings (or
    /// Ignore), and for each issue status the clash status it brings (or Keep). OK writes it into
    /// the options given.
    /// </summary>
    public class SyncClashesOptions : Window
    {
        /// <summary>
        /// One box per clash status (NUM of them), each choosing the issue status that clash status
        /// brings.
        /// </summary>
        readonly ComboBox[] n2r = new ComboBox[(int)Options.StatusNEnum.NUM];
        /// <summary>
        /// One box per issue status whose value is below Ignore, each choosing the clash status
        /// that issue status brings.
        /// </summary>
        readonly ComboBox[] r2n = new ComboBox[(int)Options.StatusREnum.Ignore];

        public SyncClashesOptions(Options options)
        {
            App.SetWindowIco(this);
            Title = "Status mapping";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var grid = new Grid { Margin = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            int row = 0;
            // Each call adds one grid row with the label in column 0 and the box in column 1, then
            // advances the shared row counter.
            Action<string, ComboBox> addRow = (label, box) =>
            {
                grid.RowDefinitions.Add(new RowDefinition());
                var text = new TextBlock { Text = label, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(text, row);
                Grid.SetRow(box, row);
                Grid.SetColumn(box, 1);
                grid.Children.Add(text);
                grid.Children.Add(box);
                ++row;
            };
            // Enum.GetNames orders names by their values, so after the Take, index i in the list
            // is the status whose value is i. That lets SelectedIndex and the stored ints serve as
            // enum values directly.
            var issueStatuses = Enum.GetNames(typeof(Options.StatusREnum)).Take((int)Options.StatusREnum.NUM).ToList();
            // Keep is appended at index NUM, so a GetR2N answer of NUM selects it; with three
            // clash statuses, for example, Keep is item 3.
            var clashStatuses = Enum.GetNames(typeof(Options.StatusNEnum)).Take((int)Options.StatusNEnum.NUM).Concat(new[] { "Keep" }).ToList();
            for (int n = 0; n < n2r.Length; ++n)
            {
                n2r[n] = new ComboBox { ItemsSource = issueStatuses, Margin = new Thickness(4), MinWidth = 120 };
                n2r[n].SelectedIndex = (int)options.GetN2R(Options.StatusREnum.Ignore, (Options.StatusNEnum)n);
                addRow("Clash " + (Options.StatusNEnum)n + " ->", n2r[n]);
            }
            for (int r = 0; r < r2n.Length; ++r)
            {
                r2n[r] = new ComboBox { ItemsSource = clashStatuses, Margin = new Thickness(4), MinWidth = 120 };
                r2n[r].SelectedIndex = (int)options.GetR2N((Options.StatusREnum)r, Options.StatusNEnum.NUM);
                addRow("Issue " + (Options.StatusREnum)r + " ->", r2n[r]);
            }
            Content = Dialog.Page(grid, Dialog.Button("OK", () =>
            {
                options.n2r = n2r.Select(b => b.SelectedIndex).ToList();
                options.r2n = r2n.Select(b => b.SelectedIndex).ToList();
                // Setting DialogResult closes the modal window with a true result; Cancel, marked
                // IsCancel, closes it without touching the options.
                DialogResult = true;
            }, true), Dialog.Button("Cancel", null, false, true));
        }
    }
}
