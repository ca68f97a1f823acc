/*
 * Holds hidden iGUI element references and exposes the last awakened instance statically.
 */
using iGUI;
using ui.text;
using ui.common;
using UnityEngine;

public class iGUICode_Test : MonoBehaviour
{
		[HideInInspector] public iGUITextarea textarea1;
		[HideInInspector] public iGUILabel label1;
		[HideInInspector] public MultilineField uitextMultilineField1;
		[HideInInspector] public Element uicommonElement1;
		[HideInInspector] public iGUIRoot root1;
		private static iGUICode_Test instance;

    private void Awake() {
				instance = this;
		}

		/// <summary>
		/// Returns null until some instance's Awake has run.
		/// </summary>
		public static iGUICode_Test getInstance() {
				return instance;
		}
}
