/*
 * Holds the scene database and the viewer state derived from it as evented properties that
 * listeners can subscribe to. Assigning a different Scenes dictionary rebuilds OrderedScenes,
 * which puts an "All scenes" entry first and then the scenes sorted by title.
 */
using System.Collections.Generic;
using System.Linq;
using static SceneBuilder2;
using ui5;
using vim;
using aux;

public sealed class DBMediator
{
	private IDictionary<ulong, DBSceneModel> _scenes;

	/// <summary>
	/// Synthetic entry with id ulong.MaxValue, the same value AppliedGridAndLayersSceneId starts
	/// with.
	/// </summary>
	private DBSceneDef allScenes = new DBSceneDef
	{
		unique_id = ulong.MaxValue,
		name = "All scenes"
	};

	public IDictionary<ulong, DBSceneModel> Scenes
	{
		get
		{
			return _scenes;
		}
		set
		{
			// Only a new reference triggers a rebuild, so changing the same dictionary in place
			// leaves OrderedScenes stale.
			if (_scenes != value)
			{
				_scenes = value;
				OrderedScenes.Value = FormOrderedScenesList(_scenes);
			}
		}
	}

	public EventedProperty<IList<IUnique<ulong>>> OrderedScenes = new EventedProperty<IList<IUnique<ulong>>>(null);

	public EventedProperty<ulong> AppliedGridAndLayersSceneId = new EventedProperty<ulong>(ulong.MaxValue);

	public EventedProperty<IList<LevelDef>> OrderedAppliedLevels = new EventedProperty<IList<LevelDef>>();

	public EventedProperty<IList<GridDef>> AppliedGrids = new EventedProperty<IList<GridDef>>();

	public EventedProperty<IList<ObjectColliderMem>> Rooms = new EventedProperty<IList<ObjectColliderMem>>();

	private IList<IUnique<ulong>> FormOrderedScenesList(IDictionary<ulong, DBSceneModel> scenes)
	{
		IOrderedEnumerable<DBSceneModel> orderedEnumerable = scenes?.Values.OrderBy((DBSceneModel model) => model.Title);
		// A null dictionary yields a null list rather than a list holding only the All scenes
		// entry.
		if (orderedEnumerable == null)
		{
			return null;
		}
		List<IUnique<ulong>> list = new List<IUnique<ulong>>
		{
			new DBSceneModel(allScenes)
		};
		foreach (DBSceneModel item in orderedEnumerable)
		{
			list.Add(item);
		}
		return list;
	}
}
