/*
 * Sets up a reusable list of importer associated files with its scroll view, item prefab, update
 * interval and extra rows.
 */
using ui5;
using UnityEngine.UI;

public class ImporterAssociatedFileController : ReusableItemController5<ImporterAssociatedFileModel, ImporterAssociatedFileView>
{
	public void Init(ScrollRect scrollView, ImporterAssociatedFileView itemPrefab)
	{
		this.itemPrefab = itemPrefab;
		this.scrollView = scrollView;
		updateInterval = 0.3f;
		extraRowsCount = 5;
	}
}
