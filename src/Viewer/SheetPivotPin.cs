/*
 * Colors a pin made of an outer sphere and a center sphere according to two flags: regular versus
 * change-position mode, and dragged or not. Awake caches per-renderer materials. SetDrag and
 * SetMode each store their flag and call RefreshState, which recomputes all colors from both
 * flags.
 */
using UnityEngine;

public class SheetPivotPin : MonoBehaviour
{
	public Vector3 position
	{
		get => trf.position;
		set => trf.position = value;
	}
	/// <summary> For fast access </summary>
	[System.NonSerialized] public Transform trf;
	
	[SerializeField]
	private Color regularColor = Color.green;
	[SerializeField]
	private Color regularEmissionColor = Color.green;
	[SerializeField]
	private Color changePositionColor = Color.blue;
	[SerializeField]
	private Color changePositionEmissionColor = Color.blue;
	[SerializeField]
	private float alphaWhenDragged = 0.3f;
	[SerializeField]
	private Color centerSphereColorRegular = Color.green;
	[SerializeField]
	private Color centerSphereColorChangePosition = Color.blue;
	[SerializeField]
	private Color centerSphereEmissionColorRegular = Color.green;
	[SerializeField]
	private Color centerSphereEmissionColorChangePosition = Color.blue;
	[SerializeField]
	private GameObject centerSphere;
	public GameObject sphere;

	private bool regularMode = true;
	private bool dragged = false;
	/// <summary>
	/// The sphere's own transform, moved along local Z by SetOffset; it is assigned in Awake, so
	/// SetOffset depends on Awake having run.
	/// </summary>
	private Transform offsetTransform;
	private Material sphereMaterial;
	private Material centerSphereMaterial;

	private void Awake()
	{
		trf = transform;
		// Renderer.material gives a per-renderer instance, so color changes affect only this pin.
		sphereMaterial = sphere.GetComponent<Renderer>().material;
		centerSphereMaterial = centerSphere.GetComponent<Renderer>().material;
		// The higher queue on the center sphere makes it render after the outer sphere.
		sphereMaterial.renderQueue = 3200;
		centerSphereMaterial.renderQueue = 3300;
		offsetTransform = sphere.transform;
	}

	public void SetDrag(bool drag)
	{
		this.dragged = drag;
		RefreshState();
	}

	public void SetMode(bool regularMode)
	{
		this.regularMode = regularMode;
		RefreshState();
	}

	public void SetOffset(float offset)
	{
		offsetTransform.localPosition = new Vector3(0f, 0f, offset);
	}

	private void RefreshState()
	{
		var sphereColor = regularMode ? regularColor : changePositionColor;
		// Dragging makes the outer sphere translucent, using alpha 0.3 by default; otherwise alpha
		// is 1.
		sphereColor.a = dragged ? alphaWhenDragged : 1f;
		sphereMaterial.color = sphereColor;
		sphereMaterial.SetColor("_EmissionColor",
			regularMode ? regularEmissionColor : changePositionEmissionColor);

		// The center sphere is shown and recolored only while dragged; its last colors stay on the
		// material while it is hidden.
		centerSphere.SetActive(dragged);
		if (dragged)
		{
			centerSphereMaterial.color = regularMode ? centerSphereColorRegular : centerSphereColorChangePosition;
			centerSphereMaterial.SetColor("_EmissionColor",
				regularMode ? centerSphereEmissionColorRegular : centerSphereEmissionColorChangePosition);
		}

		// The render queues are reapplied on every refresh with the same values Awake set.
		sphereMaterial.renderQueue = 3200;
		centerSphereMaterial.renderQueue = 3300;
	}
}
