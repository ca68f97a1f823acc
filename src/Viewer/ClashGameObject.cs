/*
 * A clash marker in the scene. Start shows normalTex and requires mcomp to be assigned; a missing
 * one is only logged. The marker hides itself while selected and shows again when unselected.
 * CheckRangeVisibility writes a distance-based result into bit 1 of isVisibleFlags.
 */
using UnityEngine;

public class ClashGameObject:SceneIssueGO
{	
	[SerializeField]
	private Texture2D normalTex;
	
	[SerializeField]
	private Texture2D groupTex;
	
	void Start() 
	{		
		mRenderer.material.mainTexture = normalTex;
        if (mcomp == null)
        {
            Debug.LogError("mcomp should be assigned to clash before start");
        }
    }

    public override bool IsClash()
    {
        return true;
    }

    protected override void HandleSelected()
    {
        base.HandleSelected();
        //when we selected clash - its must be hidden
        gameObject.SetActive(false);
    }

    protected override void HandleUnselected()
    {
        base.HandleUnselected();
        gameObject.SetActive(true);
    }

    public override void SetColor(Color color)
	{
		mRenderer.material.color = color;
	}

    public static float ThresholdVisibilitySqr;
    /// <summary>
    /// Orthographic cameras always count as in range. Otherwise the squared distance must be at
    /// least 1 and at most ThresholdVisibilitySqr, which is shared by every clash. With a threshold
    /// of 2500, a clash is visible from 1 to 50 units away.
    /// </summary>
    public override void CheckRangeVisibility(bool IglooOrVR)
    {
        bool visibleFromRange;
        if (cam.orthographic)
        {
            visibleFromRange = true;
        }
        else
        {
            float distanceSqr = (cameraTransform.position - cachedTransform.position).sqrMagnitude;
            bool closeDistance = distanceSqr < 1;
            bool longDistance = distanceSqr > ThresholdVisibilitySqr;
            visibleFromRange = !(longDistance || closeDistance);
        }

        isVisibleFlags.Set(1, visibleFromRange, false);
    }
}
