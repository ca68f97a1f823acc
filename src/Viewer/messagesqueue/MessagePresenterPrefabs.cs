/*
 * Holds the inspector-assigned view prefab for each message kind, and InitPools creates object
 * pools for the simple, marker-error and sync prefabs; MessagesQueueView calls it in Awake.
 */
using System;
using UnityEngine;

namespace messagesqueue
{
	[Serializable]
	public class MessagePresenterPrefabs
	{
		[SerializeField]
		public SimpleMessageView simpleMessagePrefab;
		[SerializeField]
		public MarkerErrorMessageView markerErrorMessagePrefab;
		[SerializeField]
		public ProcoreDetachErrorAggregateView procoreAttachStateErrorAggregatePrefab;
		[SerializeField]
		public SyncMessageView syncMessageViewPrefab;

		public void InitPools()
		{
			simpleMessagePrefab.CreatePool();
			markerErrorMessagePrefab.CreatePool();
			syncMessageViewPrefab.CreatePool();
		}
	}
}
