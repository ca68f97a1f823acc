/*
 * List row for a license. It shows the name on its button, names its GameObject after the license
 * name, region and id, and shows selection through an animator state.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using unity.vpc;
using aux;
using ui5;
using static vim.UserInfo;

public class PickLicenseView : MonoBehaviour, IView5 {
    #region Fields
    [SerializeField] private RectTransform rect;
    [SerializeField] private MultiStateAnimator multistate;
    public TextButton5 btn;
    [NonSerialized] public License license;
	#endregion 

    #region IView5 Implementation
    public bool reparentOnRecycle
	{
		get
		{
			return true;
		}
	}

    public void ResetEvents()
    {
        btn.onClick.RemoveAllListeners();
    }
    
    public void Repaint(float y)
    {
		// Rows stack downward: an offset y places the row y units below the top.
		rect.anchoredPosition = new Vector2(0, -y);
    }

	public void Refresh(License license, bool selected)
	{
		this.license = license;
        name = string.Format("license: {0}, region: {1}, id: {2}", license.name, license.region, license.id);
		btn.text = license.name;
		// State 1 marks the selected row and state 0 marks the rest.
		multistate.SetState(selected ? 1 : 0);
	}
	#endregion
}
