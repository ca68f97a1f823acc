/*
 * Empty component that requires an iGUIElement on its object and adds no behaviour.
 */
using aux;
using iGUI;
using emailAuthenticationProject;
using UnityEngine;
using UnityEngine.UI;
using vim;
using ui.common;

[RequireComponent(typeof(iGUIElement))]
public class ComplexToggleFilters : MonoBehaviour
{
	
}
