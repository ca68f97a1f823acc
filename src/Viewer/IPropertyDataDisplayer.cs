/*
 * Shows parameter data in a Unity GameObject and can be recycled, optionally changing its parent.
 */
using UnityEngine;
using paramData;

public interface IPropertyDataDisplayer
{
    void Refresh(IParamData paramData);
    GameObject go { get; }
    void Recycle(bool changeParent);
}
