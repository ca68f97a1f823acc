/*
 * Notification component whose equality requires the same runtime type plus matching Type and
 * Value; a null argument compares unequal.
 */
using UnityEngine;
using System;

public class BaseNotification: MonoBehaviour, IEquatable<BaseNotification> {
	protected enum NotificationType {
		CameraShare,
		ViewPoints
	}

	protected NotificationType Type;
	protected string Value;

	public bool Equals(BaseNotification obj)
	{
		if(obj == null || GetType() != obj.GetType())
			return false;

		return Type == obj.Type && Value == obj.Value;
	}
}
