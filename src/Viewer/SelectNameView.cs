/*
 * A text button used as a list item: its click raises OnCickEvent, ResetEvents drops earlier
 * subscribers, and Repaint moves it to anchored position (0, -y).
 */
using System;
using ui5;
using UnityEngine;
using Object = UnityEngine.Object;

public class SelectNameView : TextButton5, IView5
{
	[SerializeField] private RectTransform rect;

    void Awake()
    {
        onClick.AddListener(HandleClick);
	}

    public bool reparentOnRecycle => true;

    public void ResetEvents()
    {
        OnCickEvent = () => { };
    }

    public void Repaint(float y)
    {
	    rect.anchoredPosition = new Vector2(0, -y);
    }

    void HandleClick()
    {
        Debug.LogWarning("HandleClick");
        OnCickEvent();
    }

    public event Action OnCickEvent = () => { };
}
