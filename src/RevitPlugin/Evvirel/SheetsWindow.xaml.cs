/*
 * Lets the user pick which Revit sheets go into an export from a check-box tree grouped by
 * parameter value or sheet set, and sets the export options that go with them. SheetsWindow is the
 * WPF shell: it builds a SheetsChoice, gives it a dispatcher-backed invoke callback, a progress
 * setter and a closed test, and forwards most of its own members to it. On Loaded,
 * CollectSheetData awaits SheetsChoice.Async_CollectUISheets, which reads each sheet's parameters
 * one dispatcher step at a time, and then fills the category combo box. Each category change calls
 * updateTree, which rebuilds the tree and re-applies the stored checks. The static
 * UISheet.CategorySelected holds the grouping being shown and is read by most tree methods. On
 * close, makeResult copies the option check boxes into the SheetsChoice and turns the tree checks
 * into sheets_list, and makeResult2 then writes that choice into an ExportParams.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using vim;
using Autodesk.Revit.DB;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Media;
using LocResources;
using amazon;
using static ralveto.Utils;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using static vim.VisGroup.Flags;
using System.Windows.Media.Media3D;

namespace Evvirel
{
  public partial class SheetsWindow : Window
  {
    /// <summary>
    /// Win32 imports for reading and rewriting a window's style bits and for making Windows redraw
    /// the frame after such a change.
    /// </summary>
    [DllImport("user32.dll")]
    static extern uint GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    static extern int SetWindowLong(IntPtr hwnd, int index, uint newStyle);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Standard Win32 values: window style bits, the GWL indexes for GetWindowLong and
    /// SetWindowLong, SetWindowPos flags, and the WM_SYSCOMMAND message with its context-help
    /// command.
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

    /// <summary>
    /// Once the first render has sized the window to its content, sizing is switched to Manual so
    /// later tree growth cannot resize it. The window is then clamped to the work area less a
    /// 60-pixel margin. For example, a 2000-pixel-wide window on a 1920-pixel work area becomes
    /// 1860 wide. A negative Top is moved down to 20 so the title bar stays reachable.
    /// </summary>
    private void Window_ContentRendered(object sender, EventArgs e)
    {
      SizeToContent = SizeToContent.Manual;
      if (Width > SystemParameters.WorkArea.Width - 60)
      {
        Width = SystemParameters.WorkArea.Width - 60;
      }
      if (Height > SystemParameters.WorkArea.Height - 60)
      {
        Height = SystemParameters.WorkArea.Height - 60;
      }
      if (Top < 0)
      {
        Top = 20;
      }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);
    }

    /// <summary>
    /// Has the shape of a window-procedure hook. Windows uses the low four bits of a WM_SYSCOMMAND
    /// wParam itself, so they are masked off with 0xFFF0 before the value is compared with
    /// SC_CONTEXTHELP. Setting handled stops default processing of the help command, and zero is
    /// returned in every case.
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

    /// <summary>The sheets, the tree and the choice; the window shows them and hands the user's clicks on.</summary>
    readonly SheetsChoice choice;
    /// <summary>
    /// These members pass straight through to choice, so the window code and SheetsChoice read and
    /// write one shared set of lists and flags. The Nodes setter replaces the collection held
    /// inside choice.
    /// </summary>
    System.Collections.Generic.List<SheetsChoice.SheetInfo> treeSelection => choice.treeSelection;
    public ObservableCollection<SNode> Nodes { get { return choice.Nodes; } private set { choice.Nodes = value; } }
    List<ViewSheet> sheets_list => choice.sheets_list;
    List<ViewSheet> linked_sheets => choice.linked_sheets;
    List<string> selectableCategories => choice.selectableCategories;
    VisGroup rootVis => choice.rootVis;
    bool bCategoriesFilled { get { return choice.bCategoriesFilled; } set { choice.bCategoriesFilled = value; } }
    void prepareSheetData(List<ViewSheet> vsheets, bool fillSelection) => choice.prepareSheetData(vsheets, fillSelection);
    void UpdateSelectedNodesAndImageIds() => choice.UpdateSelectedNodesAndImageIds();
    Task Async_CollectUISheets(List<SheetsChoice.SheetInfo> prevSelectedList) => choice.Async_CollectUISheets(prevSelectedList);
    internal void makeResult2(ExportParams exportParams) => choice.makeResult2(exportParams);

    /// <summary>
    /// Reads the live keyboard state when a check event fires, so either Shift key held during the
    /// click turns it into a range check.
    /// </summary>
    bool ShiftPressed
    {
      get
      {
        return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
      }
    }

    /// <summary>
    /// Anchor for Shift range checks. It is the last node checked without Shift and is shown with a
    /// light-blue border.
    /// </summary>
    private SNode lastCheckedNode;

    /// <summary>
    /// Draws or clears the anchor border. A null node, as on the very first check, is ignored.
    /// </summary>
    void selectCheckBox(SNode node, bool select)
    {
      if (node == null)
        return;

      node.BorderBrush = select ? Brushes.LightBlue : null;
    }

    public SheetsWindow(List<ViewSheet> sheets, UIDocument uidocument, ExportParams exportParams)
    {
      InitializeComponent();
      // invoke queues each action at Background priority and returns its Task, so awaiting it lets
      // layout and rendering run between sheets and the progress bar repaints. isClosed lets the
      // collection loop stop once the window has produced its result.
      choice = new SheetsChoice(sheets, uidocument, exportParams)
      {
        invoke = a => Dispatcher.BeginInvoke(a, System.Windows.Threading.DispatcherPriority.Background).Task,
        progress = v => progress_progress.Value = v,
        isClosed = () => IsClosed,
      };

      // SNode.onNodeChecked is static, so the window that set it last receives check events from
      // every SNode. A Shift-click applies only when both nodes have exactly one parent and it is
      // the same parent. Every sibling between the two indexes, inclusive, then gets the clicked
      // node's new state. For example, with the anchor at index 2 and a Shift-click on index 5,
      // children 2 through 5 are set. A range check leaves the anchor where it is.
      SNode.onNodeChecked = (node) =>
      {
        // A second event for the anchor node itself, such as an echo from its own state change, is
        // ignored.
        if (lastCheckedNode == node) return;

        if (ShiftPressed && (lastCheckedNode != null)
         && lastCheckedNode.Parent.Count == node.Parent.Count && node.Parent.Count == 1 && lastCheckedNode.Parent[0] == node.Parent[0])
        {
          var parent = lastCheckedNode.Parent[0];
          var i1 = parent.Children.IndexOf(lastCheckedNode);
          var i2 = parent.Children.IndexOf(node);
          var setChecked = node.IsChecked == true;
          if (i1 < i2)
          {
            for (var i = i1; i <= i2; ++i)
              parent.Children[i].SetChecked(setChecked);
          }
          else
          {
            for (var i = i2; i <= i1; ++i)
              parent.Children[i].SetChecked(setChecked);
          }
        }
        else
        {
          selectCheckBox(lastCheckedNode, false);
          selectCheckBox(node, true);
          lastCheckedNode = node;
        }
      };

      // The option check boxes start from the stored export settings. The linked-documents box is
      // shown only when the SheetsChoice constructor found sheets from other documents.
      overwriteMatchingName = exportParams.overwrite_sheets_with_same_name;
      multithreadedExport = exportParams.multithreaded_export;
      proceedLinkedDocs = exportParams.sheets_from_linked_docs;
      proceed_linked_docs.Visibility = linked_sheets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
      multithreaded_export.Visibility = System.Windows.Visibility.Visible;
      exportDwfToPdf = exportParams.export_dwf_to_pdf;
      exportSheetCoordinatesOnly = exportParams.HasExportFlag(ExportParams.ExportFlags.FlagCoordinatesPdfExport);

      // fillSelection true loads the sheet ids saved in ExportParams into the selection lists
      // before any tree exists.
      prepareSheetData(sheets, true);

      // Collection waits for Loaded so the window is already on screen with its progress panel
      // while the sheets are read.
      Loaded += (owner, arg) =>
      {
        CollectSheetData();
      };
    }

    /// <summary>
    /// Set when collecting the sheet data throws. The window then closes itself, and the exception
    /// stays readable here.
    /// </summary>
    public Exception CaughtException { get; private set; } = null;

    /// <summary>
    /// async void, driven from Loaded and from the linked-documents box. bInit keeps a second run
    /// from starting while one is under way or finished, and bProceedLinkedDocs clears it to force
    /// a rerun. The tree's ItemsSource is bound to a fresh Nodes collection only after the await,
    /// so a rebuild never fills a collection still on screen.
    /// </summary>
    public async void CollectSheetData(bool forceUpdateTree = false)
    {
      if (bInit) return;
      bInit = true;
      try
      {
        await Async_CollectUISheets(treeSelection);

        Nodes = new ObservableCollection<SNode>();
        treeView.ItemsSource = Nodes;
        categories.ItemsSource = selectableCategories;
        // The combo box goes back to the grouping in rootVis, whose name is the category of the
        // last tree captured. If there is none, or the name is not in the new list, it goes to
        // index 0, the All entry that Async_CollectUISheets inserts first.
        int sheetAllPos = 0;
        if (rootVis != null && !string.IsNullOrEmpty(rootVis.name))
        {
          sheetAllPos = categories.Items.IndexOf(rootVis.name);
          if (sheetAllPos < 0)
            sheetAllPos = 0;
        }
        // Changing SelectedIndex raises categories_SelectionChanged, which builds the tree. When
        // the index is already right no event fires, so a forced rerun has to call updateTree
        // itself.
        if (categories.SelectedIndex != sheetAllPos)
        {
          categories.SelectedIndex = sheetAllPos;
        }
        else if (forceUpdateTree)
        {
          updateTree();
        }

        // From here on, updateTree captures the current checks before each rebuild instead of only
        // applying the stored lists.
        bCategoriesFilled = true;
        progress_grid.Visibility = Visibility.Collapsed;
        main_grid.Visibility = System.Windows.Visibility.Visible;
      }
      catch (Exception e)
      {
        // Any failure is logged and kept in CaughtException, and the window closes, so it never
        // stays stuck on the progress panel.
        amazon.lib.Log.WriteError("CollectSheetData", e);
        CaughtException = e;
        Close();
      }
    }

    /// <summary>
    /// Each option property reads a nullable IsChecked. Only true counts as set, so an
    /// indeterminate box reads as false.
    /// </summary>
    public bool overwriteMatchingName
    {
      get { return overwrite_matching_name.IsChecked == true; }
      private set { overwrite_matching_name.IsChecked = value; }
    }

    public bool multithreadedExport
    {
      get { return multithreaded_export.IsChecked == true; }
      private set { multithreaded_export.IsChecked = value; }
    }

    public bool proceedLinkedDocs
    {
      get { return proceed_linked_docs.IsChecked == true; }
      private set { proceed_linked_docs.IsChecked = value; }
    }

    public bool exportDwfToPdf
    {
      get { return export_dwf_to_pdf.IsChecked == true; }
      private set { export_dwf_to_pdf.IsChecked = value; }
    }

    public bool exportSheetCoordinatesOnly
    {
      get { return export_sheet_coordinates_only.IsChecked == true; }
      private set { export_sheet_coordinates_only.IsChecked = value; }
    }


    /// <summary>
    /// Runs once. OK and Cancel call it and then Close, and Close raises OnClosing, which calls it
    /// again, so _makeResult blocks the repeat. The first caller decides DialogResult: both buttons
    /// give true, while closing the window any other way gives false. The option values are copied
    /// into choice before choice.makeResult builds sheets_list.
    /// </summary>
    void makeResult(bool res)
    {
      if (_makeResult) return;
      _makeResult = true;

      choice.overwriteMatchingName = overwriteMatchingName;
      choice.multithreadedExport = multithreadedExport;
      choice.proceedLinkedDocs = proceedLinkedDocs;
      choice.exportDwfToPdf = exportDwfToPdf;
      choice.exportSheetCoordinatesOnly = exportSheetCoordinatesOnly;
      choice.makeResult();

      DialogResult = res;
    }
    /// <summary>
    /// Becomes true as soon as the result is made. Through choice.isClosed it makes
    /// Async_CollectUISheets stop at its next check.
    /// </summary>
    bool IsClosed { get { return _makeResult; } }

    /// <summary>
    /// Set only by the Cancel button. Both buttons report DialogResult true, so this field is what
    /// tells them apart.
    /// </summary>
    public bool prev = false;
    private bool _makeResult = false;

    void buttonOk_Click(object sender, RoutedEventArgs e)
    {
      makeResult(true);
      Close();
    }
    void buttonCancel_Click(object sender, RoutedEventArgs e)
    {
      prev = true;
      makeResult(true);
      Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      makeResult(false);
      base.OnClosing(e);
    }

    /// <summary>
    /// Shows the root and two levels below it as indented text in a message box. Deeper levels are
    /// left out, and an empty tree shows nothing.
    /// </summary>
    void PrintTree()
    {
      string res = "";
      if (Nodes.Count > 0)
      {
        res += Nodes[0].Text + "\n";
        if (Nodes[0].Children.Count > 0)
        {
          foreach (var subnode in Nodes[0].Children)
          {
            res += "    " + subnode.Text + "\n";
            if (subnode.Children.Count > 0)
            {
              foreach (var subsubnode in subnode.Children)
              {
                res += "        " + subsubnode.Text + "\n";
              }
            }
          }
        }
        MessageBox.Show(res);
      }
    }

    void updateTree()
    {
      // The label is shown when choice reports checked sheets and hidden when it reports none. For
      // a sheet set the answer is null and the label keeps its state.
      var differentCategories = choice.updateTree(categories.SelectedItem as string);
      if (differentCategories.HasValue)
        differentCategoriesLabel.Visibility = differentCategories.Value ? Visibility.Visible : Visibility.Collapsed;
    }

    void categories_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      // SelectedItem is null while the combo box has no selection, for example just after its
      // ItemsSource is replaced, and there is no category to build then.
      if (categories.SelectedItem == null)
        return;

      updateTree();
    }

    private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // The preview event fires before the check box toggles, so the static CheckBoxId.checkBoxId
      // holds the clicked box's Uid by the time the check handlers run. Handled stays false so the
      // toggle still happens.
      CheckBoxId.checkBoxId = ((UIElement)sender).Uid;
      if (sender is System.Windows.Controls.Primitives.ToggleButton)
        e.Handled = false;
    }


    private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
    }

    /// <summary>
    /// Guards CollectSheetData against a second run. bProceedLinkedDocs clears it to rerun the
    /// collection.
    /// </summary>
    bool bInit = false;

    private void bProceedLinkedDocs(object sender, RoutedEventArgs e)
    {
      // With no sheet list or no linked sheets there is nothing to add or remove, so only the
      // option value is passed on.
      choice.proceedLinkedDocs = proceedLinkedDocs;
      if (sheets_list == null || linked_sheets.Count == 0)
        return;

      // The working list starts from the current sheets_list, so each toggle adds the linked
      // sheets to it or removes all of them from it. prepareSheetData then stores the result as
      // the new sheets_list.
      var sheets = new List<ViewSheet>(sheets_list);
      if (proceed_linked_docs.IsChecked == true)
      {
        sheets.AddRange(linked_sheets);
      }
      else
      {
        sheets = sheets.Except(linked_sheets).ToList();
      }

      // fillSelection false keeps the selection lists as they are instead of reloading them from
      // ExportParams.
      prepareSheetData(sheets, false);

      bInit = false;
      main_grid.Visibility = System.Windows.Visibility.Collapsed;
      progress_grid.Visibility = System.Windows.Visibility.Visible;

      // Nodes still holds the old tree here, so this captures its checks into treeSelection and
      // imageSheetIds before CollectSheetData rebuilds everything. forceUpdateTree makes sure the
      // tree is rebuilt even when the category index does not change.
      UpdateSelectedNodesAndImageIds();
      CollectSheetData(true);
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
      // Opens the user manual page with the system's default handler for web addresses.
      Process.Start("https://help.example/user_manual/export_sheets");
    }

    /// <summary>
    /// Pre-order depth-first search that records in path the child index at each depth and returns
    /// true at the first node for which action is true. Called with an empty path, it scans every
    /// level from index 0, and a hit at the root's fourth child's second child leaves path as [0,
    /// 3, 1]. An existing entry at a depth makes the scan start one past it, clamped to the last
    /// item. When a subtree has no match, its index is removed again so path stays as deep as the
    /// current level. A null list returns false.
    /// </summary>
    bool traverseNodesFindPath(IList<SNode> nodes, Func<SNode, bool> action, List<int> path, int depth = 0)
    {
      if (nodes == null) return false;
      int itemStart = 0;
      if (path.Count > depth)
      {
        itemStart = path[depth] + 1;
        if (itemStart >= nodes.Count)
          itemStart = nodes.Count - 1;
      }

      for (int i = itemStart; i < nodes.Count; ++i)
      {
        var child = nodes[i];

        if (path.Count > depth)
          path[depth] = i;
        else
          path.Add(i);

        if (action(child))
          return true;

        if (traverseNodesFindPath(child.Children, action, path, depth + 1))
          return true;

        path.RemoveAt(path.Count - 1);
      }
      return false;
    }

    /// <summary>
    /// ContainerFromItem finds only containers that have been generated, so items in collapsed or
    /// virtualized-away branches return null. The direct children are checked first, then each
    /// realized child container is searched the same way.
    /// </summary>
    private static TreeViewItem FindTviFromObjectRecursive(ItemsControl ic, object o)
    {
      //Search for the object model in first level children (recursively)
      TreeViewItem tvi = ic.ItemContainerGenerator.ContainerFromItem(o) as TreeViewItem;
      if (tvi != null)
      {
        return tvi;
      }
      //Loop through user object models
      foreach (object i in ic.Items)
      {
        //Get the TreeViewItem associated with the iterated object model
        TreeViewItem tvi2 = ic.ItemContainerGenerator.ContainerFromItem(i) as TreeViewItem;

        if (tvi2 != null)
        {
          tvi = FindTviFromObjectRecursive(tvi2, o);
          if (tvi != null) return tvi;
        }
      }
      return null;
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first descendant, not the visual
    /// itself, of type T in child order. Returns null if there is none.
    /// </summary>
    private T FindVisualChild<T>(Visual visual) where T : Visual
    {
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
      {
        Visual child = VisualTreeHelper.GetChild(visual, i) as Visual;
        if (child != null)
        {
          T correctlyTyped = child as T;
          if (correctlyTyped != null)
          {
            return correctlyTyped;
          }

          T descendent = FindVisualChild<T>(child);
          if (descendent != null)
          {
            return descendent;
          }
        }
      }
      return null;
    }

    private void sheetFind_TextChanged(object sender, TextChangedEventArgs e)
    {
      // Searching starts only at three or more characters, so each early keystroke does not walk
      // the whole tree.
      var edit = sender as TextBox;
      if (edit == null || edit.Text.Length < 3)
        return;

      // The current selection is cleared first, so only the match ends up selected.
      var item = treeView.SelectedItem as SNode;

      if (item != null)
      {
        var selectedTvi = FindTviFromObjectRecursive(treeView, item);
        if (selectedTvi != null)
          selectedTvi.IsSelected = false;
      }

      bool matchCase = false;
      {
        List<int> path = new List<int>();
        // matchCase is false, so this is a case-insensitive ordinal substring test on each node's
        // text. path then holds the match's index at each level, starting with the root.
        if (traverseNodesFindPath(Nodes, (n) => (n.Text.IndexOf(edit.Text, matchCase ? StringComparison.CurrentCulture : StringComparison.OrdinalIgnoreCase) >= 0), path))
        {
          // The match may sit inside virtualized branches with no containers yet, so each level is
          // realized in turn. The current container's virtualizing panel is asked to bring the
          // index into view, and the container at that index becomes the parent for the next
          // level.
          ItemsControl parentControl = treeView;
          for (int i = 0; i < path.Count; ++i)
          {
            bool bWasManualScroll = false;

            var indexPath = path[i];
            var itemsPanel = FindVisualChild<MyVirtualizingStackPanel>(parentControl);
            // If a level has no such panel, or the index falls outside its items, nothing was
            // realized, so the walk stops without selecting anything.
            if (itemsPanel != null && indexPath >= 0 && indexPath < parentControl.Items.Count)
            {
              ItemsControl parentControlNext = null;
              while (parentControlNext == null)
              {
                bWasManualScroll = true;
                itemsPanel.BringIntoView(indexPath);
                // Invoking at Background priority lets pending layout run first, so a container
                // generated by bringing the item into view exists when it is queried. The loop
                // repeats until it does.
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                        (DispatcherOperationCallback)delegate (object unused)
                        {
                          parentControlNext = (ItemsControl)parentControl.ItemContainerGenerator.ContainerFromIndex(indexPath);
                          return null;
                        }, null);
              }
              parentControl = parentControlNext;
            }
            if (!bWasManualScroll || parentControl == null)
              return;
          }

          // After the last index, parentControl is the matching node's container.
          if (parentControl is TreeViewItem)
          {
            ((TreeViewItem)parentControl).IsSelected = true;
          }
        }
      }
    }

    private void tclashes_TextFilter_remove_Click(object sender, RoutedEventArgs e)
    {

    }

  }

  /// <summary>
  /// What the sheets window shows and returns, apart from the window: the model's sheets grouped by each
  /// parameter with more than one value and by sheet set, the tree of the chosen grouping, the sheets
  /// checked in it (and those exported as images), and the choice written back into ExportParams.
  /// </summary>
  internal class SheetsChoice
  {
    /// <summary>
    /// By default an action runs at once on the caller's thread. The window swaps in its dispatcher
    /// so each sheet is read in a separate UI step.
    /// </summary>
    internal Func<Action, Task> invoke = a => { a(); return Task.CompletedTask; };
    internal Action<double> progress;
    internal Func<bool> isClosed;
    /// <summary>
    /// With no callback set, the choice never counts as closed.
    /// </summary>
    bool IsClosed { get { return isClosed != null && isClosed(); } }
    internal bool overwriteMatchingName, multithreadedExport, proceedLinkedDocs, exportDwfToPdf, exportSheetCoordinatesOnly;

    internal SheetsChoice(List<ViewSheet> sheets, UIDocument uidocument, ExportParams exportParams)
    {
      // The original count is kept for makeResult2, which reports all sheets only when the final
      // selection has this many. When linked documents are off, sheets from other documents are
      // removed from the passed list itself and kept in linked_sheets. When they are on, the
      // sheets stay and are also recorded in linked_sheets.
      vsheets_Count = sheets.Count;
      if (!exportParams.sheets_from_linked_docs)
      {
        sheets.RemoveAll(sh =>
        {
          if (!sh.Document.Equals(uidocument.Document))
          {
            linked_sheets.Add(sh);
            return true;
          }
          return false;
        });
      }
      else
      {
        sheets.ForEach(sh =>
        {
          if (!sh.Document.Equals(uidocument.Document))
            linked_sheets.Add(sh);
        });
      }
      overwriteMatchingName = exportParams.overwrite_sheets_with_same_name;
      multithreadedExport = exportParams.multithreaded_export;
      proceedLinkedDocs = exportParams.sheets_from_linked_docs;
      exportDwfToPdf = exportParams.export_dwf_to_pdf;
      exportSheetCoordinatesOnly = exportParams.HasExportFlag(ExportParams.ExportFlags.FlagCoordinatesPdfExport);
      Doc = uidocument;
      this.exportParams = exportParams;
    }

    /// <summary>
    /// The selection list in use. selectTreeSelection points it at treeSelection0 for parameter
    /// groupings or at treeSelectionSet for sheet sets, and it is never a copy.
    /// </summary>
    internal System.Collections.Generic.List<SheetInfo> treeSelection { get; set; }
    System.Collections.Generic.List<SheetInfo> treeSelection0 { get; set; }
    System.Collections.Generic.List<SheetInfo> treeSelectionSet { get; set; }

    /// <summary>
    /// Keeps separate checked-sheet and image-sheet lists for the sheet-set view and for parameter
    /// groupings, and switching only changes which list is active. The set lists start empty. The
    /// first time the plain lists are needed, they start as copies of the set lists if those exist,
    /// otherwise empty.
    /// </summary>
    void selectTreeSelection(bool useSet)
    {
      if (useSet)
      {
        if (treeSelectionSet == null)
        {
          treeSelectionSet = new List<SheetInfo>();
        }
        treeSelection = treeSelectionSet;

        if (imageSheetIdsSet == null)
        {
          imageSheetIdsSet = new List<SheetInfo>();
        }
        imageSheetIds = imageSheetIdsSet;
      }
      else
      {
        if (treeSelection0 == null)
        {
          if (treeSelectionSet != null)
            treeSelection0 = new List<SheetInfo>(treeSelectionSet);
          else
            treeSelection0 = new List<SheetInfo>();
        }
        treeSelection = treeSelection0;

        if (imageSheetIds0 == null)
        {
          if (imageSheetIdsSet != null)
            imageSheetIds0 = new List<SheetInfo>(imageSheetIdsSet);
          else
            imageSheetIds0 = new List<SheetInfo>();
        }
        imageSheetIds = imageSheetIds0;
      }
    }

    internal void prepareSheetData(List<ViewSheet> vsheets, bool fillSelection)
    {
      sheets_list = vsheets;
      // When everything was exported last time, the stored id lists are rewritten from vsheets so
      // that every sheet being offered is selected now.
      if (exportParams.all_sheets)
      {
        exportParams.int_sheets = new List<int>(vsheets.Count);
        exportParams.int_sheets_doc_id = new List<int>(vsheets.Count);
        foreach (var sh in vsheets)
        {
          exportParams.int_sheets.Add(sh.Id.IntegerValue);
          exportParams.int_sheets_doc_id.Add(exportParams.getOrAddDocIndex(Evvirel.Utils.GetDocName(sh.Document)));
        }
      }

      //prepare selection, we divide data into two parts: sheetOrSheetSet parameter was changed or not
      //for each case we should have list of selected sheet id's, so if this parameter wasn't changed - we 
      //just use last prepared list and no list copy are needed
      selectTreeSelection(ParameterExtension.IsSheetSetUsed(exportParams));

      // Each stored id is paired with the docs_sheets entry at its doc index. A missing doc index
      // falls back to 0, and an index beyond docs_sheets gives the element type's default.
      if (fillSelection)
      {
        treeSelection.Clear();
        imageSheetIds.Clear();

        for (int j = 0; j < exportParams.int_sheets.Count; ++j)
        {
          var doc_id_index = exportParams.int_sheets_doc_id.ElementAtOrDefault(j);
          treeSelection.Add(new SheetInfo(exportParams.int_sheets[j], exportParams.docs_sheets.ElementAtOrDefault(doc_id_index)));
        }
        // With no image list stored, an empty one is created and nothing is loaded.
        if (exportParams.int_image_sheets == null)
        {
          exportParams.int_image_sheets = new List<int>();
        }
        else
        {
          for (int j = 0; j < exportParams.int_image_sheets.Count; ++j)
          {
            var doc_id_index = exportParams.int_image_doc_id.ElementAtOrDefault(j);
            imageSheetIds.Add(new SheetInfo(exportParams.int_image_sheets[j], exportParams.docs_sheets.ElementAtOrDefault(doc_id_index)));
          }
        }
      }
    }

    /// <summary>
    /// Puts sheets in natural sheet-number order, so A-20 comes before A-101.
    /// </summary>
    SheetsComparer sheetsComparer = new SheetsComparer();
    /// <summary>
    /// Sheets from documents other than the open one, filled by the constructor and used to add or
    /// remove them when the linked-documents option changes.
    /// </summary>
    internal List<ViewSheet> linked_sheets = new List<ViewSheet>();

    internal const string SheetSetCategory = "SheetSets";
    /// <summary>
    /// Combo-box entries for sheet sets are this prefix followed by the set name.
    /// IsSheetSetCategory and PopulateTreeForSheetSets depend on that form.
    /// </summary>
    internal static readonly string SheetSetPrefix = LocResources.Resources.SheetSet + " : ";
    private const bool oneSheetSetCat = false;
    /// <summary>
    /// The document's sheet sets, read at the end of each collection. PopulateTreeForSheetSets
    /// looks up the chosen set here.
    /// </summary>
    private IList<Element> allSheetSets;
    /// <summary>
    /// The grouping tree handed to ExportParams.sheetGroup, rebuilt from the shown tree by
    /// UpdateSelectedNodesAndImageIds.
    /// </summary>
    internal VisGroup rootVis = new VisGroup();

    /// <summary>
    /// Combo-box entries: All first, then the parameter names sorted, then an empty entry and the
    /// sheet sets if there are any.
    /// </summary>
    internal readonly List<string> selectableCategories = new List<string>();
    readonly List<UISheet> uiSheets = new List<UISheet>();
    /// <summary>
    /// Parameter name, then parameter value, then the sheets with that value. Filled during
    /// collection and emptied per category once its tree is built.
    /// </summary>
    readonly Dictionary<string, Dictionary<SheetCategoryValue, List<UISheet>>> sheetsByCategories = new Dictionary<string, Dictionary<SheetCategoryValue, List<UISheet>>>();
    /// <summary>
    /// Built trees cached per category until the next collection, so switching back to a category
    /// reuses its nodes.
    /// </summary>
    readonly Dictionary<string, SNode> nodeTreesByCategories = new Dictionary<string, SNode>();

    internal ObservableCollection<SNode> Nodes { get; set; } = null;
    UIDocument Doc { get; set; } = null;
    internal List<ViewSheet> sheets_list { get; set; } = null;

    /// <summary>The checked sheets of the tree (and the sheet-set tree of the choice), when the window closes.</summary>
    internal void makeResult()
    {
      // The list is rebuilt from treeSelection after the latest checks are captured. An id with no
      // matching sheet in uiSheets is dropped, and a null document name matches a sheet in any
      // document.
      sheets_list.Clear();
      using (var sw = new LogStopwatch("sheetsDlg.makeResult"))
      {
        UpdateSelectedNodesAndImageIds();

        foreach (var info in treeSelection)
        {
          var uisheet = GetSheetById(info.id, info.DocName);
          if (uisheet?.sheet != null)
            sheets_list.Add(uisheet.sheet);
        }
      }
    }
    internal void makeResult2(ExportParams exportParams)
    {
      // Writes the choice back. No chosen sheets gives a null int_sheets and all_sheets false.
      // Otherwise all_sheets is true only when as many sheets were chosen as were first offered:
      // 40 offered and 40 chosen gives true, 39 chosen gives false. The image lists are always
      // rebuilt from imageSheetIds, each with its document index.
      exportParams.int_sheets_doc_id.Clear();
      exportParams.sheetGroup = rootVis;
      if (sheets_list == null || sheets_list.Count == 0)
      {
        exportParams.int_sheets = null;
        exportParams.all_sheets = false;
      }
      else
      {
        exportParams.int_sheets = new List<int>(sheets_list.Count);
        foreach (var sh in sheets_list)
        {
          exportParams.int_sheets.Add(sh.Id.IntegerValue);
          exportParams.int_sheets_doc_id.Add(exportParams.getOrAddDocIndex(Evvirel.Utils.GetDocName(sh.Document)));
        }
        exportParams.all_sheets = vsheets_Count == exportParams.int_sheets.Count;
      }
      exportParams.int_image_sheets = new List<int>();
      exportParams.int_image_doc_id = new List<int>();
      imageSheetIds.ForEach(a =>
      {
        exportParams.int_image_sheets.Add(a.id);
        exportParams.int_image_doc_id.Add(exportParams.getOrAddDocIndex(a.DocName));
      });

      exportParams.overwrite_sheets_with_same_name = overwriteMatchingName;
      exportParams.multithreaded_export = multithreadedExport;
      exportParams.sheets_from_linked_docs = proceedLinkedDocs;
      exportParams.export_dwf_to_pdf = exportDwfToPdf;
      exportParams.SetExportFlag(ExportParams.ExportFlags.FlagCoordinatesPdfExport, exportSheetCoordinatesOnly);
    }

    static string defaultFilePathCat;

    /// <summary>
    /// Looks up the file-path label once and caches it, then tests whether the current grouping is
    /// that parameter.
    /// </summary>
    internal static bool isFilePathCategory()
    {
      if (defaultFilePathCat == null)
        defaultFilePathCat = Evvirel.Utils.RevitLabel_SheetFilePath;
      return UISheet.CategorySelected == defaultFilePathCat;
    }

    /// <summary>
    /// A category is a sheet set when it starts with SheetSetPrefix, the form Async_CollectUISheets
    /// uses for those entries.
    /// </summary>
    private bool IsSheetSetCategory()
    {
      return UISheet.CategorySelected != null && UISheet.CategorySelected.StartsWith(SheetSetPrefix);
    }

    /// <summary>
    /// With a name, the sheets go under a new group node beneath root. With null, they go directly
    /// under root. Each sheet node keeps the sheet's UniqueId and document name, which
    /// GetSheetById2 uses later to find the sheet again. Parent and child links are set both ways.
    /// </summary>
    private void AddSheetNodes(SNode root, string parentNodeName, IEnumerable<UISheet> sheets)
    {
      SNode parent;
      if (parentNodeName != null)
      {
        parent = new SNode
        {
          Text = parentNodeName
        };
        parent.Parent.Add(root);
        root.Children.Add(parent);
      }
      else
      {
        parent = root;
      }

      foreach (var sheet in sheets)
      {
        var sheetNode = new SNode
        {
          Text = sheet.Name,
          SheetId = sheet.sheet.UniqueId,
          SheetDocName = sheet.DocName,
        };
        sheetNode.Parent.Add(parent);
        parent.Children.Add(sheetNode);
      }
    }

    private void PopulateTreeForSheetSets(SNode root)
    {
      // The set name is the combo-box text with the prefix removed. Only the first set with that
      // name is shown, because the loop breaks after it.
      string setName = UISheet.CategorySelected.Substring(SheetSetPrefix.Length);

      SNode rootNew = root;

      // A sheet set is shown read-only, so the root and every sheet node have their check boxes
      // disabled and hidden.
      rootNew.IsExpanded = true;
      rootNew.IsCheckEnabled = false;
      rootNew.CheckVisibility = Visibility.Collapsed;

      HashSet<KeyValuePair<string, Document>> sheets_in_set = new HashSet<KeyValuePair<string, Document>>();
      foreach (var vss in allSheetSets)
      {
        if (setName != vss.Name) continue;

        foreach (View view in ((ViewSheetSet)vss).Views)
        {
          // Only printable drawing sheets in the set are listed. A sheet's own display name is
          // used when the view resolves to a ViewSheet, and the view name otherwise.
          if (view.ViewType == ViewType.DrawingSheet && view.CanBePrinted)
          {
            var vsheet = view.Document.GetElement(view.Id) as ViewSheet;
            var sheetNode = new SNode
            {
              Text = vsheet != null ? vsheet.UIName() : view.Name,
              SheetId = view.UniqueId,
              SheetDocName = Evvirel.Utils.GetDocName(view.Document),
            };
            sheetNode.IsCheckEnabled = false;
            sheetNode.CheckVisibility = Visibility.Collapsed;
            sheetNode.Parent.Add(rootNew);
            rootNew.Children.Add(sheetNode);

            // A sheet that appears twice in one set is only logged. It still gets a second node
            // and is counted in sheets_count.
            var key = new KeyValuePair<string, Document>(view.UniqueId, view.Document);
            if (!sheets_in_set.Contains(key))
            {
              sheets_in_set.Add(key);
            }
            else
            {
              amazon.lib.Log.Write("sheets_in_set.Contains(key)");
            }
          }
        }
        sheets_count = rootNew.Children.Count;
        break;
      }
    }

    private void PopulateTreeForSelectedCategory(SNode root)
    {
      // sheets_count is every collected sheet here, and it decides below whether some sheets are
      // left outside the value groups.
      sheets_count = uiSheets.Count;

      string category = UISheet.CategorySelected;
      bool isAll = category == LocResources.Resources.Filter_All;
      bool isSheetNumber = category == Evvirel.Utils.RevitLabel_SheetNumber;

      // All and sheet-number grouping show one flat list in natural number order.
      if (isAll || isSheetNumber)
      {
        // Group :All or Sheet Number
        uiSheets.Sort(sheetsComparer);

        AddSheetNodes(root, null, uiSheets);
      }
      else
      {
        // Search Parameter has value

        var categoryGroups = sheetsByCategories[category];
        // Value groups appear in sorted key order. The None key is taken out so that group can be
        // placed last.
        var categoryGroupKeys = categoryGroups.Keys.ToList();
        categoryGroupKeys.Sort();

        var bContainsNone = categoryGroupKeys.Remove(SheetCategoryValue.None);

        var sheetsInCategory = new List<UISheet>();

        foreach (var categoryGroupKey in categoryGroupKeys)
        {
          var sheetsForValue = categoryGroups[categoryGroupKey];
          sheetsForValue.Sort(sheetsComparer);

          AddSheetNodes(root, categoryGroupKey.Value, sheetsForValue);
          sheetsInCategory.AddRange(sheetsForValue);
        }

        // Sheets not yet in a group go into a final None group. For example, with 10 sheets,
        // groups A with 3 and B with 4, and a None list of 2, 9 are accounted for. The 2 None
        // sheets are added to the count and the one sheet missing from every list joins them. When
        // the None list already covers the rest, it is used as it is. If every sheet is already in
        // a group, no None node is added.
        if (sheetsInCategory.Count < sheets_count)
        {
          List<UISheet> noneSheets;
          if (bContainsNone)
          {
            // Value = None
            noneSheets = categoryGroups[SheetCategoryValue.None];
            if (sheetsInCategory.Count + noneSheets.Count < sheets_count)
            {
              sheetsInCategory.AddRange(noneSheets);
              noneSheets.AddRange(uiSheets.Except(sheetsInCategory));
            }
          }
          else
          {
            noneSheets = uiSheets.Except(sheetsInCategory).ToList();
          }
          noneSheets.Sort(sheetsComparer);
          AddSheetNodes(root, SheetCategoryValue.None.Value, noneSheets);
        }
        // The value lists are emptied once the tree is built. This category's tree is now cached
        // in nodeTreesByCategories, so they are not read again before the next collection.
        categoryGroups.Clear();
      }
    }

    private void PopulateTree()
    {
      // Nodes always holds a single root. A cached tree keeps the check states it had, which the
      // callers then reset with CheckPrevious.
      Nodes.Clear();

      var category = UISheet.CategorySelected;
      SNode rootForSelectedCategory;
      if (!nodeTreesByCategories.TryGetValue(category, out rootForSelectedCategory))
      {
        rootForSelectedCategory = new SNode()
        {
          Text = LocResources.Resources.Filter_All,
          IsExpanded = true,
        };
        if (IsSheetSetCategory())
        {
          PopulateTreeForSheetSets(rootForSelectedCategory);
        }
        else
        {
          PopulateTreeForSelectedCategory(rootForSelectedCategory);
        }
        // The count is added only when a tree is first built, so a cached root keeps its text.
        rootForSelectedCategory.Text += string.Format(" ({0} sheets)", sheets_count);

        nodeTreesByCategories.Add(category, rootForSelectedCategory);
      }
      Nodes.Add(rootForSelectedCategory);
    }

    /// <summary>
    /// Clears the whole tree, checks the sheets listed in prevSelected, and then works out group
    /// states from the bottom up. getter and setter let the same code serve the export check box
    /// and, inverted, the vector check box. Matched entries are removed from prevSelected. Callers
    /// pass treeSelection or imageSheetIds themselves, so those lists keep only entries not found
    /// in the tree until UpdateSelectedNodesAndImageIds adds the checked sheets back.
    /// </summary>
    void CheckPrevious(List<SheetInfo> prevSelected, Func<SNode, bool?> getter, Action<SNode, bool?> setter)
    {
      if (prevSelected == null)
        return;
      //set all tree to unchecked
      CheckedTree(Nodes, setter, false);

      //set unhide if exist in prev
      CheckRecursive(Nodes, prevSelected, setter);

      if (Nodes != null && Nodes.Count > 0)
      {
        FixTreeNodesStates(Nodes[0], getter, setter);
      }
    }

    /// <summary>
    /// Puts the sheet count and the number of selected entries in the root's text.
    /// </summary>
    void UpdateRootItemText()
    {
      if (Nodes.Count == 0)
        return;

      Nodes[0].Text = LocResources.Resources.Filter_All + string.Format(" ({0} sheets, {1} selected)", sheets_count, treeSelection.Count);
    }

    /// <summary>
    /// Children are handled before their node. Each sheet node is matched back to its UISheet by
    /// UniqueId and document name. The full key is tried first, then the id-only key, because
    /// entries stored without a document name equal only other keys without one.
    /// </summary>
    void CheckRecursive(ObservableCollection<SNode> items, List<SheetInfo> prevSelected, Action<SNode, bool?> setter)
    {
      if (items == null)
        return;
      foreach (SNode sub_item in items)
      {
        if (sub_item != null)
        {
          CheckRecursive(sub_item.Children, prevSelected, setter);

          if (!string.IsNullOrEmpty(sub_item.SheetId))
          {
            var sheet = GetSheetById2(sub_item.SheetId, sub_item.SheetDocName, null);
            if (sheet != null && sheet.sheet != null)
            {
              var sheet_id = sheet.sheet.Id.IntegerValue;
              var info = new SheetInfo(sheet.sheet);
              if (prevSelected.Contains(info))
              {
                setter(sub_item, true);

                //this is important - remove id from tree_set for unhide
                prevSelected.Remove(info);
              }
              else
              {
                var info2 = new SheetInfo(sheet_id);
                if (prevSelected.Contains(info2))
                {
                  setter(sub_item, true);

                  //this is important - remove id from tree_set for unhide
                  prevSelected.Remove(info2);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// A node whose sheet is found returns its own state. Any other node counts as a group: it
    /// becomes true only if every child is true, null if any child is null or children differ, and
    /// false otherwise, which covers a group with no children. For example, children true and false
    /// give null. Null children count as unchecked.
    /// </summary>
    bool? FixTreeNodesStates(SNode curNode, Func<SNode, bool?> getter, Action<SNode, bool?> setter)
    {
      if (curNode == null)
        return false;

      var info = GetSheetById2(curNode.SheetId, curNode.SheetDocName);
      if (info != null && info.sheet != null)
        //sheet node
        return getter(curNode);

      bool anyChecked = false;
      bool anyIndeterminate = false;
      bool anyUnchecked = false;
      foreach (var subNode in curNode.Children)
      {
        bool? sRes = false;
        if (subNode != null)
        {
          sRes = FixTreeNodesStates(subNode, getter, setter);
        }
        if (sRes == true)
          anyChecked = true;
        else if (sRes == null)
          anyIndeterminate = true;
        else anyUnchecked = true;
      }

      if (anyChecked && !anyIndeterminate && !anyUnchecked)
      {
        setter(curNode, true);
        return true;
      }
      else if (anyIndeterminate || (anyChecked && anyUnchecked))
      {
        setter(curNode, null);
        return null;
      }
      else
      {
        setter(curNode, false);
        return false;
      }
    }

    /// <summary>
    /// Number of sheet nodes in the tree just built, shown in the root's text.
    /// </summary>
    private int sheets_count;
    /// <summary>
    /// Index from UniqueId to sheets, built on first use and reset at the start of each collection.
    /// It is built from whichever list the first call passes, and later calls reuse it even if they
    /// pass another list. Several sheets may share a key, and a null document name takes the first
    /// of them.
    /// </summary>
    Dictionary<string, List<UISheet>> sheetsMap = null;
    UISheet GetSheetById2(string id, string docName, List<UISheet> _uiSheets = null)
    {
      if (id == null)
        return null;

      if (_uiSheets == null)
        _uiSheets = uiSheets;

      List<UISheet> invList;
      if (sheetsMap == null)
      {
        sheetsMap = new Dictionary<string, List<UISheet>>();
        foreach (var b in _uiSheets)
        {
          if (b != null && b.sheet != null)
          {
            if (!sheetsMap.TryGetValue(b.sheet.UniqueId, out invList))
            {
              invList = new List<UISheet>();
              sheetsMap.Add(b.sheet.UniqueId, invList);
            }
            invList.Add(b);
          }
        }
      }

      if (sheetsMap.TryGetValue(id, out invList))
      {
        foreach (var invSh in invList)
        {
          if (docName == null || docName == invSh.DocName)
            return invSh;
        }
      }
      return null;
    }
    /// <summary>
    /// Linear search by integer element id. A null document name matches a sheet in any document.
    /// </summary>
    UISheet GetSheetById(int id, string docName)
    {
      foreach (var b in uiSheets)
      {
        if (b != null && b.sheet != null && b.sheet.Id.IntegerValue == id)
        {
          if (docName == null || docName == b.DocName)
            return b;
        }
      }
      return null;
    }
    /// <summary>
    /// Rebuilds rootVis from the shown tree, named after the current category and flagged when it
    /// shows a sheet set, and brings treeSelection and imageSheetIds in line with the checks.
    /// </summary>
    internal void UpdateSelectedNodesAndImageIds(List<UISheet> _uiSheets = null)
    {
      rootVis = new VisGroup();
      rootVis.type = VisGroup.GroupType.GROUP_ROOT;
      rootVis.name = UISheet.CategorySelected;

      if (IsSheetSetCategory())
        rootVis.flags |= FLAG_SELECT_SHEET_SETS;

      UpdateSelectedNodesAndImageIdsRecursive(Nodes, rootVis, _uiSheets);
    }
    /// <summary>
    /// Builds one VisGroup for each node, mirroring the tree. A sheet node becomes a sheet entry
    /// only when linked documents are allowed or the sheet belongs to the open document. A checked
    /// node sets FLAG_HIDDEN and a cleared vector box sets FLAG_RASTERIZED.
    /// </summary>
    void UpdateSelectedNodesAndImageIdsRecursive(ObservableCollection<SNode> items, VisGroup parentVis, List<UISheet> _uiSheets = null)
    {
      if (items == null)
        return;
      bool isSame = true;
      // -1 means no child has been seen yet. The first child's flags are saved, and a child whose
      // flags differ marks the level mixed and ORs its flags into the saved value.
      var saveFlag = (VisGroup.Flags)(-1);

      bool childsFound = false;
      foreach (SNode sub_item in items)
      {
        //VisGroup => SNode/Items
        if (sub_item != null)
        {
          var subVis = new VisGroup();
          subVis.name = sub_item.Text;
          if (sub_item.Children != null && sub_item.Children.Count > 0)
          {
            UpdateSelectedNodesAndImageIdsRecursive(sub_item.Children, subVis, _uiSheets);
          }
          if (parentVis.childs == null)
          {
            parentVis.childs = new List<VisGroup>();
          }
          parentVis.childs.Add(subVis);

          //processing sheet ids
          if (!string.IsNullOrEmpty(sub_item.SheetId))
          {
            var sheet = GetSheetById2(sub_item.SheetId, sub_item.SheetDocName, _uiSheets);

            //remove from list of items (we shouldn't add new ones there)
            if (_uiSheets != null)
            {
              _uiSheets.Remove(sheet);
            }
            if (sheet != null && sheet.sheet != null)
            {
              if (proceedLinkedDocs || Doc.Document.Equals(sheet.sheet.Document))
              {
                subVis.type = VisGroup.GroupType.GROUP_SHEET;
                subVis.hash = (ulong)sheet.sheet.Id.IntegerValue;
                if (sub_item.IsChecked == true)
                {
                  subVis.flags = VisGroup.Flags.FLAG_HIDDEN;
                }
                if (sub_item.IsVectorChecked == false)
                {
                  subVis.flags |= VisGroup.Flags.FLAG_RASTERIZED;
                }

                // An existing entry, whether under the full key or the id-only key, is removed
                // when the node is unchecked. A new entry is added under the full key only when
                // the node is checked, so each sheet ends up in the list at most once.
                var info = new SheetInfo(sheet.sheet);
                var info2 = new SheetInfo(sheet.sheet.Id.IntegerValue);
                if (treeSelection.Contains(info))
                {
                  if (sub_item.IsChecked == false)
                  {
                    treeSelection.Remove(info);
                  }
                }
                else if (treeSelection.Contains(info2))
                {
                  if (sub_item.IsChecked == false)
                  {
                    treeSelection.Remove(info2);
                  }
                }
                else
                {
                  if (sub_item.IsChecked == true)
                  {
                    treeSelection.Add(info);
                  }
                }

                // The image list follows the vector box the opposite way: a sheet is added when
                // the box is cleared and removed when it is ticked.
                if (imageSheetIds.Contains(info))
                {
                  if (sub_item.IsVectorChecked == true)
                  {
                    imageSheetIds.Remove(info);
                  }
                }
                else if (imageSheetIds.Contains(info2))
                {
                  if (sub_item.IsVectorChecked == true)
                  {
                    imageSheetIds.Remove(info2);
                  }
                }
                else
                {
                  if (sub_item.IsVectorChecked == false)
                  {
                    imageSheetIds.Add(info);
                  }
                }
              }
            }
          }
          if (saveFlag == (VisGroup.Flags)(-1))
            saveFlag = subVis.flags;
          else if (saveFlag != subVis.flags)
          {
            isSame = false;
            if (subVis.flags != (VisGroup.Flags)(-1))
            {
              //-1 = FLAG_NOT_SET (not set by user)
              saveFlag |= subVis.flags;
            }
          }
          if (subVis.childs != null && subVis.childs.Count > 0)
            childsFound = true;
        }
      }
      //check equal vis flags and remove childs if found
      if (isSame && !childsFound)
      {
        parentVis.childs = null;
      }
      if (saveFlag != (VisGroup.Flags)(-1))
      {
        parentVis.flags |= saveFlag;
      }
    }

    /// <summary>
    /// Sets every node in the subtree through setter.
    /// </summary>
    void CheckedTree(ObservableCollection<SNode> items, Action<SNode, bool?> setter, bool isChecked)
    {
      foreach (SNode node in items)
      {
        setter(node, isChecked);
        if (node.Children.Count != 0)
          CheckedTree(node.Children, setter, isChecked);
      }
    }
    /// <summary>
    /// Expands or collapses every node in the subtree.
    /// </summary>
    void ExpandTree(ObservableCollection<SNode> items, bool isExpanded)
    {
      foreach (SNode node in items)
      {
        node.IsExpanded = isExpanded;
        if (node.Children.Count != 0)
          ExpandTree(node.Children, isExpanded);
      }
    }

    /// <summary>
    /// Sheets exported as images, meaning their vector box is cleared. Like treeSelection, the
    /// active list points at the plain list or the sheet-set list.
    /// </summary>
    List<SheetInfo> imageSheetIds { get; set; }
    List<SheetInfo> imageSheetIds0 { get; set; }
    List<SheetInfo> imageSheetIdsSet { get; set; }
    /// <summary>
    /// Rebuilds all per-sheet data from sheets_list and clears every cache that depends on it. Each
    /// sheet is read in its own invoke call, so with the window's dispatcher the UI can update
    /// between sheets. IsClosed is checked inside and after each step, so closing the window stops
    /// the loop early.
    /// </summary>
    internal async Task Async_CollectUISheets(List<SheetInfo> prevSelectedList)
    {
      using (var sw = new LogStopwatch("Async_CollectUISheets"))
      {
        HashSet<SheetInfo> prevSelectedSet = null;
        if (prevSelectedList != null)
        {
          prevSelectedSet = new HashSet<SheetInfo>(prevSelectedList);
        }

        int progressTotal = sheets_list.Count;
        int progressCurrent = 0;

        sheetsMap = null;
        allSheetSets = null;
        sheetsByCategories.Clear();
        nodeTreesByCategories.Clear();
        uiSheets.Clear();
        selectableCategories.Clear();

        foreach (var sheet in sheets_list)
        {
          await invoke(new Action(() =>
          {
            if (IsClosed) { return; }
            var uiSheet = new UISheet { sheet = sheet };

            // Collect data
            foreach (var item in sheet.ParametersMap)
            {
              var param = item as Autodesk.Revit.DB.Parameter;
              var shCat = param.GetSheetCategoryValue();
              string name = param.Definition.Name;
              // A file-path parameter with no value is grouped under the sheet's document name
              // instead, so that grouping splits sheets by document.
              if (shCat.Equals(SheetCategoryValue.None) && name == Evvirel.Utils.RevitLabel_SheetFilePath)
              {
                shCat = new SheetCategoryValue(Evvirel.Utils.GetDocName(sheet.Document));
              }
              Dictionary<SheetCategoryValue, List<UISheet>> valuesMap;
              if (!sheetsByCategories.TryGetValue(name, out valuesMap))
              {
                valuesMap = new Dictionary<SheetCategoryValue, List<UISheet>>();
                sheetsByCategories.Add(name, valuesMap);
              }
              List<UISheet> sheetsForValue;
              if (!valuesMap.TryGetValue(shCat, out sheetsForValue))
              {
                sheetsForValue = new List<UISheet>();
                valuesMap.Add(shCat, sheetsForValue);
              }
              sheetsForValue.Add(uiSheet);
            }

            var key = new SheetInfo(sheet);
            var key2 = new SheetInfo(sheet.Id.IntegerValue);
            // A sheet selected before, under either key form, starts out selected.
            if (prevSelectedSet != null && (prevSelectedSet.Contains(key) || prevSelectedSet.Contains(key2)))
              uiSheet.IsSelected = true;

            uiSheets.Add(uiSheet);
            // Progress is the share of sheets done: the 3rd of 12 gives 0.25.
            progress?.Invoke((double)(++progressCurrent) / (double)(progressTotal));

          }));
          if (IsClosed) { return; }
        }


        // Sorting

        foreach (var paramItem in sheetsByCategories)
        {
          // Only parameters with more than one distinct value are offered as groupings. The others
          // are emptied, since a single group would add nothing.
          if (paramItem.Value.Keys.Count > 1)
          {
            selectableCategories.Add(paramItem.Key);
          }
          else
          {
            paramItem.Value.Clear();
          }
        }
        selectableCategories.Sort();
        selectableCategories.Insert(0, LocResources.Resources.Filter_All);

        allSheetSets = Evvirel.Utils.getSheetSets(Doc.Document);
        if (allSheetSets.Count > 0)
        {
          // The empty entry separates the parameter names from the sheet-set entries.
          selectableCategories.Add("");

          foreach (ViewSheetSet vss in allSheetSets)
          {
            selectableCategories.Add(SheetSetPrefix + vss.Name);
          }
        }
      }
    }

    /// <summary>Shows the tree of the category chosen; answers whether the checked sheets may lie in several groups (null for a sheet set).</summary>
    internal bool? updateTree(string category)
    {
      bool? differentCategories = null;
      // The printer-setting message flag is set true while the tree is rebuilt, and the lambda
      // given to LogStopwatch sets it back to false.
      using (var sw = new LogStopwatch("updateTree", () => MarkersApp.Instance.ignoreIncompatiblePrinterSettingMessage = false))
      {
        // On the first call there is no earlier category, so the earlier kind is taken to be the
        // same as the new one and no list switch happens.
        bool? prevIsSheetSetCategory = null;
        if (UISheet.CategorySelected != null)
        {
          prevIsSheetSetCategory = IsSheetSetCategory();
        }

        UISheet.CategorySelected = category;

        bool isSheetSetCategory = IsSheetSetCategory();
        if (!prevIsSheetSetCategory.HasValue)
        {
          prevIsSheetSetCategory = isSheetSetCategory;
        }

        MarkersApp.Instance.ignoreIncompatiblePrinterSettingMessage = true;

        // The first build only has the lists loaded from ExportParams, so it applies them
        // directly. Export checks are skipped for sheet sets because those nodes have no check
        // boxes.
        if (!bCategoriesFilled || treeSelection == null)
        {
          PopulateTree();

          if (treeSelection.Count > 0 && !isSheetSetCategory)
          {
            CheckPrevious(treeSelection, node =>
            {
              return node.IsChecked;
            }, (node, value) =>
            {
              node.IsChecked = value;
            });
          }

          if (imageSheetIds.Count > 0)
          {
            CheckPrevious(imageSheetIds, node =>
            {
              var nodeChk = node.IsVectorChecked;
              return nodeChk == null ? (bool?)null : !nodeChk.Value;
            }, (node, value) =>
            {
              node.IsVectorChecked = value == null ? (bool?)null : !value.Value;
            });
          }
        }
        else
        {
          //save previous selection
          var tmpUISheets = new List<UISheet>(uiSheets);

          UpdateSelectedNodesAndImageIds(tmpUISheets);

          if (prevIsSheetSetCategory != isSheetSetCategory)
            selectTreeSelection(isSheetSetCategory);

          PopulateTree();

          if (!isSheetSetCategory)
          {
            CheckPrevious(treeSelection, node =>
            {
              return node.IsChecked;
            }, (node, value) =>
            {
              node.IsChecked = value;
            });
          }

          CheckPrevious(imageSheetIds, node =>
          {
            var nodeChk = node.IsVectorChecked;
            return nodeChk == null ? (bool?)null : !nodeChk.Value;
          }, (node, value) =>
          {
            node.IsVectorChecked = value == null ? (bool?)null : !value.Value;
          });
        }

        if (!isSheetSetCategory)
        {
          // Outside sheet sets the label answer is simply whether anything is selected, and the
          // whole tree is expanded.
          differentCategories = treeSelection.Count > 0;
          ExpandTree(Nodes, true);
        }
      }
      return differentCategories;
    }

    internal bool bCategoriesFilled = false;
    private int vsheets_Count;
    private ExportParams exportParams;

    /// <summary>
    /// Key for one sheet: its integer id plus either its document name, when useDocName is true as
    /// by default, or its Document. The id-only constructor leaves both empty, so such a key equals
    /// only other id-only keys, and lookups elsewhere try both forms. Equal keys always sum to
    /// equal hash codes.
    /// </summary>
    internal struct SheetInfo : IEquatable<SheetInfo>
    {
      internal int id;
      internal Document doc;
      private string docName;

      internal string DocName
      {
        get { return docName; }
      }

      internal SheetInfo(ViewSheet sheet)
      {
        id = sheet.Id.IntegerValue;
        doc = sheet.Document;
        docName = useDocName ? Evvirel.Utils.GetDocName(doc) : null;
      }

      internal SheetInfo(int _id, Document _doc)
      {
        id = _id;
        doc = _doc;
        docName = useDocName ? Evvirel.Utils.GetDocName(doc) : null;
      }

      internal SheetInfo(int _id, string _docName)
      {
        id = _id;
        docName = _docName;
        doc = null;
      }

      internal SheetInfo(int _id)
      {
        id = _id;
        docName = null;
        doc = null;
      }

      public override int GetHashCode()
      {
        if (useDocName)
          return id.GetHashCode() + (docName != null ? docName.GetHashCode() : 0);

        return id.GetHashCode() + (doc != null ? doc.GetHashCode() : 0);
      }

      public override bool Equals(object obj)
      {
        return obj is SheetInfo && Equals((SheetInfo)obj);
      }

      public bool Equals(SheetInfo other)
      {
        if (useDocName)
          return id == other.id && string.Equals(docName, other.docName);

        if (id != other.id)
          return false;
        if (doc == null)
          return other.doc == null;
        return doc.Equals(other.doc);
      }

      /// <summary>
      /// Static, so it switches equality and hashing for every SheetInfo, as well as the document
      /// name taken by the constructors that receive a sheet or a Document.
      /// </summary>
      internal static bool useDocName = true;
    }

    /// <summary>
    /// One collected sheet with a selection flag that raises change notifications.
    /// </summary>
    internal class UISheet : INotifyPropertyChanged
    {
      private static string categorySelected;
      private static string defaultFilePathCat;
      public ViewSheet sheet;
      private bool isSelected;

      /// <summary>
      /// Static, so the grouping in use is shared by every sheet, every tree method and every open
      /// window.
      /// </summary>
      public static string CategorySelected
      {
        get { return categorySelected; }
        set
        {
          categorySelected = value;
          if (defaultFilePathCat == null)
            defaultFilePathCat = Evvirel.Utils.RevitLabel_SheetFilePath;
        }
      }

      public string Name
      {
        get { return sheet.UIName(); }
      }

      public bool IsSelected
      {
        get { return isSelected; }
        set
        {
          if (isSelected != value)
          {
            isSelected = value;
            NotifyPropertyChanged("IsSelected");
          }
        }
      }

      /// <summary>
      /// Worked out from the sheet's document on each read.
      /// </summary>
      public string DocName
      {
        get { return Evvirel.Utils.GetDocName(sheet.Document); }
      }

      public event PropertyChangedEventHandler PropertyChanged;

      private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
      {
        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    private class SheetsComparer : System.Collections.IComparer, IComparer<UISheet>
    {
      /// <summary>
      /// Splits a sheet number into a prefix and a trailing number, which is digits optionally
      /// preceded by digits and a dot. Both groups may be empty, so any single-line string matches.
      /// "A-101" gives "A-" and "101", and "A-1.5" gives "A-" and "1.5".
      /// </summary>
      private static Regex regexSheetNumber = new Regex(@"^(?<prefix>.*?)(?<number>(?:[0-9]+\.)?[0-9]*)$");
      private static int rgPrefix = regexSheetNumber.GroupNumberFromName("prefix");
      private static int rgNumber = regexSheetNumber.GroupNumberFromName("number");

      public int Compare(object left, object right)
      {
        return Compare((UISheet)left, (UISheet)right);
      }

      /// <summary>
      /// Equal prefixes compare by the number as an integer. "A-20" comes before "A-101" here,
      /// though ordinal order would put it after. A number with a dot, or an empty one, fails the
      /// integer parse and is compared as text. A string that does not match sorts before one that
      /// does.
      /// </summary>
      public int Compare(UISheet left, UISheet right)
      {
        string leftNumber = left.sheet.SheetNumber;
        string rightNumber = right.sheet.SheetNumber;
        Match leftMatch = regexSheetNumber.Match(leftNumber);
        Match rightMatch = regexSheetNumber.Match(rightNumber);

        if (leftMatch.Success && !rightMatch.Success)
          return 1;
        if (!leftMatch.Success && rightMatch.Success)
          return -1;
        if (!leftMatch.Success && !rightMatch.Success)
          return string.CompareOrdinal(leftNumber, rightNumber);

        int result = string.CompareOrdinal(leftMatch.Groups[rgPrefix].Value, rightMatch.Groups[rgPrefix].Value);
        if (result == 0)
        {
          string leftDigits = leftMatch.Groups[rgNumber].Value;
          string rightDigits = rightMatch.Groups[rgNumber].Value;
          int leftValue, rightValue;
          if (int.TryParse(leftDigits, out leftValue) && int.TryParse(rightDigits, out rightValue))
            result = leftValue - rightValue;
          else
            result = string.CompareOrdinal(leftDigits, rightDigits);
        }
        return result;
      }
    }
  }
}
