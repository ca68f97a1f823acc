/*
 * Select-mode UI parts: apply and cancel buttons on their toolbar, and a select panel with two
 * text fields.
 */
using UnityEngine;
using UnityEngine.UI;

public interface IManageStampSelectUI
{
    GameObject toolbarApplyMode { get; }
    Button applyMode { get; }
    Button cancelMode { get; }

    GameObject selectPanel { get; }
    Text selectedText1 { get; }
    Text selectedText2 { get; }
}
