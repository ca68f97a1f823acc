/*
 * List row for a team user. It shows the full name or e-mail on its button and as its GameObject
 * name, and shows selection through an animator state.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;
using unity.vpc;
using ui5;
using Button = ui5.TextButton5;
using TeamUser = ralveto.Project.TeamUser;

public class PickUserView : MonoBehaviour, IView5 
{
    #region Fields
    [SerializeField] private RectTransform rect;
    [SerializeField] private MultiStateAnimator multistate;
    public TextButton5 btn;
    [NonSerialized] public TeamUser user;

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
        // An offset y moves the row y units down from the top.
        rect.anchoredPosition = new Vector2(0, -y);
    }

    public void Refresh(TeamUser pUser, bool selected = false)
    {
        user = pUser;
        name = string.Format("{0}", user.FullNameOrEmail());
        btn.text = user.FullNameOrEmail();

        // State 1 marks the selected row; a Refresh call without the flag shows the row
        // unselected.
        multistate.SetState(selected ? 1 : 0);
    }
    #endregion
}
