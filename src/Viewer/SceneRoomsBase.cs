/*
 * Common base whose Hide and Show let callers toggle room displays.
 */
using UnityEngine;

public abstract class SceneRoomsBase : MonoBehaviour
{
    public abstract void Hide();
    public abstract void Show();
}
