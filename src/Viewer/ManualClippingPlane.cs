/*
 * Each frame while penabled is set, sends SceneBuilder a clipping plane through this object's
 * position along its up axis, then asks for a throttled render refresh.
 */
using UnityEngine;

public class ManualClippingPlane: MonoBehaviour
{
    [SerializeField]
    private bool penabled = false;

    private bool lastEnabled = false;

    void Start()
    {
        this.lastEnabled = this.penabled;
    }

	void Update () 
    {
        if (SceneBuilder.Instance == null)
            return;

        this.lastEnabled = penabled;

        if(this.penabled == true)
        {
            Vector3 normal = this.gameObject.transform.up;
            
            // A distance of minus dot(position, normal) puts the plane through the transform's
            // position.
            SceneBuilder.Instance.SetClippingPlane(normal, 
                -Vector3.Dot(this.gameObject.transform.position, normal), false);

            DisableScreenshot.Call();
        }
	}

}
