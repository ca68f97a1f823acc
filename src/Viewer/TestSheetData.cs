/*
 * Asset holding sheet UUIDs and two 2D issue GUIDs on the normal sheet, read as sheet-view test
 * input.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/TestSheetData", order = 3)]
public class TestSheetData : ScriptableObject
{
    public string normalSheetUUID;
    public string issue2dOnNormalSheet;
    public string issue2dOnNormalSheet2;
    public string brokenSheetUUID;
}
