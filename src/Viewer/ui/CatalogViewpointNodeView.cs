/*
 * A tree row view for catalog nodes in the viewpoints tree, adding an expand toggle, a folder
 * button and a drop-in highlight to DocumentNodeView. The expand button and a double click on the
 * folder both focus the collection and raise OnExpandElementWasClicked with the node, while a
 * single folder click goes through the base click event. Refresh sets the toggle from the tree
 * controller's open state.
 */
using System;
using ClientDataStructures;
using documents;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui
{
	public sealed class CatalogViewpointNodeView : DocumentNodeView
	{
		[Header("Catalog")]
		[SerializeField]
		private Button expandElement = null;

		[SerializeField]
		private SpriteToggle5 expandToggle;

		[SerializeField]
		private DoubleClickButton folderElement = null;
		[SerializeField]
		private Text titleTextElement = null;
		[SerializeField]
		private Image hoveredFolderElement = null;
		[SerializeField]
		private Color normalColor = Color.black;
		[SerializeField]
		private Color dropInColor = Color.blue;

		public event Action<INode> OnExpandElementWasClicked;

		private void FireExpandElementWasClicked()
		{
			FocusCollection();
			if(OnExpandElementWasClicked != null)
			{
				OnExpandElementWasClicked.Invoke(Node);
			}
		}

		public override bool Refresh(INode node)
		{
			if(!base.Refresh(node))
			{
				return false;
			}

			CatalogNode catalog = node as CatalogNode;

			if(catalog == null)
			{
				return true;
			}

			RefreshCatalogElement(catalog);
			return true;
		}

		public override void Refresh(bool isDropMarkerAboveNode, bool isDropMarkerBelowNode)
		{
			base.Refresh(isDropMarkerAboveNode, isDropMarkerBelowNode);

			// Both markers set at once means the drop goes into this catalog; the base view then
			// draws neither edge marker thick.
			bool isDropIn = isDropMarkerAboveNode && isDropMarkerBelowNode;
			titleTextElement.color = isDropIn ? dropInColor : normalColor;
			hoveredFolderElement.enabled = isDropIn;
		}

		private void RefreshCatalogElement(CatalogNode node)
		{
			// Requires Controller to be a ViewpointsTreeController; otherwise the cast gives null
			// and the next line throws.
			ViewpointsTreeController treeController = (Controller as ViewpointsTreeController);
			bool isExpanded = treeController.IsNodeOpened(node);
			if(isExpanded)
			{
				expandToggle.On();
			}
			else
			{
				expandToggle.Off();
			}
		}

		protected override void Start()
		{
			base.Start();
			expandElement.onClick.AddListener(FireExpandElementWasClicked);
			folderElement.OnPointerClickWasOccurred += FireWasClicked;
			folderElement.onDoubleClick.AddListener(FireExpandElementWasClicked);
		}

		public override void Release()
		{
			base.Release();
			// Clearing the handlers keeps listeners added for the previous node from being called.
			OnExpandElementWasClicked = null;
		}
	}
}
