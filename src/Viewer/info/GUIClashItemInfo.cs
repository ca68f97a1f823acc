/*
 * Fills one clash item panel with category, discipline and source lines and sizes the panel to fit
 * them. The discipline arrives as an int bit mask of SViewPoint.ViewDiscipline flags and is turned
 * into text. Each line reports its own height, so the panel height is 27 plus the three line
 * heights.
 */
using UnityEngine;
using iGUI;
using vim;

namespace info
{
[System.Serializable]
public class GUIClashItemInfo : MonoBehaviour
{
    [SerializeField]
    iGUIElement container;

    [SerializeField]
    public iGUIPanel identificator;

    [SerializeField]
    public iGUILabel caption;

    [SerializeField]
    GUIClashItemInfoLine lb1;

    [SerializeField]
    GUIClashItemInfoLine lb2;

    [SerializeField]
    GUIClashItemInfoLine lb3;

    public void SetNum(int num)
    {
        caption.label.text = "Item " + num;
    }

    public void FillLabels(string category, int eDisipline, string src)
    {
        // 27 is the fixed part of the panel above the three lines; each line's measured height is
        // added to it.
        float height = 27f;

        height += lb1.ChangeText(category);

        string disipline = "";
        // Exact matches are checked first: the none value shows "None" and the combined
        // AllIgnoreNone value shows "All". Any other value that shares bits with AllIgnoreNone
        // lists each set flag, and a value with none of those bits leaves the line empty.
        if (eDisipline == (int)SViewPoint.ViewDiscipline.eNone)
        {
            disipline = "None";
        }
        else if (eDisipline == (int)SViewPoint.ViewDiscipline.AllIgnoreNone)
        {
            disipline = "All";
        }
        else if ((eDisipline & (int)SViewPoint.ViewDiscipline.AllIgnoreNone) != 0)
        {
            // Example: a mask with only the eArch and eMep bits set yields "eArch, eMep", because
            // each enum name is appended as it is.
            bool first = true;
            AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.eArch, ref first);
            AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.eMep, ref first);
            AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.eStruct, ref first);
            AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.eCivil, ref first);
            AddText(ref disipline, eDisipline, SViewPoint.ViewDiscipline.eFiredept, ref first);
        }
        height += lb2.ChangeText(disipline);
        height += lb3.ChangeText(src);
        container.setHeight(height);
    }

    void AddText(ref string disipline, int eDisipline, SViewPoint.ViewDiscipline eDis, ref bool first)
    {
        // first tracks whether a separator is needed; it turns false after the first name is
        // appended, so only later names get ", ".
        if ((eDisipline & (int)eDis) != 0)
        {
            if (!first)
            {
                disipline += ", ";
            }
            disipline += eDis;
            first = false;
        }
    }
}
}
