/*
 * Lets an element have its background set to a Unity color.
 */
using UnityEngine;

public interface IGotBackground
{
    void SetBackground(Color color);
}
