/*
 * Logs an error naming its GameObject on Awake and does nothing else.
 */
using UnityEngine;
public class SetMarkupPositionMode : MonoBehaviour
{
    void Awake()
    {
        Debug.LogError("remove SetMarkupPositionMode" + gameObject.name);
    }

}
