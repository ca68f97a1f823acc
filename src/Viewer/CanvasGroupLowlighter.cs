/*
 * Fades a CanvasGroup to one of two serialized alpha levels by its interactable flag, rechecking
 * every frame, in edit mode too.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(CanvasGroup))]
public sealed class CanvasGroupLowlighter : MonoBehaviour
{
    [SerializeField] float noninteractibleAlpha = 0.47f;
    [SerializeField] float interactibleAlpha = 1f;

	CanvasGroup canvasGroup;

    void Awake()
    {
		canvasGroup = GetComponent<CanvasGroup>();
    }

	void Start()
	{
		Refresh();
	}
	
	void Update()
	{
		Refresh();
	}

	public void Refresh()
	{
		canvasGroup.alpha = canvasGroup.interactable ? interactibleAlpha : noninteractibleAlpha;
	}
}
