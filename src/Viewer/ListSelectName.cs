/*
 * Shows a scrollable list of names, filtered by typed text, and reports the clicked name through
 * OnSelected. Refresh builds one SelectNameModel per name, wires its click to HandleClick and
 * marks it filtered up front. LateUpdate then fits the container height to the content. Refresh
 * relies on the request Init creates, so Init has to run first.
 */
using System;
using System.Collections.Generic;
using ui;
using ui5;
using UnityEngine;

public class ListSelectName : FilteredScroll<NamesListBuilder, SelectNameModel, SelectNameView>
{
	[SerializeField]
	private float maxHeight = 210f;

	[SerializeField]
	private RectTransform listContainer;

	public Action<IGotName> OnSelected = (IGotName) =>
	{

	};

	public override void Init()
	{
		request = new ItemSearchRequest(filterInput);
		ConnectRequest(request);

		base.Init();
	}

	private ItemSearchRequest request;

	public void Clear()
	{
		this.Refresh(new List<IGotName>());
	}

	public void Refresh(List<IGotName> names)
	{
		request.RefreshValue();

		items.ForEach(it => it.Release());
		items.Clear();

		for (int i = 0; i < names.Count; i++)
		{
			var newitem = new SelectNameModel(names[i]);
			newitem.OnClick += () => HandleClick(newitem);
			newitem.isFiltered = !filter.PassFilter(newitem);

			items.Add(newitem);
		}

		listBuilder.SetDirty();
	}

	private void LateUpdate()
	{
		if(!listBuilder.IsActive)
			return;
		
		var totalContentHeight = listBuilder.GetContentHeight();
		// Caps the height: content 340 gives 210, content 90 gives 90.
		var measuredHeight = Mathf.Min(maxHeight, totalContentHeight);

		listContainer.sizeDelta = new Vector2(listContainer.sizeDelta.x, measuredHeight);
	}

	private void HandleClick(SelectNameModel model)
	{
		OnSelected(model.name);
	}

	private class ItemSearchRequest : SearchRequest5<SelectNameModel>
	{
		public override bool MatchFilter(SelectNameModel item)
		{
			// An empty query keeps every item. Otherwise matching is a case-insensitive substring
			// test that rejects an exact match, so query "wall" keeps "Wall A" but not "WALL".
			if (StringRequest == string.Empty)
			{
				return true;
			}

			return item.name.nameStr.ToLower().Contains(StringRequest.ToLower()) && item.name.nameStr.ToLower() != StringRequest.ToLower();
		}

		public ItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId)
		{

		}
	}
}

public class NamesListBuilder : ReusableItemController5<SelectNameModel, SelectNameView>
{

}
