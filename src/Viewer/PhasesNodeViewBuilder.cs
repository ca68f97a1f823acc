/*
 * Spawns phase row views from a pooled prefab, ignoring the view id; the pool is created at Start.
 */
using UnityEngine;
using ui5;

public sealed class PhasesNodeViewBuilder : NodeViewBuilder
{
	[SerializeField]
	private PhaseNodeView phasePrefab;

	protected override void Start()
	{
		phasePrefab.CreatePool();
	}

	public override NodeView Build(int viewId)
	{
		return phasePrefab.Spawn();
	}
}
