/*
 * Wraps a scene object's collider record as an item in a category list, with an optional parent
 * layer, a fresh identifier, and select and teleport callbacks. Title and number are read from
 * scene data when requested. Spawn creates the visual item from ItemPrefab and hooks the callbacks
 * into it.
 */
using UnityEngine;
using System;
using scene;

public class CategoryItemWrapper : CategoryItem
{
	public int Discipline { get; private set; }

	private ItemElement item;
	private string number = string.Empty;
	public ItemElement ItemPrefab { get; set; }

	public string Title
	{
		get
		{
			string title = string.Empty;
			// The title is looked up again on every read by the object's hash index, and is empty
			// when no scene node matches.
			SceneNode sceneNode = HierarchyLoader.Instance.GetSceneNode(ObjectLink.hash_index);
			if (sceneNode != null)
			{
				title = sceneNode.Title;
			}
			return title;
		}
	}

	public string Number
	{
		get
		{
			// The value is cached once it is non-empty, so an empty result is fetched again on the
			// next read.
			if (string.IsNullOrEmpty(number))
			{
				number = ObjectDescriptionHelper.GetDescriptionKeyValue(ObjectLink, "number");
			}
			return number;
		}
	}

	public Guid ID { get; private set; }

	private bool IsRoom
	{
		// A negative semantic index never counts as a room, even if the rooms index is also
		// negative.
		get { return ObjectLink.semanticType_index >= 0 && ObjectLink.semanticType_index == SceneBuilder2.Instance.sceneDef.roomsIndexInSemanticTypes; }
	}

	public bool IsLayer { get; private set; }

	public int CategoryID { get; private set; }

	public CategoryItem Parent { get; private set; }

	public ItemElement GetItem() 
	{
		return item;
	}

	public SceneBuilder2.ObjectColliderMem ObjectLink { get; private set; }

	public Action<ItemElement> OnSelect = delegate { };
	public Action<ItemElement> OnTeleport = delegate { };

	public CategoryItemWrapper(SceneBuilder2.ObjectColliderMem link, CategoryLayerWrapper parent)
	{
		Parent = parent;
		Discipline = link.discipline;

		if (parent != null)
		{
			// The item's discipline is copied onto the parent layer, so with several items the
			// last one constructed wins.
			parent.Discipline = Discipline;
		}

		Init(link);
	}

	/// <summary>
	/// Discipline keeps its default of 0 on this path.
	/// </summary>
	public CategoryItemWrapper(SceneBuilder2.ObjectColliderMem link)
	{
		this.Parent = null;
		Init(link);
	}

	private void Init(SceneBuilder2.ObjectColliderMem link)
	{
		ObjectLink = link;
		ID = Guid.NewGuid();
		CategoryID = -1;
		IsLayer = false;
	}

	public void Spawn(Transform parent, float position)
	{
		Spawn(parent, position, false);
	}

	public void Spawn(Transform parent, float position, bool isSelected)
	{
		item = ItemPrefab.Spawn(parent);
		item.Holder.positionAndSize.y = position;
		item.Initialize(ObjectLink, ID, Title, IsRoom, isSelected);
		// The handlers hooked here are the delegate values at spawn time, so assigning OnSelect or
		// OnTeleport afterwards does not reach an item that already exists.
		item.OnSelected += OnSelect;
		item.OnTeleport += OnTeleport;
	}
}
