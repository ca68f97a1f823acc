/*
 * The base tree row view for document nodes: an editable title field, a selection frame, and drop
 * markers above and below. Each Update of a visible row switches the view mode to Rename while the
 * title field has focus and back to Normal otherwise. In Rename mode the title background is shown
 * and the click area stops catching raycasts, so clicks reach the input field. Ending an edit
 * raises OnTitleWasChanged with the node and the new text; the node itself is not changed here.
 * Refresh(INode) returns false for offscreen rows so that derived views can skip their own work.
 */
using System;
using ClientDataStructures;
using documents;
using UnityEngine;
using UnityEngine.UI;

namespace ui
{
	public abstract class DocumentNodeView : ui5.TreeNodeView
	{
		[Header("Document attributes")]
		[SerializeField]
		private InputField titleElement = null;
		[SerializeField]
		private RectTransform titleBackgroundElement = null;
		[SerializeField]
		private RectTransform selectionFrameElement = null;

		[Header("Drag and drop")]
		[SerializeField]
		private ui5.ColorToggle5 dropAboveFrameElement = null;
		[SerializeField]
		private ui5.ColorToggle5 dropBelowFrameElement = null;

		private enum ViewModeEnum
		{
			Unknown,
			Normal,
			Rename
		}

		/// <summary>
		/// Starts as Unknown, so the first ViewMode assignment always differs and runs
		/// RefreshViewMode.
		/// </summary>
		private ViewModeEnum _viewMode;

		/// <summary>
		///     Show overview of current item in console.
		/// </summary>
		[ContextMenu("Print node")]
		protected void PrintNodeToLog()
		{
			DocumentNode documentNode = Node as DocumentNode;
			if(documentNode == null)
			{
				return;
			}
			Debug.LogFormat("_____ node, '{0}':\n{1}", documentNode.Title, documentNode);
		}

		private ViewModeEnum ViewMode
		{
			get
			{
				return _viewMode;
			}
			set
			{
				if(_viewMode == value)
				{
					return;
				}
				_viewMode = value;
				RefreshViewMode();
			}
		}

		public event Action<INode, string> OnTitleWasChanged;

		protected void FireTitleWasChanged(string title)
		{
			if(OnTitleWasChanged != null)
			{
				OnTitleWasChanged.Invoke(Node, title);
			}
		}

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void Start()
		{
			base.Start();

			titleElement.onEndEdit.AddListener(EndEditTitleHandler);
		}

		protected virtual void Update()
		{
			// Offscreen rows skip the per-frame focus check.
			if(!UIHelper.IsVisible(rect))
			{
				return;
			}

			ViewMode = titleElement.isFocused ? ViewModeEnum.Rename : ViewModeEnum.Normal;
		}

		private void EndEditTitleHandler(string newTitle)
		{
			titleElement.DeactivateInputField();
			FireTitleWasChanged(newTitle);
		}

		public override void Release()
		{
			base.Release();
			OnTitleWasChanged = null;
			// This sets the field directly, without RefreshViewMode; Refresh(INode) applies the
			// mode explicitly.
			_viewMode = ViewModeEnum.Normal;
		}

		private void RefreshViewMode()
		{
			titleBackgroundElement.gameObject.SetActive(ViewMode == ViewModeEnum.Rename);
			clickArea.targetGraphic.raycastTarget = (ViewMode == ViewModeEnum.Normal);
		}

		public override bool Refresh(INode node)
		{
			// The node is stored before the visibility check, so an offscreen row still tracks its
			// node.
			Node = node;
			if(!UIHelper.IsVisible(rect))
			{
				return false;
			}

			RefreshViewMode();

			DocumentNode documentNode = node as DocumentNode;

			if(documentNode == null)
			{
				return true;
			}

			string title = documentNode.Title;
			titleElement.text = title;
			UnityObjectName = title;

			return true;
		}

		public override void Refresh(float y, int siblingIndex, int contentOffsetX, bool isHighlighted)
		{
			base.Refresh(y, siblingIndex, contentOffsetX, isHighlighted);
		}

		public void Refresh(bool isFocused)
		{
			selectionFrameElement.gameObject.SetActive(isFocused);
		}

		public virtual void Refresh(bool isDropMarkerAboveNode, bool isDropMarkerBelowNode)
		{
			RectTransform dropAboveFrame = (dropAboveFrameElement.transform as RectTransform);
			RectTransform dropBelowFrame = (dropBelowFrameElement.transform as RectTransform);

			Vector2 dropAboveSize = dropAboveFrame.sizeDelta;
			Vector2 dropBelowSize = dropBelowFrame.sizeDelta;

			// An edge marker is drawn 2 units thick and switched on only when that single side is
			// set; with both sides set, both stay thin and off.
			dropAboveSize.y = (isDropMarkerAboveNode && !isDropMarkerBelowNode) ? 2 : 1;
			dropBelowSize.y = (isDropMarkerBelowNode && !isDropMarkerAboveNode) ? 2 : 1;

			dropAboveFrame.sizeDelta = dropAboveSize;
			dropBelowFrame.sizeDelta = dropBelowSize;

			dropAboveFrameElement.SetState(isDropMarkerAboveNode && !isDropMarkerBelowNode);
			dropBelowFrameElement.SetState(isDropMarkerBelowNode && !isDropMarkerAboveNode);
		}

		public void ActivateRenameMode()
		{
			titleElement.ActivateInputField();
		}
	}
}
