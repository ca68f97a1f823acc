/*
 * Entry in a drop-down list built on a toggle button. Initialize names the GameObject with a
 * three-digit index prefix (index 7 and id "A" give "007.A"). Clicks reach the controller through
 * Action.
 */
using UnityEngine;
using iGUI;
using System;


namespace DropDownList
{
	[RequireComponent(typeof(iGUIToggleButtonExtented))]
	public class iGUIListItem : MonoBehaviour
	{
		public string Id { get; private set; }
		iGUIToggleButtonExtented button;

		public iGUIListManager controller;
		
		/// <summary>
		/// Relies on Awake having already cached button.
		/// </summary>
		public void Initialize(string _id, int index)
		{
			Id = _id;
			gameObject.name = string.Format("{0:000}.{1}", index, Id);
			button.label.text = Id;
		}

        void Awake()
		{
			button = GetComponent<iGUIToggleButtonExtented>();
			button.clickCallback += new iGUIEventCallback(clickCallBack);
		}
		
		public void Select()
		{
			button.CurrentState = iGUIToggleButton.state.On;
		}
		
		public void UnSelect()
		{
			button.CurrentState = iGUIToggleButton.state.Off;
		}
		public void Action()
		{
			if (controller == null) return;
			controller.ProcessItem(this);
		}
		void clickCallBack(iGUIElement caller)
		{
			Action();
		}
	}
}
