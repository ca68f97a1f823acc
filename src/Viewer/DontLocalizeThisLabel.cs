/*
 * Marker component: AllLabelsLocalizier skips any label whose GameObject carries it, and it needs
 * an iGUILabel on the same object.
 */
using UnityEngine;
using iGUI;

[RequireComponent (typeof(iGUILabel))]
public class DontLocalizeThisLabel : MonoBehaviour 
{
}
