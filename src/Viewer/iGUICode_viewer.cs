/*
 * Stores the last awakened instance in a static field for getInstance.
 */
using iGUI;
using UnityEngine;

public class iGUICode_viewer : MonoBehaviour
{
    private static iGUICode_viewer instance;

    private void Awake() {
				instance = this;
		}

		public static iGUICode_viewer getInstance() {
				return instance;
		}
}
