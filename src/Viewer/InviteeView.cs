/*
 * A row showing one invitee's name, an e-mail tooltip and a delete button whose click handlers are
 * supplied from outside.
 */
using ui5;
using UnityEngine;
using UnityEngine.Events;
using Button = UnityEngine.UI.Button;

public class InviteeView : MonoBehaviour, IView5
{
	[SerializeField] private Button deleteElement;
	[SerializeField] private ZText titleElement;
	[SerializeField] private StaticTooltip emailTootip;
	
	public void AddOnDeleteWasClickedAction(UnityEngine.Events.UnityAction action)
	{
		deleteElement.onClick.AddListener(action);
	}

	#region IView5 Implementation

	public bool reparentOnRecycle
	{
		get
		{
			return false;
		}
	}

    public void ResetEvents()
    {
		deleteElement.onClick.RemoveAllListeners();
	}

    /// <summary>
    /// The offset is ignored; row order comes from the sibling index that
    /// InviteePresentationController sets.
    /// </summary>
    public void Repaint(float y)
    {
    }

	public void Refresh(string inviteeName, string tooltip)
	{
		name = string.Format("invitee: {0}", inviteeName);
		emailTootip.SetText(tooltip);
		titleElement.text = inviteeName;
	}
	#endregion
}
