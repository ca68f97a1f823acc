/*
 * Inspector-set references: the container SheetJumpTo3D enables and the cancel element it listens
 * to.
 */
using iGUI;
using UnityEngine;

public class SheetJumpTo3DUI : MonoBehaviour
{
    [SerializeField]
    public iGUIElement container;

    [SerializeField]
    public ui.common.Element cancel;
}
