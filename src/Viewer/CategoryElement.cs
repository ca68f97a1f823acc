/*
 * Component holding a category entry's title, layer flag, position rectangle and GUI holder.
 */
using UnityEngine;
using iGUI;

public class CategoryElement : MonoBehaviour
{
	public string Title { get; protected set; }

	public bool IsLayer { get; protected set; }

	public Rect Position { get; set; }

	public iGUIElement Holder { get; protected set; }
}
