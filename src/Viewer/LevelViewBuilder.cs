/*
 * Supplies level node views from an object pool built from the prefab at Start; viewId is ignored.
 */
using UnityEngine;
using aux;
using ui5;

public sealed class LevelViewBuilder : NodeViewBuilder
{
	[SerializeField]
	private LevelView prefab;

	protected override void Start()
	{
		prefab.CreatePool();
	}

	public override NodeView Build(int viewId)
	{
		return prefab.Spawn();
	}
}
