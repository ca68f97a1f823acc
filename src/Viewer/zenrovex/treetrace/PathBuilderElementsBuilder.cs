/*
 * Collects path elements through setters and hands them to the general PathBuilderElements
 * constructor. Root and folder setters take source-specific types but store them as
 * CollapsableElement. A later SetZenrovexRoot replaces the earlier root. Folders keep the order of
 * the AddFolder calls, which becomes their display order.
 */
using System.Collections.Generic;

namespace zenrovex.treetrace
{
	public class PathBuilderElementsBuilder : IPBElementsBuilder
	{
		private List<CollapsableElement> sourceFolderElements = new List<CollapsableElement>();
		private HomeElement homeElement;
		private LoadingIndicatorElement loadingElement;
		private ErrorLoadingIndicatorElement errorElement;
		private CollapsableElement zenrovexRootElement;

		public PathBuilderElements ToElements()
		{
			// The constructor copies the folder list, so folders added after this call don't reach
			// the returned instance.
			return new PathBuilderElements(homeElement, zenrovexRootElement, loadingElement, errorElement, sourceFolderElements);
		}

		public void AddFolder(BoxFolderElement element)
		{
			sourceFolderElements.Add(element);
		}

		public void AddFolder(ProcoreFolderElement element)
		{
			sourceFolderElements.Add(element);
		}

		public void AddFolder(ForgeFolderElement element)
		{
			sourceFolderElements.Add(element);
		}

		public void SetZenrovexRoot(BoxRootElement element)
		{
			zenrovexRootElement = element;
		}

		public void SetZenrovexRoot(ProcoreRootElement element)
		{
			zenrovexRootElement = element;
		}

		public void SetZenrovexRoot(ForgeRootElement element)
		{
			zenrovexRootElement = element;
		}

		public void SetHome(HomeElement element)
		{
			homeElement = element;
		}

		public void SetLoading(LoadingIndicatorElement element)
		{
			loadingElement = element;
		}

		public void SetError(ErrorLoadingIndicatorElement element)
		{
			errorElement = element;
		}
	}
}
