/*
 * Runs a WPF dialog where the user ticks the sheets to export. The constructor builds a Node tree
 * from SSheets: a single "All" root, one folder node per m_components entry, and leaf nodes for
 * m_sheets that carry their SSheet. A previous selection of sheet ids is restored by ticking the
 * matching leaves and then recomputing folder states; an empty list ticks everything. After the
 * dialog closes, the caller reads GetSelectedSheets. makeResult lets only the first result through
 * to DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using vim;

namespace Evvirel
{
	/// <summary>
	/// Interaction logic for SheetsWindow.xaml
	/// </summary>
	public partial class SheetsWindow : Window
	{
		private const uint WS_EX_CONTEXTHELP = 0x400;
		private const Int32 GWL_STYLE = -16;
		private const Int32 GWL_EXSTYLE = -20;
		private const Int32 SWP_NOSIZE = 0x0001;
		private const Int32 SWP_NOMOVE = 0x0002;
		private const Int32 SWP_NOZORDER = 0x0004;
		private const Int32 SWP_FRAMECHANGED = 0x0020;
		private const Int32 WM_SYSCOMMAND = 0x0112;
		private const Int32 SC_CONTEXTHELP = 0xF180;

		private const uint WS_MINIMIZEBOX = 0x00020000;
		private const uint WS_MAXIMIZEBOX = 0x00010000;

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern UInt32 GetWindowLong(IntPtr hwnd, Int32 index);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern Int32 SetWindowLong(IntPtr hwnd, Int32 index, uint newStyle);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, Int32 x, Int32 y, Int32 width, Int32 height, uint flags);

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
		}

		private IntPtr HelpHook(IntPtr hwnd, Int32 msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// Masking wParam with 0xFFF0 drops the low four bits, which Windows uses internally in
			// system commands. The help command from the title bar then opens help and is marked
			// handled.
			if (msg == WM_SYSCOMMAND && ((Int32)wParam & 0xFFF0) == SC_CONTEXTHELP)
			{
				ShowHelp();
				handled = true;
			}
			return IntPtr.Zero;
		}

		private void Window_ContentRendered(object sender, EventArgs e)
		{
			// After the first render, sizing switches to manual so the window stops following its
			// content. It is then clamped to the work area minus a 60-pixel margin: content 1200
			// high on a 1080 work area becomes 1020.
			this.SizeToContent = System.Windows.SizeToContent.Manual;

			if (Width > SystemParameters.WorkArea.Width - 60)
				Width = SystemParameters.WorkArea.Width - 60;

			if (Height > SystemParameters.WorkArea.Height - 60)
				Height = SystemParameters.WorkArea.Height - 60;

			if (Top < 0)
				Top = 20;
		}

		public SheetsWindow(SSheets sheets, List<int> prevSelected)
		{
			InitializeComponent();

			this.Sheets = sheets;

			this.Nodes = new System.Collections.ObjectModel.ObservableCollection<Node>();

			this.treeView.ItemsSource = Nodes;

			// The tree must exist before CheckPrevious runs, because that method sets IsChecked on
			// the existing nodes.
			this.PopulateTree();

			// if 0 count export all else get selected sheets by id
			if (prevSelected == null)
				treeSelection = new List<int>();
			else
			{
				treeSelection = prevSelected;
				this.CheckPrevious(treeSelection);
			}
		}

		private List<int> treeSelection { get; set; }


		public System.Collections.ObjectModel.ObservableCollection<Node> Nodes { get; private set; }

		public SSheets Sheets { get; set; }
		bool _makeResult = false;
		public bool prev = false;

		void makeResult(bool res)
		{
			// _makeResult is set before DialogResult is assigned, because assigning it closes the
			// window and OnClosing calls back in; only the first value is kept.
			if (_makeResult)
				return;

			_makeResult = true;
			DialogResult = res;
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			makeResult(true);
			Close();
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			prev = true;
			makeResult(true);
			Close();
		}

		/// <summary>
		/// Closing from the title bar reaches this with no earlier makeResult call, so DialogResult
		/// becomes false; after OK, the earlier true stands.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			makeResult(false);
			base.OnClosing(e);
		}


		// Methods
		private void PopulateTree()
		{
			Dictionary<string, List<string>> index = new Dictionary<string, List<string>>();


			this.Nodes.Clear();
			// Add all sheets under one node
			var allPasswordsNode = new Node { Text = "All" };
			allPasswordsNode.IsExpanded = true;

			PopulateTreeRecursive(allPasswordsNode, Sheets);
			Nodes.Add(allPasswordsNode);

			// Expand tree nodes
			ExpandTree(this.Nodes, true);
		}

		private void PopulateTreeRecursive(Node node, SSheets sheet)
		{
			// At each level, folders come before sheets, and every child records its parent in its
			// Parent collection.
			foreach (SSheets childSt in sheet.m_components)
			{
				var folderItem = new Node() { Text = childSt.m_name };
				folderItem.IsExpanded = true;
				folderItem.Parent.Add(node);

				node.Children.Add(folderItem);
				PopulateTreeRecursive(folderItem, childSt);
			}
			foreach (SSheet childSh in sheet.m_sheets)
			{
				var sheetItem = new Node() { Text = childSh.name, Sheet = childSh };
				sheetItem.IsExpanded = true;
				sheetItem.Parent.Add(node);
				node.Children.Add(sheetItem);
			}
		}


		private void CheckPrevious(List<int> prevSelected)
		{
			if (prevSelected == null)
				return;

			// 0 selected nodes export all
			if (prevSelected.Count == 0)
			{
				CheckedTree(this.Nodes, true);
				return;
			}

			CheckedTree(this.Nodes, false);

			CheckRecursive(Nodes, prevSelected);


			if (Nodes != null && Nodes.Count > 0)
				FixTreeNodesStates(Nodes[0]);
		}

		/// <summary>
		/// Children are visited before their parent. Nodes are matched to sheets by name through
		/// GetSheetByName, so duplicate names resolve to the first sheet found in that search.
		/// </summary>
		private void CheckRecursive(ObservableCollection<Node> items, List<int> prevSelected)
		{
			if (items == null)
				return;

			foreach (var itm in items)
			{
				if (itm != null && itm.Children.Count != 0)
				{
					CheckRecursive(itm.Children, prevSelected);
				}
				if(itm != null)
				{
					// Check the node, if it is in the list
					var sheet = GetSheetByName(Sheets, itm.Text);
					if (sheet != null && prevSelected.Exists(x => x == sheet.id))
						itm.IsChecked = true;
				}
			}
		}

		/// <summary>
		/// Rebuilds folder states bottom-up; sheet nodes just report their own state. A folder
		/// becomes true if every child is true, null if any child is null or if children mix true
		/// and false, and false otherwise, including when it has no children. For example, children
		/// true and false give null.
		/// </summary>
		private bool? FixTreeNodesStates(Node curNode)
		{
			if (curNode == null)
				return false;

			// Skip Sheet nodes
			if (GetSheetByName(Sheets, curNode.Text) != null)
				return curNode.IsChecked;

			bool is_true = false;
			bool is_null = false;
			bool is_false = false;

			foreach(Node child in curNode.Children)
			{
				// A null child counts as unchecked.
				bool? foo = false;
				if (child != null)
				{
					foo = FixTreeNodesStates(child);
				}

				if (foo == true)
					is_true = true;
				else if (foo == null)
					is_null = true;
				else
					is_false = true;
			}

			if (is_true && !is_null && !is_false)
			{
				curNode.IsChecked = true;
				return true;
			}
			else if (is_null || (is_true && is_false))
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

		private SSheet GetSheetByName(SSheets sheet, string name)
		{
			// At each level the direct sheets are searched before the subfolders, depth first.
			foreach (SSheet item in sheet.m_sheets)
			{
				if (item != null && item.name == name)
					return item;
			}

			foreach (SSheets child in sheet.m_components)
			{
				if (child != null)
				{
					SSheet res = GetSheetByName(child, name);
					if (res != null)
						return res;
				}
			}

			return null;
		}

		/// <summary>
		/// is_allselected starts true and is cleared by any node whose IsChecked is false. A
		/// partial (null) folder does not clear it, but its unchecked descendants do.
		/// </summary>
		public List<SSheet> GetSelectedSheets(ref bool is_allselected)
		{
			is_allselected = true;
			List<SSheet> selection = new List<SSheet>();
			this.GetSelectedNodesRecursive(this.Nodes, ref selection, ref is_allselected);
			return selection;
		}

		private void GetSelectedNodesRecursive(ObservableCollection<Node> items, ref List<SSheet> selection, ref bool is_selected)
		{
			if (items == null)
				return;

			foreach (var itm in items)
			{
				if (itm != null && itm.Children.Count != 0)
				{
					this.GetSelectedNodesRecursive(itm.Children, ref selection, ref is_selected);
				}
				if (itm != null)
				{
					// Only checked leaves that carry a Sheet are collected; empty folders are
					// skipped.
					if (itm.Children.Count == 0 && itm.IsChecked == true && itm.Sheet != null)
					{
						selection.Add(itm.Sheet);
					}
					if (itm.IsChecked == false)
						is_selected = false;
				}
			}
		}

		private void CheckedTree(ObservableCollection<Node> items, bool isChecked)
		{
			foreach (var itm in items)
			{
				itm.IsChecked = isChecked;
				if (itm.Children.Count != 0)
				{
					CheckedTree(itm.Children, isChecked);
				}
			}
		}

		private void ExpandTree(ObservableCollection<Node> items, bool isExpanded)
		{
			foreach (var item in items)
			{
				item.IsExpanded = isExpanded;
				if (item.Children.Count != 0)
				{
					ExpandTree(item.Children, isExpanded);
				}
			}
		}

		private void CheckBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Preview fires before the click toggles the box, so the clicked checkbox's Uid is
			// stored in the shared CheckBoxId.checkBoxId first.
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

		private void CanHelpExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			// The help command is always enabled.
			e.CanExecute = true;
		}

		private void HelpExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			ShowHelp();
		}

		private void ShowHelp()
		{
			System.Diagnostics.Process.Start("http://help.vendor.example/editor/exporting-from-autocad");
		}
	}
}
