/*
 * Dialog that shows the sheet hierarchy as a checkbox tree and reports which sheets are checked.
 * The constructor builds Node objects from the vim.SSheets groups and sheets, then restores an
 * earlier selection of sheet guids. Group checkboxes are then recomputed bottom-up as checked,
 * unchecked or indeterminate. OK and Cancel both close with DialogResult true, Cancel also setting
 * prev, while a close by any other route yields false. Afterwards GetSelectedSheets collects the
 * checked sheet leaves; sheet nodes are matched to sheets by their displayed name.
 */
namespace Evvirel
{
    //WPF
    using System.Windows;
    using System;

    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;

    using System.Windows.Controls;
    using System.Runtime.InteropServices;
    using System.Windows.Interop;



    public partial class SheetsWindow : Window
    {
        [DllImport("user32.dll")]
        static extern uint GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, uint newStyle);
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter,
           int x, int y, int width, int height, uint flags);

        const uint WS_EX_CONTEXTHELP = 0x400;
        const uint WS_MINIMIZEBOX = 0x00020000;
        const uint WS_MAXIMIZEBOX = 0x00010000;

        const int GWL_STYLE = -16;
        const int GWL_EXSTYLE = -20;

        const int SWP_NOSIZE = 0x0001;
        const int SWP_NOMOVE = 0x0002;
        const int SWP_NOZORDER = 0x0004;
        const int SWP_FRAMECHANGED = 0x0020;

        const int WM_SYSCOMMAND = 0x0112;
        const int SC_CONTEXTHELP = 0xF180;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }
        /// <summary>
        /// Handles the title-bar help command. The low four bits of the WM_SYSCOMMAND parameter are
        /// masked off before comparing with SC_CONTEXTHELP, and the message is marked handled once
        /// help is shown.
        /// </summary>
        IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_CONTEXTHELP)
            {
                ShowHelp();
                handled = true;
            }
            return IntPtr.Zero;
        }

        List<string> treeSelection { get; set; }
        public ObservableCollection<Node> Nodes { get; private set; }

        public vim.SSheets Sheets { get; set; }

        /// <summary>
        /// Set on the first makeResult call; later calls change nothing.
        /// </summary>
        private bool _makeResult = false;
        /// <summary>
        /// Assigns DialogResult only once, so the true set by a button survives the
        /// makeResult(false) that OnClosing makes during the same close. WPF accepts DialogResult
        /// only on a window shown with ShowDialog.
        /// </summary>
        private void makeResult(bool res)
        {
            if (_makeResult)
                return;
            _makeResult = true;
            DialogResult = res;
        }
        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            // Once content is rendered, automatic sizing is turned off so the clamps below hold.
            // Each dimension is capped at the work area minus 60, so a window 2000 wide on a 1920
            // work area becomes 1860. A window whose top is above the screen is moved to 20.
            SizeToContent = System.Windows.SizeToContent.Manual;
            if (this.Width > System.Windows.SystemParameters.WorkArea.Width - 60)
                this.Width = System.Windows.SystemParameters.WorkArea.Width - 60;
            if (this.Height > System.Windows.SystemParameters.WorkArea.Height - 60)
                this.Height = System.Windows.SystemParameters.WorkArea.Height - 60;

            if (Top < 0)
                Top = 20;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            makeResult(true);
            Close();
        }

        public bool prev = false;
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel still yields DialogResult true; only prev tells this path apart from OK.
            prev = true;
            makeResult(true);
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close. After a button click makeResult has already run, so this false
            // is ignored; only closes by other routes, such as the title-bar close button, report
            // false.
            makeResult(false);
            base.OnClosing(e);
        }

        public SheetsWindow(vim.SSheets sheets, List<string> prevSelected)
        {
            InitializeComponent();
            Sheets = sheets;
            Nodes = new ObservableCollection<Node>();
            // Nodes must be bound and filled before the previous selection is applied, since
            // CheckPrevious walks Nodes.
            treeView.ItemsSource = Nodes;
            PopulateTree();

            // With no previous selection, an empty list is stored and the tree stays as
            // PopulateTree built it. An empty but non-null list instead checks every node in
            // CheckPrevious.
            if (prevSelected == null)
                treeSelection = new List<string>();
            else
            {
                treeSelection = prevSelected;
                CheckPrevious(treeSelection);
            }
        }

        private void PopulateTree()
        {
            Nodes.Clear();

            // A single root labelled All holds the whole hierarchy, so Nodes has exactly one
            // top-level item after this call.
            Node nodeRoot = new Node { Text = "All" };
            nodeRoot.IsExpanded = true;
            PopulateTreeRecursive(nodeRoot, this.Sheets);


            Nodes.Add(nodeRoot);
            ExpandTree(Nodes, true);
        }

        private void PopulateTreeRecursive(Node node, vim.SSheets sheet)
        {
            // Groups (m_components) come first and recurse. Sheets become leaves that carry their
            // SSheet in Sheet, which GetSelectedNodesRecursive reads later.
            foreach (var sh in sheet.m_components)
            {
                Node nodeSheetS = new Node { Text = sh.m_name };
                nodeSheetS.IsExpanded = true;
                nodeSheetS.Parent.Add(node);
                node.Children.Add(nodeSheetS);

                PopulateTreeRecursive(nodeSheetS, sh);
            }

            foreach (var sh in sheet.m_sheets)
            {
                Node nodeSheetS = new Node { Text = sh.name, Sheet = sh };
                nodeSheetS.IsExpanded = true;
                nodeSheetS.Parent.Add(node);
                node.Children.Add(nodeSheetS);
            }
        }

        private void CheckPrevious(List<string> prevSelected)
        {
            if (prevSelected == null)
                return;

            if (prevSelected.Count == 0)
            {
                CheckedTree(Nodes, true);
                return;
            }
            else
            {
                // Everything is cleared, matching leaves are checked, and then group states are
                // derived from their children, starting at the root.
                CheckedTree(Nodes, false);
                CheckRecursive(Nodes, prevSelected);
                if (Nodes != null && Nodes.Count > 0)
                    FixTreeNodesStates(Nodes[0]);
            }
        }

        private void CheckRecursive(ObservableCollection<Node> items, List<string> prevSelected)
        {
            if (items == null)
                return;
            foreach (Node node in items)
            {
                if (node != null && node.Children.Count != 0)
                    CheckRecursive(node.Children, prevSelected);

                if (node != null)
                {
                    // Matching goes through the displayed name. GetSheetByName returns the first
                    // sheet with that name, so with duplicate names every node bearing it follows
                    // the guid of that first sheet. A group node whose text equals a sheet name is
                    // checked the same way.
                    var g = GetSheetByName(Sheets, node.Text);

                    if (g != null && prevSelected.Exists(x => x == g.guid))
                        node.IsChecked = true;
                }
            }
        }
        /// <summary>
        /// Post-order tri-state pass; a node whose text names a sheet returns its own state
        /// unchanged. Any other node becomes true when all children are true, null when any child
        /// is null or the children are mixed, and false otherwise, including when it has no
        /// children. Children true and false give null; children true and true give true. A null
        /// child counts as false.
        /// </summary>
        private bool? FixTreeNodesStates(Node curNode)
        {
            if (curNode == null)
                return false;

            var g = GetSheetByName(Sheets, curNode.Text);
            if (g != null) // if it's a sheet return it's state
                return curNode.IsChecked;

            bool anyTrue = false, anyIndet = false, anyFalse = false;
            foreach (Node node in curNode.Children)
            {
                bool? status = false;
                if (node != null) // state TRUE / UNCHECK / INTIMATE
                    status = FixTreeNodesStates(node);

                if (status == true)
                    anyTrue = true;
                else if (status == null)
                    anyIndet = true;
                else
                    anyFalse = true;
            }

            if (anyTrue && !anyIndet && !anyFalse)
            {
                curNode.IsChecked = true;
                return true;
            }
            if (anyIndet || (anyTrue && anyFalse))
            {
                curNode.IsChecked = null;
                return null;
            }

            curNode.IsChecked = false;
            return false;
        }

        /// <summary>
        /// Depth-first search that checks a group's own sheets before descending into its
        /// sub-groups. The first match wins, and null comes back when nothing matches.
        /// </summary>
        private vim.SSheet GetSheetByName(vim.SSheets sheet, string name)
        {
            foreach (var s in sheet.m_sheets)
            {
                if (s != null)
                {
                    if (s.name == name)
                        return s;
                }
            }
            foreach (var secS in sheet.m_components)
            {
                if (secS != null)
                {
                    var s = GetSheetByName(secS, name);
                    if (s != null)
                        return s;
                }
            }
            return null;
        }


        /// <summary>
        /// Returns checked leaves in tree order; indeterminate nodes and leaves without a Sheet,
        /// such as empty groups, are skipped.
        /// </summary>
        public List<vim.SSheet> GetSelectedSheets()
        {
            List<vim.SSheet> selection = new List<vim.SSheet>();
            GetSelectedNodesRecursive(Nodes, ref selection);
            return selection;
        }

        private void GetSelectedNodesRecursive(ObservableCollection<Node> items, ref List<vim.SSheet> selection)
        {
            if (items == null)
                return;
            foreach (Node node in items)
            {
                if (node != null && node.Children.Count != 0)
                    GetSelectedNodesRecursive(node.Children, ref selection);

                if (node != null && node.Children.Count == 0)
                    if (node.IsChecked == true)
                        if (node.Sheet != null)
                            selection.Add(node.Sheet);
            }
        }


        /// <summary>
        /// Sets every node below, nested ones included, to the given state, with no tri-state
        /// recalculation.
        /// </summary>
        private void CheckedTree(ObservableCollection<Node> items, bool isChecked)
        {
            foreach (Node node in items)
            {
                node.IsChecked = isChecked;
                if (node.Children.Count != 0)
                    CheckedTree(node.Children, isChecked);
            }
        }

        private void ExpandTree(ObservableCollection<Node> items, bool isExpanded)
        {
            foreach (Node node in items)
            {
                node.IsExpanded = isExpanded;
                if (node.Children.Count != 0)
                    ExpandTree(node.Children, isExpanded);
            }
        }

        private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Runs in the tunnelling preview phase, before the checkbox handles the click. The
            // clicked checkbox's Uid is therefore stored in CheckBoxId.checkBoxId before its state
            // changes.
            CheckBoxId.checkBoxId = ((CheckBox)sender).Uid;
        }

        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
        }

        private void bPreview_Checked(object sender, RoutedEventArgs e)
        {
            UpdatePreview();
        }

        private void CanHelpExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The help command is always enabled.
            e.CanExecute = true;
        }

        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ShowHelp();
        }

        private void ShowHelp()
        {
            System.Diagnostics.Process.Start("http://help.docs.example/editor/export-from-archicad");
        }
    }

}
