/*
 * Shows a dialog where the user ticks which open sheets to export, with an optional thumbnail
 * preview. The constructor builds a tree with one "All" root and one child per PREV_SHEET, then
 * restores an earlier selection given as GUID strings. An empty list checks everything, while a
 * non-empty one checks the matching sheets and recomputes the root's tri-state. On OK, Cancel or
 * closing, makeResult runs once and copies each checked child into the matching
 * PREV_SHEET.IsChecked, so callers read the outcome from SheetsList together with DialogResult and
 * prev.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using Autodesk.Navisworks.Api;
using amazon.lib;
using vim;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Evvirel
{
    /// <summary>
    /// Логика взаимодействия для SheetsWindow.xaml
    /// </summary>
    public partial class SheetsWindow : Window
    {
		#region message box stuff

		/// <summary>
		/// Win32 style, window-position and system-command values; HelpHook uses WM_SYSCOMMAND and
		/// SC_CONTEXTHELP.
		/// </summary>
		const uint WS_EX_CONTEXTHELP = 0x00000400;
		const uint WS_MINIMIZEBOX = 0x00020000;
		const uint WS_MAXIMIZEBOX = 0x00010000;
		const int GWL_STYLE = (-16);
		const int GWL_EXSTYLE = (-20);
		const int SWP_NOSIZE = 0x0001;
		const int SWP_NOMOVE = 0x0002;
		const int SWP_NOZORDER = 0x0004;
		const int SWP_FRAMECHANGED = 0x0020;
		const int WM_SYSCOMMAND = 0x0112;
		const int SC_CONTEXTHELP = 0xF180;

		[DllImport("user32.dll")]
		private static extern uint GetWindowLong(IntPtr hwnd, int index);

		[DllImport("user32.dll")]
		private static extern int SetWindowLong(IntPtr hwnd, int index, uint newStyle);

		[DllImport("user32.dll")]
		private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

		#endregion

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
		}

		/// <summary>
		/// Window message hook: a system command of type SC_CONTEXTHELP opens help and is marked
		/// handled. The low four bits of wParam are masked off because Windows uses them internally
		/// for system commands. Returns zero for every message.
		/// </summary>
		private IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg == WM_SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_CONTEXTHELP)
			{
				ShowHelp();
				handled = true;
			}
			return IntPtr.Zero;
		}

        /// <summary>
        /// Once the content has been measured, sizing switches to manual so the clamped size
        /// sticks. The window is then kept 60 units smaller than the work area in each direction;
        /// with a 1920-wide work area, a 2000-wide window shrinks to 1860. A window placed above
        /// the top edge is moved down to 20.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            SizeToContent = System.Windows.SizeToContent.Manual;

            if (Width > (System.Windows.SystemParameters.WorkArea.Width - 60))
            {
				Width = (System.Windows.SystemParameters.WorkArea.Width - 60);
            }

            if (Height > (System.Windows.SystemParameters.WorkArea.Height - 60))
            {
				Height = (System.Windows.SystemParameters.WorkArea.Height - 60);
            }

			if (Top < 0)
			{
				Top = 20;
			}
		}

        List<String> categoryes = new List<string>();
        ObservableCollection<UISheet> uiSheets = new ObservableCollection<UISheet>();
        /// <summary>
        /// Order matters: the tree must be built from SheetsList before a previous selection can be
        /// applied to its nodes. A null prevSelected leaves the check boxes in their default state,
        /// while an empty list means every sheet is checked.
        /// </summary>
        public SheetsWindow(ObservableCollection<PREV_SHEET> sheets, List<String> prevSelected)
        {
            InitializeComponent();

            Nodes = new ObservableCollection<SNode>();
            treeView.ItemsSource = Nodes;

            SheetsList = sheets;
            PopulateTree();

            if (prevSelected == null)
            {
                treeSelection = new List<string>();
            }
            else
            {
                treeSelection = prevSelected;
                CheckPrevious(treeSelection);
            }
        }

        /// <summary>
        /// Item model that raises PropertyChanged for IsSelected only when the value actually
        /// changes, so repeated sets do not refresh bound views.
        /// </summary>
        class UISheet : INotifyPropertyChanged
        {
            public static string CategorySelected;
            
            bool isSelected;          
            public bool IsSelected
            {
                get
                {
                    return isSelected;
                }

                set
                {
                    if (isSelected != value)
                    {
                        isSelected = value;
                        NotifyPropertyChanged("IsSelected");
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            public void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        List<String> treeSelection { get; set; }
        public ObservableCollection<PREV_SHEET> SheetsList { get; set; }

		private bool _makeResult = false;
		public bool prev = false;
        public ObservableCollection<SNode> Nodes { get; private set; }

        /// <summary>
        /// Only the direct children of the first root are examined, and they are matched to sheets
        /// by Id. A checked node sets IsChecked to true on every sheet with that Id. Nothing is
        /// ever reset to false, so entries that arrive already marked stay marked.
        /// </summary>
        public void GetSelectedSheetsList()
        {
            if (Nodes == null || Nodes.Count < 1)
                return;

            SNode categoryAll = Nodes.ElementAt(0 /*top*/);
            if (categoryAll == null || categoryAll.Children == null)
                return;

            foreach (SNode chNode in categoryAll.Children)
            {
                if (chNode.IsChecked == true)
                {
                    foreach (var sh in SheetsList)
                    {
                        if (sh != null && sh.Id == chNode.Id)
                        {
                            sh.IsChecked = true;
                        }
                    }
                }
            }
        }

		/// <summary>
		/// The _makeResult flag makes this run only once. OK calls it with true and then Close
		/// raises OnClosing, whose call with false is ignored, so DialogResult stays true. Closing
		/// through the title bar reaches it first, with false.
		/// </summary>
		private void makeResult(bool res)
		{
			if (_makeResult)
			{
				return;
			}

			_makeResult = true;

            GetSelectedSheetsList();
			DialogResult = res;
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
			makeResult(true);
			Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel also ends with DialogResult true and copies the checked sheets; callers tell
            // it apart from OK by prev being true.
            prev = true;
            makeResult(true);
            Close();
        }

		protected override void OnClosing(CancelEventArgs e)
		{
			makeResult(false);
			base.OnClosing(e);
		}

        //Preview window tree
        private void PopulateTree()
        {
            // Rebuilds the whole tree: one expanded "All" root whose children carry each sheet's
            // name, Id and thumbnail string. The root is also added to each child's Parent
            // collection.
            Nodes.Clear();

            SNode top = new SNode() {Text = "All"};

            top.IsExpanded = true;
            foreach (PREV_SHEET s in SheetsList)
            {
                SNode node = new SNode() {Text = s.Name, Id = s.Id, ThumbStr = s.ThumbnailStr };
                node.Parent.Add(top);
                
                top.Children.Add(node);
            }

            Nodes.Add(top);
            ExpandTree(Nodes,true);
        }

        /// <summary>
        /// An empty list means nothing was restricted, so every node is checked. Otherwise all
        /// nodes are cleared, nodes whose sheet GUID is listed are checked, and the root's state is
        /// rebuilt from its children.
        /// </summary>
        private void CheckPrevious(List<String> prevSelected)
        {
            if (prevSelected == null)
                return;

            if (prevSelected.Count == 0)
            {
                CheckedTree(Nodes, true);
                return;
            }

            CheckedTree(Nodes, false);
            CheckRecursive(Nodes, prevSelected);

            // Now fix top level boxes state
            if (Nodes != null && Nodes.Count > 0)
            {
                FixTreeNodesStates(Nodes[0]);
            }
        }

        /// <summary>
        /// Depth-first: children are visited before their own node. Nodes are mapped to sheets by
        /// display name, so with duplicate names the first sheet's GUID decides. Here nodes are
        /// only ever set to checked.
        /// </summary>
        private void CheckRecursive(ObservableCollection<SNode> items, List<String> prevSelected)
        {
            if (items == null)
                return;

            foreach (SNode Node in items)
            {
                if (Node != null)
                {
                    if (Node.Children.Count != 0)
                    {
                        CheckRecursive(Node.Children, prevSelected);
                    }
                    
                    PREV_SHEET sheet = GetSheetByName(Node.Text);

                    if (sheet != null && prevSelected.Exists(x => x == sheet.Guid))
                    {
                        Node.IsChecked = true;
                    }
                }
            }
        }

        /// <summary>
        /// Check node state
        /// </summary>
        /// <param name="curNode"></param>
        /// <returns></returns>
        private bool? FixTreeNodesStates(SNode curNode)
        {
            // A null node counts as unchecked.
            if (curNode == null)
                return false;

            PREV_SHEET pSheet = GetSheetByName(curNode.Text);

            // A node whose text matches a sheet name is treated as a leaf and returns its own
            // state unchanged.
            if (pSheet != null) // Best level
            {
                return curNode.IsChecked;
            }

            // res records checked children, res_null indeterminate ones and res_true unchecked
            // ones. All checked gives true; any indeterminate child, or a mix of checked and
            // unchecked, gives null; anything else, including no children, gives false. For
            // children that are checked, checked and unchecked, the parent becomes null.
            bool res = false;
            bool res_null = false;
            bool res_true = false;

            foreach (SNode node in curNode.Children)
            {
                bool? isChecked = false;

                if (node != null)
                {
                    isChecked = FixTreeNodesStates(node);
                }

                if (isChecked == true)
                {
                    res = true;
                }
                else if (isChecked == null)
                {
                    res_null = true;
                }
                else
                {
                    res_true = true;
                }
            }

            if (res && !res_null && !res_true)
            {
                curNode.IsChecked = true;
                return true;
            }
            else if (res_null || (res && res_true))
            {
                curNode.IsChecked = null;
                return null;
            }
            else
            {
                curNode.IsChecked = false;
                return false;
            }
        }

        /// <summary>
        /// Linear search returning the first sheet with an equal name, or null. Tree nodes are tied
        /// to sheets only through this name match.
        /// </summary>
        private PREV_SHEET GetSheetByName(string name)
        {
            foreach (PREV_SHEET s in SheetsList)
            {
                if (s != null && s.Name == name)
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets the same check state on every node at every depth.
        /// </summary>
        private void CheckedTree(ObservableCollection<SNode> items, bool isChecked)
        {
            foreach (SNode Node in items)
            {
                Node.IsChecked = isChecked;
                if (Node.Children.Count != 0)
                {
                    CheckedTree(Node.Children, isChecked);
                }
            }
        }

        private void ExpandTree(ObservableCollection<SNode> items, bool isExpanded)
        {
            foreach (SNode Node in items)
            {
                Node.IsExpanded = isExpanded;
                if (Node.Children.Count != 0)
                {
                    ExpandTree(Node.Children, isExpanded);
                }
            }
        }

        /// <summary>
        /// Preview events fire before the check box processes the click, so the clicked box's Uid
        /// is stored in the shared CheckBoxId field first.
        /// </summary>
        private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CheckBoxId.checkBoxId = ((System.Windows.Controls.CheckBox)sender).Uid;
        }

        //preview window
        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            UpdatePreview();
        }

        /// <summary>
        /// Hides the preview when the toggle is off, nothing is selected, or the selected node has
        /// no thumbnail string, as with the "All" root. Otherwise it shows the thumbnail scaled
        /// uniformly.
        /// </summary>
        private void UpdatePreview()
        {
            System.Action makePreviewFail =
            new Action(
            () =>
            {
                BorderPreview.Visibility = System.Windows.Visibility.Collapsed;
            }
            );

            if (bPreview.IsChecked == true)
            {
                SNode category = treeView.SelectedItem as SNode;

                if (category == null || string.IsNullOrEmpty(category.ThumbStr))
                {
                    makePreviewFail();
                    return;
                }

                //Load Category Thumb//

                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                BitmapImage logImg = new BitmapImage();
                // UriSource can only be set between BeginInit and EndInit; the thumbnail string is
                // treated as a relative or absolute URI.
                logImg.BeginInit();

                //set src attribute as specific category of UI Sheet
                logImg.UriSource = new System.Uri(category.ThumbStr, System.UriKind.RelativeOrAbsolute);
                logImg.EndInit();

                //Display UI Sheet category thumb as Preview to GUI
                image.Stretch = System.Windows.Media.Stretch.Uniform;
                image.Source = logImg;
                BorderPreview.Child = image;

                BorderPreview.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                makePreviewFail();
            }
        }

        /// <summary>
        /// Re-runs the preview as soon as the toggle is turned on, without waiting for a new tree
        /// selection.
        /// </summary>
        private void bPreview_Checked(object sender, RoutedEventArgs e)
        {
            UpdatePreview();
        }

		private void CanHelpExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Help is always available.
			e.CanExecute = true;
		}

		private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			ShowHelp();
		}

		private void ShowHelp()
		{
			// Passes the help page address to Process.Start, which hands it to the shell to open.
			System.Diagnostics.Process.Start("http://help.vendor.example/editor/exporting-from-navisworks");
		}
	}


}
