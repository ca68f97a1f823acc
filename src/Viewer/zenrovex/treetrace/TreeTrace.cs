/*
 * Unity view that draws the path row. Each Refresh releases the previous presenters and
 * delimiters, then fits the current builder's elements into the width of widthRect. It then spawns
 * one presenter and delimiter per result entry under elementsParent. A selected element is
 * appended after the path, and its width is reserved beforehand. Refresh runs on enable, on size
 * change, on the builder's OnRefresh, and when the builder or selection changes; Awake must run
 * first, as it creates the pools and lists Refresh uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace zenrovex.treetrace
{
	public class TreeTrace : MonoBehaviour, ITreeTraceView
	{
		[SerializeField]
		private RectTransform widthRect;

		[SerializeField]
		private RectTransform elementsParent;

		[SerializeField]
		private float widthRectHorizontalOffsets;

		[Header("Prefabs")]
		[SerializeField]
		private TreeTraceElementView elementPrefab;

		[SerializeField]
		private TreeTraceElementView homeElementPrefab;

		[SerializeField]
		private TreeTraceElementView multidotElementPrefab;

		[SerializeField]
		private TreeTraceElementView folderElementPrefab;

		[SerializeField]
		private TreeTraceElementView zenrovexShortcutElementPrefab;

		[SerializeField]
		private TreeTraceElementView loadingElementPrefab;

		[SerializeField]
		private RectTransform delimiterPrefab;

		[SerializeField]
		private RectTransform errorDelimiterPrefab;

		private float delimeterWidth;
		private IElementsWidthChecker elementsWidthChecker;
		private List<TreeTraceElementPresenter> presenters;
		private List<RectTransform> delimeters;
		private ITreeTracePathBuilder pathBuilder;
		private ElementWithTitle selectedElement;
		private Canvas _canvas;

		public event Action<ITreeTraceElement> OnElementClick;

		/// <summary>
		/// Looked up once among the parents and cached for later Refresh calls.
		/// </summary>
		private Canvas canvas
		{
			get
			{
				if (_canvas == null)
				{
					_canvas = GetComponentInParent<Canvas>();
				}
				return _canvas;
			}
		}

		private void Awake()
		{
			elementPrefab.GAME_OBJ.CreatePool();
			homeElementPrefab.GAME_OBJ.CreatePool();
			multidotElementPrefab.GAME_OBJ.CreatePool();
			folderElementPrefab.GAME_OBJ.CreatePool();
			zenrovexShortcutElementPrefab.GAME_OBJ.CreatePool();
			loadingElementPrefab.GAME_OBJ.CreatePool();
			delimiterPrefab.CreatePool();
			errorDelimiterPrefab.CreatePool();

			delimeters = new List<RectTransform>();
			presenters = new List<TreeTraceElementPresenter>();
			delimeterWidth = delimiterPrefab.rect.width;
			// All widths are measured with this one prefab, whichever prefab later shows the
			// element.
			elementsWidthChecker = elementPrefab;
		}

		private void OnEnable()
		{
			Refresh();
		}

		private void OnRectTransformDimensionsChange()
		{
			Refresh();
		}

		private void SetPathBuilder(ITreeTracePathBuilder newBuilder)
		{
			// Same instance: nothing to rebind. A new instance disposes the old one and clears the
			// selection, so a selection must be set again after each new path.
			if (pathBuilder == newBuilder)
			{
				return;
			}

			if (pathBuilder != null)
			{
				pathBuilder.OnRefresh -= Refresh;
				pathBuilder.Dispose();
			}

			pathBuilder = newBuilder;
			selectedElement = null;

			// A null builder leaves the row as drawn; Clear refreshes separately to empty it.
			if (newBuilder != null)
			{
				newBuilder.OnRefresh += Refresh;
				Refresh();
			}
		}

		/// <summary>
		/// Example: 500 wide with offsets 20, delimiter 10, icon 24, padding 6 and a selected title
		/// of 90 leaves 350 for the path.
		/// </summary>
		private float CalculateTargetWidth()
		{
			var result = widthRect.rect.width;
			result -= widthRectHorizontalOffsets;
			if (selectedElement != null)
			{
				result -= delimeterWidth;
				result -= elementsWidthChecker.ElementIconWidth;
				result -= elementsWidthChecker.PaddingBetweenIconAndText;
				result -= elementsWidthChecker.GetTextPreferredWidth(selectedElement.Title);
			}

			return result;
		}

		private void Refresh()
		{
			// Skipped while the canvas is inactive; OnEnable refreshes again later. The pools and
			// lists are created in Awake; the null checks below guard against running before it.
			if (!canvas.isActiveAndEnabled)
			{
				return;
			}
			presenters?.ForEach(x => x.Release());
			presenters?.Clear();
			delimeters?.ForEach(x => x.Recycle(true));
			delimeters?.Clear();

			if (pathBuilder == null)
			{
				return;
			}

			RectTransform lastDelimeter = null;

			using (var buildedPathInfo = pathBuilder.GetElements())
			{
				// Success is not read here, so a row that doesn't fit is still drawn in its most
				// collapsed state; the using block disposes the builder's elements once the list
				// is built.
				var result = buildedPathInfo.RecalculateWithConfiguration(new PathBuilderElements.PathBuilderConfiguration(CalculateTargetWidth(), delimeterWidth, elementPrefab, elementsWidthChecker.MinimalTextWidth))
					.GetElementsWithDelimeters();

				foreach (var elementWithDelimeter in result)
				{
					TreeTraceElementView elementPrefab = null;
					switch (elementWithDelimeter.Element.ElementType)
					{
						case TreeTraceElementType.Home:
							elementPrefab = homeElementPrefab;
							break;
						case TreeTraceElementType.ZenrovexShortcut:
							elementPrefab = zenrovexShortcutElementPrefab;
							break;
						case TreeTraceElementType.MultiDot:
							elementPrefab = multidotElementPrefab;
							break;
						case TreeTraceElementType.Folder:
							elementPrefab = folderElementPrefab;
							break;
						case TreeTraceElementType.File:
							elementPrefab = this.elementPrefab;
							break;
						case TreeTraceElementType.Error:
							// Error entries get no presenter; the error shows only through home's
							// ErrorDelimeter.
							elementPrefab = null;
							break;
						case TreeTraceElementType.Loading:
							elementPrefab = loadingElementPrefab;
							break;
						default:
							Debug.LogError("Exception: Implement TreeTrace element prefab for : " + (elementWithDelimeter.Element.ElementType.GetType() + " with value = " + elementWithDelimeter.Element.ElementType.ToString()));
							break;
					}

					if (elementPrefab != null)
					{
						var presenter = new TreeTraceElementPresenter(elementWithDelimeter.Element, elementPrefab, elementsParent);
						// Adds the handlers subscribed at this moment; handlers added to
						// OnElementClick later reach these presenters only after the next Refresh.
						presenter.OnClick += OnElementClick;
						presenters.Add(presenter);
					}

					//add delimeters
					switch (elementWithDelimeter.Delimeter)
					{
						case PathBuilderElements.PathBuilderResult.DelimeterType.ErrorDelimeter:
							var errorDelimeter = errorDelimiterPrefab.Spawn(elementsParent);
							delimeters.Add(errorDelimeter);
							break;
						case PathBuilderElements.PathBuilderResult.DelimeterType.NormalDelimeter:
							lastDelimeter = delimiterPrefab.Spawn(elementsParent);
							delimeters.Add(lastDelimeter);
							break;
						case PathBuilderElements.PathBuilderResult.DelimeterType.None:
							break;
					}
				}


				if (selectedElement != null)
				{
					// The delimiter before the selection is needed only when some path element
					// precedes it.
					if (result.Any())
					{
						lastDelimeter = delimiterPrefab.Spawn(elementsParent);
						delimeters.Add(lastDelimeter);
					}

					TreeTraceElementView prefab = null;
					if (selectedElement.ElementType == TreeTraceElementType.File)
					{
						prefab = elementPrefab;
					}
					else if (selectedElement.ElementType == TreeTraceElementType.Folder)
					{
						prefab = folderElementPrefab;
					}
					else
					{
						Debug.LogError("Exception: Implement TreeTrace selected prefab for : " + (selectedElement.ElementType.GetType() + " with value = " + selectedElement.ElementType.ToString()));
					}

					var selectedElementPresenter = new TreeTraceElementPresenter(selectedElement, prefab, elementsParent);
					presenters.Add(selectedElementPresenter);
				}
			}
		}

		public void Clear()
		{
			SetPathBuilder(null);
			SetSelectedElement(null);
			Refresh();
		}

		public void HandleAvailableWidthChanged()
		{
			OnRectTransformDimensionsChange();
		}

		public void SetSelectedElement(ElementWithTitle element)
		{
			selectedElement = element;
			Refresh();
		}

		public void RefreshPathBuilder(ITreeTracePathBuilder newBuilder)
		{
			SetPathBuilder(newBuilder);
		}
	}
}
