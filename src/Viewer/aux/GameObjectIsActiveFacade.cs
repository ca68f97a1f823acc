/*
 * Wraps a Unity GameObject's own active flag as a property, raising OnChanged with the new value
 * only when a set actually changes activeSelf.
 */
using System;

namespace aux
{
	public class GameObjectIsActiveFacade
	{
		private readonly UnityEngine.GameObject gameObject;
		
		public event Action<bool> OnChanged; 
		
		public bool Value
		{
			get => gameObject.activeSelf;
			set
			{
				var oldValue = gameObject.activeSelf;
				if (value == oldValue)
					return;
				
				gameObject.SetActive(value);
				OnChanged?.Invoke(value);
			}
		}

		public GameObjectIsActiveFacade(UnityEngine.GameObject gameObject)
		{
			this.gameObject = gameObject;
		}
	}
}
