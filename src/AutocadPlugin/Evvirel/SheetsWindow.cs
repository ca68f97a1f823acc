/*
 * Shows a dialog listing sheets as a check-box tree under one "All" root: components become branch
 * nodes and sheets become leaf nodes. The constructor builds the tree from the SSheets data first,
 * then restores earlier check marks by sheet id and recomputes each branch's three-state check
 * from its leaves. OK, Cancel and any other close all set the dialog result through makeResult,
 * whose flag makes only the first call count. After the dialog closes, the caller reads the
 * checked leaf sheets with GetSelectedSheets.
 */
namespace Evvirel
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Runtime = Autodesk.AutoCAD.Runtime;
    using Geometry = Autodesk.AutoCAD.Geometry;
    using vim = global::vim;
    using Xaml = System.Windows.Markup.XamlReader;
    using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;
    using fDialog = System.Windows.Forms.FolderBrowserDialog;
    using Path = System.IO.Path;
    using Path2 = System.IO.PathTooLongException;
    using BackgroundWorker = System.ComponentModel.BackgroundWorker;
    using XmlDocument = System.Xml.XmlDocument;
    using Directory = System.IO.Directory;
    using Xaml2 = System.Windows.DataTemplate;
    using Xaml3 = System.Windows.FrameworkElement;
    public partial class SheetsWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {

        /// <summary>
        /// Win32 values for the user32 imports and the help hook; the hook checks only
        /// WM_SYSCOMMAND and SC_CONTEXTHELP.
        /// </summary>
        private const uint WS_EX_CONTEXTHELP = 0x00000400;
        private const uint WS_MINIMIZEBOX = 0x00020000;
        private const uint WS_MAXIMIZEBOX = 0x00010000;
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOZORDER = 0x0004;
        private const int SWP_FRAMECHANGED = 0x0020;
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_CONTEXTHELP = 0xF180;

        /// <summary>
        /// Public flag that only the Cancel handler sets to true, so the caller can read it after
        /// the dialog closes.
        /// </summary>
        public bool prev = false;
        /// <summary>
        /// Guard read by makeResult: once it is set, later result assignments from nested OnClosing
        /// calls are ignored.
        /// </summary>
        private bool _makeResult = false;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowLong(IntPtr hwnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, uint newStyle);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }
        /// <summary>
        /// Window-procedure hook: it handles the caption help command by opening help and marking
        /// the message handled, and it returns zero for every message.
        /// </summary>
        private IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The low four bits of a system command's wParam are masked off before the compare, so
            // 0xF183 & 0xFFF0 = 0xF180 still matches SC_CONTEXTHELP.
            if (msg == WM_SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_CONTEXTHELP)
            {
                ShowHelp();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void Window_ContentRendered(object sender, EventArgs e) //метод в котором вычисляются размеры окна
        {
            // Switches to manual sizing after the first render so the clamped size below is kept
            // rather than recomputed from content.
            this.SizeToContent = System.Windows.SizeToContent.Manual;
            // Keeps a 60-pixel margin inside the work area: with a work area 1920 wide, a
            // 2000-wide window becomes 1860.
            if (this.Width > System.Windows.SystemParameters.WorkArea.Width - 60) this.Width = System.Windows.SystemParameters.WorkArea.Width - 60;
            if (this.Height > System.Windows.SystemParameters.WorkArea.Height - 60) this.Height = System.Windows.SystemParameters.WorkArea.Height - 60;
            // Only a negative Top is corrected, and it moves to 20; a window hanging off the
            // bottom keeps its position.
            if (this.Top < 0) this.Top = 20;
        }

        public SheetsWindow(vim.SSheets sheets, List<int> prevSelected)
        {
            InitializeComponent();
            this.Sheets = sheets;
            this.Nodes = new System.Collections.ObjectModel.ObservableCollection<Node>();
            this.treeView.ItemsSource = Nodes;
            // The tree must exist before CheckPrevious runs, because restoring checks walks Nodes.
            PopulateTree();
            // Null means nothing to restore, and nodes keep their default check state; the
            // caller's list object itself is kept as treeSelection.
            if (prevSelected == null)
                treeSelection = new List<int>();
            else
            {
                treeSelection = prevSelected;
                CheckPrevious(treeSelection);
            }
        }

        /// <summary>
        /// Sheet ids passed in by the caller; the dialog doesn't change them.
        /// </summary>
        private List<int> treeSelection { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<Node> Nodes { get; private set; }
        public vim.SSheets Sheets { get; set; }

        /// <summary>
        /// Assigning DialogResult closes the window and raises OnClosing again. _makeResult is set
        /// first, so that nested call returns without overwriting the result.
        /// </summary>
        private void makeResult(bool res)
        {
            if (_makeResult) return;

            _makeResult = true;
            this.DialogResult = res;
        }
        private void buttonOk_Click(object sender, System.Windows.RoutedEventArgs e)
        { //кнопка ОК
            // The result is set before Close, so the makeResult(false) in OnClosing returns early
            // and the true result stands.
            makeResult(true);
            this.Close();
        }
        private void buttonCancel_Click(object sender, System.Windows.RoutedEventArgs e) //кнопка CANCEL
        {
            // Set before closing so the caller sees it once ShowDialog returns; the close then
            // goes through the same makeResult path as OK.
            prev = true;
            makeResult(true);
            this.Close();
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Any close that didn't go through a button (for example by the window frame) reaches
            // here first and records false.
            makeResult(false);
            base.OnClosing(e);
        }

        /// <summary>
        /// Rebuilds from scratch; clearing Nodes first keeps repeated calls from stacking duplicate
        /// roots.
        /// </summary>
        private void PopulateTree()
        {
            //Populate tree view with data
            Nodes.Clear();
            Node root = new Node { Text = "All" };
            root.IsExpanded = true;
            PopulateTreeRecursive(root, Sheets);
            Nodes.Add(root);
            ExpandTree(Nodes, true);
        }

        /// <summary>
        /// Under each node, child components come first as branches (recursing into their own
        /// contents), then sheets as leaves that carry their SSheet; each new node gets its parent
        /// added to its Parent collection.
        /// </summary>
        private void PopulateTreeRecursive(Node node, vim.SSheets sheet)
        {
            foreach (var c in sheet.m_components)
            {
                Node n = new Node { Text = c.m_name };
                n.IsExpanded = true;
                n.Parent.Add(node);
                node.Children.Add(n);
                PopulateTreeRecursive(n, c);
            }
            foreach (var s in sheet.m_sheets)
            {
                Node n = new Node { Text = s.name, Sheet = s };
                n.IsExpanded = true;
                n.Parent.Add(node);
                node.Children.Add(n);
            }
        }

        /// <summary>
        /// An empty list checks every node. A non-empty list first clears all checks, then checks
        /// the matching leaves, then derives branch states from those leaves.
        /// </summary>
        private void CheckPrevious(List<int> prevSelected)
        {
            if (prevSelected == null)
                return;

            if (prevSelected.Count == 0)
                CheckedTree(this.Nodes, true);
            else
            {
                CheckedTree(this.Nodes, false);
                CheckRecursive(this.Nodes, prevSelected);
                if (this.Nodes != null && this.Nodes.Count > 0)
                    FixTreeNodesStates(this.Nodes[0]);
            }

        }

        /// <summary>
        /// Matches nodes to sheets by display text. GetSheetByName returns the first sheet with
        /// that name in search order, and that sheet's id is looked up in prevSelected.
        /// </summary>
        private void CheckRecursive(System.Collections.ObjectModel.ObservableCollection<Node> items, List<int> prevSelected)
        {
            if (items == null)
                return;

            foreach (Node n in items)
            {
                // Children are visited before the node itself, so the whole subtree is processed
                // first.
                if (n != null && n.Children.Count != 0)
                    CheckRecursive(n.Children, prevSelected);
                if (n == null)
                    continue;
                var sheet = GetSheetByName(Sheets, n.Text);

                if (sheet != null)
                {
                    if (prevSelected.Exists(x => x == sheet.id))
                        n.IsChecked = true;
                }
            }
        }


        /// <summary>
        /// Post-order pass that returns true, false or null (mixed) for a subtree. Any node whose
        /// text names a sheet returns its own IsChecked unchanged; branches are set from their
        /// children's results.
        /// </summary>
        private bool? FixTreeNodesStates(Node curNode)
        {
            if (curNode == null)
                return false;
            var sheet = GetSheetByName(Sheets, curNode.Text);
            if (sheet != null)
                return curNode.IsChecked;

            bool isChecked = false;
            bool isUnChecked = false;
            bool isNull = false;

            foreach (var child in curNode.Children)
            {
                // A null child counts as unchecked.
                bool? child1 = false;
                if (child != null)
                {
                    child1 = FixTreeNodesStates(child);
                }

                if (child1 == true)
                    isChecked = true;
                else if (child1 == null)
                    isNull = true;
                else
                    isUnChecked = true;
            }

            // Checked only when every child is checked: for example, children true, true give
            // true.
            if (isChecked && (!isNull && !isUnChecked))
            {
                curNode.IsChecked = true;
                return true;
            }
            // Mixed or indeterminate children give null: children true, false or a single null
            // child make the branch indeterminate.
            if (isNull || (isUnChecked && isChecked))
            {
                curNode.IsChecked = null;
                return null;
            }

            // Reached when all children are unchecked or there are no children, so an empty branch
            // ends up unchecked.
            curNode.IsChecked = false;
            return false;
        }

        /// <summary>
        /// Depth-first search: a level's own sheets are checked before its components are searched.
        /// The first match wins, and null is returned when no sheet has that name.
        /// </summary>
        private vim.SSheet GetSheetByName(vim.SSheets sheet, string name)
        {
            foreach (vim.SSheet s in sheet.m_sheets)
            {
                if (s == null)
                    continue;
                if (s.name == name)
                    return s;
            }

            foreach (vim.SSheets s in sheet.m_components)
            {
                if (s == null)
                    continue;
                var sheet2 = GetSheetByName(s, name);
                if (sheet2 != null) return sheet2;
            }
            return null;
        }

        public List<vim.SSheet> GetSelectedSheets(ref bool is_allselected)
        {
            // Starts as true and is cleared by any node, leaf or branch, whose IsChecked is
            // exactly false; indeterminate (null) nodes don't clear it.
            is_allselected = true;
            List<vim.SSheet> selection = new List<vim.SSheet>();
            GetSelectedNodesRecursive(this.Nodes, ref selection, ref is_allselected);
            return selection;
        }

        private void GetSelectedNodesRecursive(System.Collections.ObjectModel.ObservableCollection<Node> items, ref List<vim.SSheet> selection, ref bool is_selected)
        {
            if (items == null)
                return;

            foreach (Node n in items)
            {
                if (n != null && n.Children.Count != 0)
                    GetSelectedNodesRecursive(n.Children, ref selection, ref is_selected);
                if (n == null)
                    continue;
                // Only leaves that are fully checked and carry a sheet are collected, so branch
                // nodes never add entries.
                if (n.Children.Count == 0 && n.IsChecked == true && n.Sheet != null)
                    selection.Add(n.Sheet);
                if (n.IsChecked == false) is_selected = false;
            }
        }

        private void CheckedTree(System.Collections.ObjectModel.ObservableCollection<Node> items, bool isChecked)
        {
            // Sets the value on each node at every depth, including the root.
            foreach (Node n in items)
            {
                n.IsChecked = isChecked;
                if (n.Children.Count != 0)
                    CheckedTree(n.Children, isChecked);
            }
        }

        private void ExpandTree(System.Collections.ObjectModel.ObservableCollection<Node> items, bool isExpanded)
        {
            foreach (Node n in items)
            {
                n.IsExpanded = isExpanded;
                if (n.Children.Count != 0)
                    ExpandTree(n.Children, isExpanded);
            }
        }

        /// <summary>
        /// Preview fires before the click toggles the box, so the shared static
        /// CheckBoxId.checkBoxId holds this box's Uid when the check change is handled.
        /// </summary>
        private void CheckBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Windows.Controls.CheckBox cb = (System.Windows.Controls.CheckBox)sender;
            CheckBoxId.checkBoxId = cb.Uid;
        }

        private void treeView_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
        }

        private void bPreview_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdatePreview();
        }

        private void CanHelpExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // The help command is always available.
            e.CanExecute = true;
        }

        private void HelpExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            ShowHelp();
        }

        private void ShowHelp()
        {
            // Opens the help page with Process.Start, so the system's default handler for the
            // address is used.
            string url = "http://help.vendor.example/editor/exporting-from-autocad";
            System.Diagnostics.Process.Start(url);
        }
    }
}
