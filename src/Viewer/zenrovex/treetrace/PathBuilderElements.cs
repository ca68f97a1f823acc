/*
 * Fits a row of home, loading, error, root shortcut and folder elements into a given width.
 * RecalculateWithConfiguration stores the configuration, resets every element, then runs a fixed
 * series of shrinking steps, measuring with CalcElementsWidth after each and stopping at the first
 * fit. The steps share state: each element's Collapsed and FixWidth, the visibleFolders list and
 * the multi-dot element. PathBuilderResult reads these same objects and turns them into an ordered
 * list of elements with delimiter kinds.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace zenrovex.treetrace
{
	public class PathBuilderElements : IDisposable
	{
		#region Private fields

		private PathBuilderConfiguration configuration;

		private HomeElement homeElement;
		private LoadingIndicatorElement loadingIndicator;
		private ErrorLoadingIndicatorElement error;
		private CollapsableElement zenrovexRoot;
		/// <summary>
		/// Exists only after TryMultipointFolders ran in the latest recalculation;
		/// PrepareForCalculations drops it so an older truncation doesn't carry over.
		/// </summary>
		private MultiDotTruncationElement multiDotTruncationElement;
		/// <summary>
		/// Folders as given at construction, in display order; never trimmed, so each recalculation
		/// can rebuild visibleFolders from it.
		/// </summary>
		private List<CollapsableElement> sourceFolders = new List<CollapsableElement>();
		/// <summary>
		/// Working list for one recalculation: TryMultipointFolders removes leading nodes from it,
		/// and PathBuilderResult keeps this same list rather than a copy.
		/// </summary>
		private LinkedList<CollapsableElement> visibleFolders = new LinkedList<CollapsableElement>();

		#endregion


		/// <summary>
		/// Constructor for all elements except error and loadingIndicator
		/// </summary>
		/// <param name="homeElement"></param>
		/// <param name="shortcutElement"></param>
		public PathBuilderElements(HomeElement homeElement, BoxRootElement shortcutElement)
		{
			this.homeElement = homeElement;
			this.zenrovexRoot = shortcutElement;
		}

		/// <summary>
		/// Constructor for all elements except error and loadingIndicator
		/// </summary>
		/// <param name="homeElement"></param>
		/// <param name="shortcutElement"></param>
		public PathBuilderElements(HomeElement homeElement, ProcoreRootElement shortcutElement)
		{
			this.homeElement = homeElement;
			this.zenrovexRoot = shortcutElement;
		}

		/// <summary>
		/// Constructor for loadingIndicator case
		/// </summary>
		/// <param name="homeElement"></param>
		/// <param name="loadingIndicator"></param>
		public PathBuilderElements(HomeElement homeElement, LoadingIndicatorElement loadingIndicator)
		{
			this.homeElement = homeElement;
			this.loadingIndicator = loadingIndicator;
		}

		/// <summary>
		/// Constructir for Box
		/// </summary>
		/// <param name="homeElement"></param>
		/// <param name="shortcutElement"></param>
		/// <param name="folderElements"></param>
		public PathBuilderElements(HomeElement homeElement, BoxRootElement shortcutElement, List<BoxFolderElement> folderElements) : this(homeElement, shortcutElement)
		{
			// AddRange copies the references into this instance's own list, so later changes to
			// the caller's list are not seen here.
			sourceFolders.AddRange(folderElements);
		}

		/// <summary>
		/// Constructor for procore
		/// </summary>
		/// <param name="homeElement"></param>
		/// <param name="shortcutElement"></param>
		/// <param name="loadingIndicator"></param>
		/// <param name="errorLoadingIndicatorElement"></param>
		/// <param name="visibleFolderElements"></param>
		public PathBuilderElements(HomeElement homeElement, ProcoreRootElement shortcutElement, LoadingIndicatorElement loadingIndicator, ErrorLoadingIndicatorElement errorLoadingIndicatorElement, LinkedList<ProcoreFolderElement> visibleFolderElements) : this(homeElement, shortcutElement)
		{
			this.loadingIndicator = loadingIndicator;
			this.error = errorLoadingIndicatorElement;
			sourceFolders.AddRange(visibleFolderElements);
		}

		/// <summary>
		/// Constructor for all except BoxElement and ProcoreElement
		/// </summary>
		/// <param name="home"></param>
		/// <param name="zenrovexRoot"></param>
		/// <param name="loading"></param>
		/// <param name="error"></param>
		/// <param name="folders"></param>
		public PathBuilderElements(HomeElement home, CollapsableElement zenrovexRoot, LoadingIndicatorElement loading, ErrorLoadingIndicatorElement error, List<CollapsableElement> folders) : this(home, loading)
		{
			this.zenrovexRoot = zenrovexRoot;
			this.error = error;
			sourceFolders.AddRange(folders);
		}

		/// <summary>
		/// Main Path Builder method
		/// </summary>
		/// <returns>Result with Success set to false, if there is not enough space for displaying all elements</returns>
		public PathBuilderResult RecalculateWithConfiguration(PathBuilderConfiguration pathBuilderConfiguration)
		{
			configuration = pathBuilderConfiguration;

			bool success = RecalculateWidthsAndGetResult();

			return new PathBuilderResult(homeElement, error, loadingIndicator, zenrovexRoot, multiDotTruncationElement, visibleFolders, success);
		}

		/// <summary>
		/// Steps run from least to most lossy, each building on the state the previous one left. A
		/// fit means the measured width is at most availableWidth. False means even hiding every
		/// folder text did not fit, and the elements stay in that state.
		/// </summary>
		private bool RecalculateWidthsAndGetResult()
		{
			var availableWidth = configuration.availableWidth;
			PrepareForCalculations();
			if (CalcElementsWidth() <= availableWidth)
			{
				return true;
			}

			TryReduceFoldersText();
			if (CalcElementsWidth() <= availableWidth)
			{
				return true;
			}

			// Collapsed wins over FixWidth when measuring, so the widths set by the previous step
			// stop counting; the last folder keeps its full text.
			CollapseFoldersText(true, false);
			if (CalcElementsWidth() <= availableWidth)
			{
				return true;
			}

			TryMultipointFolders();
			if (CalcElementsWidth() <= availableWidth)
			{
				return true;
			}

			TryReduceZenrovexShortcutText();
			if (CalcElementsWidth() <= availableWidth)
			{
				return true;
			}

			CollapseZenrovexShortcut(true);
			if (CalcElementsWidth() <= availableWidth)
			{
				return true;
			}

			// try to reduce last folder
			TryReduceLastFolder();
			if (CalcElementsWidth() <= availableWidth)
			{
				return true;
			}

			// try to cut out all elements
			CollapseFoldersText(true, true);
			if (CalcElementsWidth() <= availableWidth)
			{
				return true;
			}

			return false;
		}

		private void PrepareForCalculations()
		{
			// Restores every source folder, since an earlier TryMultipointFolders run may have
			// removed some from visibleFolders.
			FillVisibleFolders();
			if (zenrovexRoot != null)
			{
				zenrovexRoot.FixWidth = null;
				zenrovexRoot.Collapsed = false;
			}
			if (multiDotTruncationElement != null)
			{
				multiDotTruncationElement = null;
			}

			foreach (var folder in sourceFolders)
			{
				folder.FixWidth = null;
				folder.Collapsed = false;
			}
		}

		/// <summary>
		/// Last element shoud use all available width
		/// </summary>
		private void TryReduceLastFolder()
		{
			// Measures with every folder hidden, then shows only the last one again; the others
			// stay hidden from the earlier step. The last folder gets the leftover width. Example:
			// availableWidth 300 with 220 used leaves 80; with minimalFolderText 40 and padding 6
			// it gets FixWidth 74, so text plus padding fill the 80. A leftover of 40 or less
			// hides its text. With no leftover it stays at full width, and the next step hides it.
			if (visibleFolders.Last != null)
			{
				CollapseFoldersText(true, true);
				var spaceUsedByFolders = CalcElementsWidth();
				CollapseFoldersText(true, false);
				var freeSpace = configuration.availableWidth - spaceUsedByFolders;
				if (freeSpace > 0)
				{
					var lastElement = visibleFolders.Last.Value;
					if (freeSpace <= configuration.minimalFolderText)
					{
						lastElement.Collapsed = true;
						lastElement.FixWidth = null;
					}
					else
					{
						lastElement.FixWidth = freeSpace - configuration.elementsWidthChecker.PaddingBetweenIconAndText;
					}
				}
			}
		}

		/// <summary>
		/// Root shortcut text should use the space left by the other elements
		/// </summary>
		private void TryReduceZenrovexShortcutText()
		{
			// Same scheme as TryReduceLastFolder applied to the root. It measures with the root
			// hidden, then shows it again. The root's text width is then fixed to the remaining
			// space minus padding, or hidden when that space is at most minimalFolderText. With no
			// positive remaining space nothing changes, and the next step collapses the root.
			if (zenrovexRoot != null)
			{
				CollapseZenrovexShortcut(true);
				var spaceUsedByElements = CalcElementsWidth();
				CollapseZenrovexShortcut(false);
				var freeSpace = configuration.availableWidth - spaceUsedByElements;
				if (freeSpace > 0)
				{
					if (freeSpace <= configuration.minimalFolderText)
					{
						zenrovexRoot.Collapsed = true;
						zenrovexRoot.FixWidth = null;
					}
					else
					{
						zenrovexRoot.FixWidth = freeSpace - configuration.elementsWidthChecker.PaddingBetweenIconAndText;
					}
				}
			}
		}

		private void CollapseZenrovexShortcut(bool collapse)
		{
			if (zenrovexRoot != null)
			{
				zenrovexRoot.Collapsed = collapse;
			}
		}

		/// <summary>
		/// Changes first element to "...", if nessesery
		/// </summary>
		private void TryMultipointFolders()
		{
			if (!visibleFolders.Any())
			{
				return;
			}

			// Created even if no folder is moved afterwards, so its icon and delimiter count from
			// here on and it appears in the result.
			multiDotTruncationElement = new MultiDotTruncationElement();

			// Removes folders from the front but keeps the last one. The non-last folders are
			// already collapsed, so each removal saves one icon and one delimiter. The removed
			// titles go to the multi-dot element in order.
			while (CalcElementsWidth() > configuration.availableWidth && visibleFolders.Count > 1)
			{
				var first = visibleFolders.First;
				multiDotTruncationElement.AddElementBehind(first.Value.Title);
				visibleFolders.RemoveFirst();
			}
		}

		private void CollapseFoldersText(bool collapse, bool collapseLast)
		{
			if (!visibleFolders.Any())
			{
				return;
			}

			var lastFolder = visibleFolders.Last.Value;
			foreach (var folder in visibleFolders)
			{
				// Only Collapsed is set; FixWidth values stay and apply again if a later step
				// shows the folder.
				folder.Collapsed = folder == lastFolder ? collapseLast : collapse;
			}
		}

		/// <summary>
		/// All folders elements except the last one should try grow equally to available space
		/// </summary>
		private void TryReduceFoldersText()
		{
			if (!visibleFolders.Any())
			{
				return;
			}

			// Measures with non-last folders hidden while the last folder and other elements count
			// at full width, so freeSpace is what the non-last texts may share.
			CollapseFoldersText(true, false);
			var spaceUsedByFolders = CalcElementsWidth();
			CollapseFoldersText(false, false);
			var freeSpace = configuration.availableWidth - spaceUsedByFolders;
			if (freeSpace > 0)
			{
				var lastFolder = visibleFolders.Last.Value;
				var totalFolderTextWidth = visibleFolders
					.Where(x => x != lastFolder)
					.Sum(x => configuration.elementsWidthChecker.GetTextPreferredWidth(x.Title) + configuration.elementsWidthChecker.PaddingBetweenIconAndText);

				// The full-width row already failed to fit, so freeSpace is smaller than
				// totalFolderTextWidth and delta is below 1. Every non-last folder then shrinks by
				// the same factor. Example: freeSpace 100 with folder widths 150 and 50 gives
				// delta 0.5, so the widths become 75 and 25. With a single folder the loop has
				// nothing to scale.
				var delta = freeSpace / totalFolderTextWidth;

				foreach (var folder in visibleFolders)
				{
					if (folder != lastFolder)
					{
						var folderWidth = configuration.elementsWidthChecker.GetTextPreferredWidth(folder.Title) + configuration.elementsWidthChecker.PaddingBetweenIconAndText;
						var increasedFolderWidth = Mathf.Floor(delta * folderWidth);
						// A scaled width at or below minimalFolderText is too short to show. The
						// folder keeps its natural width if that is itself within the minimum,
						// otherwise it is hidden. With minimum 30, 25 from a natural 50 is hidden,
						// while 10 from a natural 20 stays at 20.
						if (increasedFolderWidth <= configuration.minimalFolderText)
						{
							if (folderWidth <= configuration.minimalFolderText)
							{
								folder.FixWidth = folderWidth - configuration.elementsWidthChecker.PaddingBetweenIconAndText;
								folder.Collapsed = false;
							}
							else
							{
								folder.FixWidth = null;
								folder.Collapsed = true;
							}
						}
						else
						{
							// FixWidth holds the text width alone; the padding is added back when
							// measuring.
							folder.FixWidth = increasedFolderWidth - configuration.elementsWidthChecker.PaddingBetweenIconAndText;
						}

					}
				}
			}
		}

		private IEnumerable<ITreeTraceElement> GetElementsWithWidths()
		{
			if (homeElement != null)
			{
				yield return homeElement;
			}

			if (error != null)
			{
				yield return error;
			}

			if (zenrovexRoot != null)
			{
				yield return zenrovexRoot;
			}

			if (loadingIndicator != null)
			{
				yield return loadingIndicator;
			}

			if (multiDotTruncationElement != null)
			{
				yield return multiDotTruncationElement;
			}

			if (visibleFolders.Any())
			{
				foreach (var folder in visibleFolders)
				{
					yield return folder;
				}
			}

		}

		private void FillVisibleFolders()
		{
			visibleFolders.Clear();
			if (sourceFolders.Any())
			{ 
				sourceFolders.ForEach(x =>
				{
					visibleFolders.AddLast(x);
				});
			}
		}

		/// <summary>
		/// A null or collapsed element adds nothing. Otherwise the element adds its FixWidth, or
		/// its preferred title width when FixWidth is null, plus PaddingBetweenIconAndText.
		/// </summary>
		private float CalcCollapsableElementTextWidthWithPadding(CollapsableElement element)
		{
			if (element == null)
			{
				return 0f;
			}

			if (element.Collapsed)
			{
				return 0f;
			}
			else if (element.FixWidth != null)
			{
				return element.FixWidth.Value + configuration.elementsWidthChecker.PaddingBetweenIconAndText;
			}
			return configuration.elementsWidthChecker.GetTextPreferredWidth(element.Title) + configuration.elementsWidthChecker.PaddingBetweenIconAndText;
		}

		/// <summary>
		/// Sums one icon per present element, the texts of root and visible folders, and
		/// delimeterWidth times a counter. Home, loading, root and multi-dot each add one to the
		/// counter. So does each folder after the first, and an error element subtracts one.
		/// Example: home, root and three folders give 4 delimiters; adding an error gives 3.
		/// </summary>
		private float CalcElementsWidth()
		{
			float totalWidth = 0;

			int numElementsWithoutIcons = 0;

			if (homeElement != null)
			{
				totalWidth += configuration.elementsWidthChecker.ElementIconWidth;
				numElementsWithoutIcons++;
			}
			if (error != null)
			{
				totalWidth += configuration.elementsWidthChecker.ElementIconWidth;
				numElementsWithoutIcons--;
			}
			if (loadingIndicator != null)
			{
				totalWidth += configuration.elementsWidthChecker.ElementIconWidth;
				numElementsWithoutIcons++;
			}
			if (zenrovexRoot != null)
			{
				totalWidth += configuration.elementsWidthChecker.ElementIconWidth;

				var rootWidthWithPaddings = CalcCollapsableElementTextWidthWithPadding(zenrovexRoot);
				if (rootWidthWithPaddings > 0)
				{
					totalWidth += rootWidthWithPaddings;
				}

				numElementsWithoutIcons++;
			}
			if (multiDotTruncationElement != null)
			{
				totalWidth += configuration.elementsWidthChecker.ElementIconWidth;
				numElementsWithoutIcons++;
			}

			if (visibleFolders.Any())
			{
				foreach (var item in visibleFolders)
				{
					totalWidth += configuration.elementsWidthChecker.ElementIconWidth;

					var folderWidthWithPaddings = CalcCollapsableElementTextWidthWithPadding(item);
					if (folderWidthWithPaddings > 0)
					{
						totalWidth += folderWidthWithPaddings;
					}
				}

				numElementsWithoutIcons += visibleFolders.Count - 1;
			}

			totalWidth += numElementsWithoutIcons * configuration.delimeterWidth;

			return totalWidth;
		}

		/// <summary>
		/// sourceFolders becomes null, so RecalculateWithConfiguration must not run afterwards.
		/// visibleFolders is left intact, so an earlier PathBuilderResult still lists its folders.
		/// </summary>
		public void Dispose()
		{
			configuration = null;

			homeElement = null;
			loadingIndicator = null;
			error = null;
			zenrovexRoot = null;
			sourceFolders.Clear();
			sourceFolders = null;
		}

		#region Result

		/// <summary>
		/// Holds the elements from one recalculation plus the fit flag. The folder sequence is the
		/// builder's own list, so another recalculation on the same builder changes what an older
		/// result lists.
		/// </summary>
		public class PathBuilderResult
		{
			public bool Success { get; private set; }

			public PathBuilderResult(HomeElement homeElement, ErrorLoadingIndicatorElement error, LoadingIndicatorElement loadingIndicator, CollapsableElement zenrovexRoot, MultiDotTruncationElement multiDot, IEnumerable<CollapsableElement> visibleFolders, bool success)
			{
				HomeElement = homeElement;
				ErrorLoading = error;
				LoadingIndicator = loadingIndicator;
				ZenrovexRoot = zenrovexRoot;
				MultiDot = multiDot;
				VisibleFolders = visibleFolders;
				Success = success;
			}

			public List<ElementWithDelimeter> GetElementsWithDelimeters()
			{
				// Order is home, loading, root, multi-dot, then folders. The error element gets no
				// entry but turns home's delimiter into ErrorDelimeter. Each entry starts with a
				// delimiter after it, and the last one's is cleared, so home and two folders give
				// Normal, Normal, None.
				var result = new List<ElementWithDelimeter>();

				if (HomeElement != null)
				{
					result.Add(new ElementWithDelimeter(HomeElement, ErrorLoading == null ? DelimeterType.NormalDelimeter : DelimeterType.ErrorDelimeter));
				}

				if (LoadingIndicator != null)
				{
					result.Add(new ElementWithDelimeter(LoadingIndicator, DelimeterType.NormalDelimeter));
				}

				if (ZenrovexRoot != null)
				{
					result.Add(new ElementWithDelimeter(ZenrovexRoot, DelimeterType.NormalDelimeter));
				}

				if (MultiDot != null)
				{
					result.Add(new ElementWithDelimeter(MultiDot, DelimeterType.NormalDelimeter));
				}

				if (VisibleFolders != null && VisibleFolders.Any())
				{
					result.AddRange(VisibleFolders.Select(x => new ElementWithDelimeter(x, DelimeterType.NormalDelimeter)));
				}

				if (result.Any())
				{
					result.Last().Delimeter = DelimeterType.None;
				}

				return result;
			}

			private HomeElement HomeElement { get; set; }
			private ErrorLoadingIndicatorElement ErrorLoading { get; set; }
			private LoadingIndicatorElement LoadingIndicator { get; set; }
			private CollapsableElement ZenrovexRoot { get; set; }
			private MultiDotTruncationElement MultiDot { get; set; }
			private IEnumerable<CollapsableElement> VisibleFolders { get; set; }

			public class ElementWithDelimeter
			{
				public ITreeTraceElement Element;
				public DelimeterType Delimeter;

				public ElementWithDelimeter(ITreeTraceElement element, DelimeterType delimeter)
				{
					Element = element;
					Delimeter = delimeter;
				}
			}

			public enum DelimeterType
			{
				None,
				ErrorDelimeter,
				NormalDelimeter,
			}
		}
		#endregion

		#region Configuration

		/// <summary>
		/// Inputs for one recalculation: the width to fit, one delimiter's width, the measurer for
		/// icon, padding and text widths, and the text width at or below which a text counts as too
		/// small to show.
		/// </summary>
		public class PathBuilderConfiguration
		{
			public float availableWidth { get; private set; }
			public float delimeterWidth { get; private set; }
			public IElementsWidthChecker elementsWidthChecker { get; private set; }
			public float minimalFolderText { get; private set; }

			public PathBuilderConfiguration(float availableWidth, float delimeterWidth, IElementsWidthChecker elementsWidthChecker, float minimalFolderText)
			{
				this.availableWidth = availableWidth;
				this.delimeterWidth = delimeterWidth;
				this.elementsWidthChecker = elementsWidthChecker;
				this.minimalFolderText = minimalFolderText;
			}
		}

		#endregion
	}
}
