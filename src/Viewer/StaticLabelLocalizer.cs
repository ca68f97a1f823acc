/*
 * At Start, replaces the element's label text with its localization, passing the current text and
 * the element's full name. When no element is assigned, it uses the one on the same object.
 */
using UnityEngine;
using iGUI;
using aux;
using Daltalia.Localization;

[RequireComponent(typeof(iGUIElement))]
public class StaticLabelLocalizer : MonoBehaviour
{
	[SerializeField]
	private iGUIElement elem;

	void Start () 
	{
		if (elem == null)
		{
			elem = GetComponent<iGUIElement>();
		}
		if (elem != null)
		{
			elem.label.text = Singleton<LocalizationImpl>.Instance.Localize(elem.label.text, elem.FullName());
		}
	}
}
