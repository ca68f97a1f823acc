/*
 * Dropdown whose expanded state is driven by an inspector-assigned button and mirrored onto a
 * GameObject and two background images. Each click toggles Expanded, and the button's label is
 * taken from GetButtonText whenever the base asks for a refresh.
 */
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class OneSelectToggleDropdownWithGO<DATA>
    : OneSelectToggleDropdown<DATA> where DATA : class, IGotName
{
    #region UI properties

    [Header("DropdownWithGameObject")]
    [SerializeField] private TextButton5 controlButton;
    [SerializeField] private GameObject dropdown;
    [SerializeField] private Image background1;
    [SerializeField] private Image background2;

    #endregion

    #region public properties

    public override bool Expanded
    {
        get { return base.Expanded; }
        set
        {
            base.Expanded = value;
            // Reads Expanded back after the base setter runs, so the visuals follow the base state
            // even when the base returned early on an unchanged value.
            dropdown.gameObject.SetActive(Expanded);
            background2.enabled = background1.enabled = Expanded;
        }
    }

    public override bool Interactable
    {
        set
        {
			// Disables the toggle button itself before the base collapses an open list.
			controlButton.button.interactable = value;
            base.Interactable = value;
        }
    }

    #endregion

    protected override void Awake()
    {
        // The lambda reads Expanded at click time, so each click flips whatever the current state
        // is.
        System.Action trigger = () => { Expanded = !Expanded; };
		controlButton.onClick.AddListener(() => trigger.Invoke());

        base.Awake();
    }

	protected override void RefreshButtonText()
	{
		controlButton.text = GetButtonText();
	}
}
