/*
 * Builds viewer description rows and category groups from either key/value pairs or tooltip
 * entries, using a private generator chosen by the constructor. Generate is a coroutine that hands
 * the prefabs to the generator, builds rows, yields 0.5, then builds groups, reads the object name
 * and yields 1.0. The pair generator makes one flat row per pair and no groups. The entry
 * generator builds rows and groups together on its first call and returns those cached lists
 * afterwards. In both, a name key sets the object name and relabels its row as "Object Name".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DescriptionsWrapper
{

	/// <summary>
	/// Empty until the second half of Generate has run.
	/// </summary>
	public string Name = string.Empty;

	private readonly ItemsGenerator generator;

	/// <summary>
	/// Counts the input entries, not the rows actually spawned.
	/// </summary>
	public int EntriesCount()
	{
		return generator.EntriesCount();
	}

	private List<DecriptionRow> items = new List<DecriptionRow>();

	public List<DecriptionRow> GetItems()
	{
		return items;
	}

	private List<DescriptionGroup> groups = new List<DescriptionGroup>();

	public List<DescriptionGroup> GetGroups()
	{
		return groups;
	}

	public DescriptionsWrapper(List<ToolTip.Entry> entries)
	{
		generator = new ItemsGeneratorFromEntries(entries);
	}

	public DescriptionsWrapper(List<KeyValuePair<string, string>> entries)
	{
		generator = new ItemsGeneratorFromList(entries);
	}

	/// <summary>
	/// The float is the running progress, so a caller reading Current sees 0.5 and then 1.0.
	/// </summary>
	public IEnumerator Generate(Transform parent, GameObject itemPrefab, GameObject groupPrefab)
	{
		var progress = 0.0f;

		generator.SetPrefabs(itemPrefab, groupPrefab);

		items = generator.GenerateItems(parent);

		yield return progress += 0.5f;

		groups = generator.GenerateGroups(parent);
		Name = generator.GetName();

		yield return progress += 0.5f;
	}

	private interface ItemsGenerator
	{
		int EntriesCount();

		string GetName();

		void SetPrefabs(GameObject itemPrefab, GameObject groupPrefab);

		List<DecriptionRow> GenerateItems(Transform parent);
		List<DescriptionGroup> GenerateGroups(Transform parent);
	}

	private abstract class DefaultItemsGenerator : ItemsGenerator
	{
		protected GameObject groupPrefab;
		protected GameObject itemPrefab;

		public virtual string GetName()
		{
			return string.Empty;
		}

		public void SetPrefabs(GameObject itemPrefab, GameObject groupPrefab)
		{
			this.groupPrefab = groupPrefab;
			this.itemPrefab = itemPrefab;
		}

		/// <summary>
		/// Returns null when the prefab is null or the spawned object has no DecriptionRow.
		/// Otherwise the row's view and model are reset so a spawned instance starts empty.
		/// </summary>
		protected DecriptionRow AddRow(GameObject rowPrefab)
		{
			if (rowPrefab == null)
			{
				return null;
			}

			var rowObject = rowPrefab.Spawn();
			var decriptionRow = rowObject == null ? null : rowObject.GetComponent<DecriptionRow>();
			if (decriptionRow == null)
			{
				return null;
			}

			decriptionRow.ResetView();
			decriptionRow.ResetModel();

			return decriptionRow;
		}

		protected DescriptionGroup AddGroup(GameObject groupPrefab)
		{
			if (groupPrefab == null)
			{
				return null;
			}

			var groupObject = groupPrefab.Spawn();
			var decriptionRow = groupObject == null ? null : groupObject.GetComponent<DescriptionGroup>();
			if (decriptionRow == null)
			{
				return null;
			}

			decriptionRow.ResetView();
			decriptionRow.ResetModel();

			return decriptionRow;
		}

		public virtual List<DecriptionRow> GenerateItems(Transform parent)
		{
			return new List<DecriptionRow>();
		}

		public virtual List<DescriptionGroup> GenerateGroups(Transform parent)
		{
			return new List<DescriptionGroup>();
		}

		public virtual int EntriesCount()
		{
			return 0;
		}
	}

	private class ItemsGeneratorFromList : DefaultItemsGenerator
	{
		private readonly List<KeyValuePair<string, string>> entries;

		private string name = string.Empty;

		/// <summary>
		/// A null list becomes an empty one, so EntriesCount returns 0 and GenerateItems builds
		/// nothing.
		/// </summary>
		public ItemsGeneratorFromList(List<KeyValuePair<string, string>> entries)
		{
			if (entries == null)
			{
				this.entries = new List<KeyValuePair<string, string>>();
				return;
			}
			this.entries = entries;
		}

		/// <summary>
		/// Pairs keep their input order; GenerateGroups is not overridden here, so this generator
		/// yields no groups.
		/// </summary>
		public override List<DecriptionRow> GenerateItems(Transform parent)
		{
			if (itemPrefab == null)
			{
				return new List<DecriptionRow>();
			}

			var result = new List<DecriptionRow>();
			foreach (var pair in entries)
			{
				string key = pair.Key;
				// Matches only the exact key "Name:", with the colon.
				if (pair.Key == "Name:")
				{
					name = pair.Value;
					key = "Object Name";
				}
				var rowNode = AddRow(itemPrefab);
				rowNode.Set(key, pair.Value);
				rowNode.transform.parent = parent;
				result.Add(rowNode);
			}

			return result;
		}

		public override string GetName()
		{
			return name;
		}

		public override int EntriesCount()
		{
			return entries.Count;
		}
	}

	private class ItemsGeneratorFromEntries : DefaultItemsGenerator
	{
		private readonly List<ToolTip.Entry> entries;
		/// <summary>
		/// Set on the first build so that GenerateItems and GenerateGroups, in either order, share
		/// one build and return the same lists.
		/// </summary>
		private bool isGenerated;

		private readonly List<DescriptionGroup> groups = new List<DescriptionGroup>();
		private readonly List<DecriptionRow> items = new List<DecriptionRow>();
		private string name = string.Empty;

		public ItemsGeneratorFromEntries(List<ToolTip.Entry> entries)
		{
			if (entries == null)
			{
				this.entries = new List<ToolTip.Entry>();
				return;
			}
			this.entries = entries;
		}

		public override List<DescriptionGroup> GenerateGroups(Transform parent)
		{
			// Without a group prefab nothing is built here, though a later GenerateItems call can
			// still build.
			if (groupPrefab == null)
			{
				return new List<DescriptionGroup>();
			}

			if (!isGenerated)
			{
				generate(parent);
			}

			return groups;
		}

		public override List<DecriptionRow> GenerateItems(Transform parent)
		{
			if (itemPrefab == null)
			{
				return new List<DecriptionRow>();
			}
			if (!isGenerated)
			{
				generate(parent);
			}

			return items;
		}

		/// <summary>
		/// Plain entries keep their input order and go first; category entries follow, sorted
		/// ordinally by CategoryName.
		/// </summary>
		private void generate(Transform parent)
		{
			isGenerated = true;

			var rows = new List<ToolTip.Entry>();
			var categoryRows = new List<ToolTip.Entry>();
			foreach (var entry in entries)
			{
				if (entry.isCategory)
				{
					categoryRows.Add(entry);
				}
				else
				{
					rows.Add(entry);
				}
			}

			categoryRows.Sort((entry, entry1) => String.Compare(entry.CategoryName, entry1.CategoryName, StringComparison.Ordinal));
			rows.AddRange(categoryRows);

			// Order index trace: a plain entry gets 0, then a category with two props has its
			// header at 1, its items at 1 and 2, and the next entry starts at 4.
			var index = 0;
			// Each group is collapsed after being filled when VRManager.VRForced is false.
			bool isVR = !VRManager.VRForced;
			foreach (var entry in rows)
			{
				if (entry.isCategory)
				{
					var groupRow = AddGroup(groupPrefab);
					if (groupRow != null)
					{
						groupRow.SetName(entry.CategoryName);
						groupRow.transform.parent = parent;
						groupRow.SetOrder(index);
					}

					foreach (var categoryItem in entry.props)
					{
						var itemRow = AddRow(itemPrefab);
						itemRow.Set(categoryItem.Key, categoryItem.Value);
						itemRow.transform.parent = parent;
						itemRow.SetOrder(index);
						items.Add(itemRow);
						if (groupRow != null)
						{
							groupRow.AddDescription(itemRow);
						}
						index++;
					}
					if (isVR && groupRow != null)
					{
						groupRow.Expand(false);
					}
					if (groupRow != null)
					{
						groups.Add(groupRow);
					}
				}
				else
				{
					string keyValue = entry.key;
					// Here the key is "Name" without a colon, unlike the pair generator.
					if (entry.key == "Name")
					{
						name = entry.value;
						keyValue = "Object Name";
					}
					var itemRow = AddRow(itemPrefab);
					itemRow.Set(keyValue, entry.value);
					itemRow.transform.parent = parent;
					itemRow.SetOrder(index);
					items.Add(itemRow);
				}
				index++;
			}
		}

		public override string GetName()
		{
			return name;
		}

		/// <summary>
		/// One per entry plus each category's props: 2 plain entries and a category with 3 props
		/// give 6.
		/// </summary>
		public override int EntriesCount()
		{
			var count = 0;
			foreach (var entry in entries)
			{
				count++;
				if (entry.isCategory)
				{
					count = count + entry.props.Count;
				}
			}

			return count;
		}
	}
}
