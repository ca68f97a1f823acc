/*
 * Picks the VR or non-VR room display singleton once in Awake and forwards Hide and Show to it,
 * doing nothing while none is set.
 */
using UnityEngine;
using VectorVisualization.Scene;
using aux;

public class RoomsManager : MonoBehaviour
{
    public static RoomsManager Instance { get { return aux.Singleton<RoomsManager>.Instance; } }
    [System.NonSerialized]
    private SceneRoomsBase current;

    // Initialize
    void Awake()
    {
        if (VRManager.VRForced)
            current = Singleton<RoomsInScene5>.Instance;
        else
            current = Singleton<RoomsInScene>.Instance;
    }

    public void Hide()
    {
        if (current != null)
            current.Hide();
    }

    public void Show()
    {
        if (current != null)
            current.Show();
    }
}
