/*
 * Base for components that set up a given ruler in one call.
 */
using UnityEngine;

namespace RulerSystem.Editor
{
    public abstract class RulerModificatorBase : MonoBehaviour
    {
        public abstract void ModifyRuler( RulerBase ruler );
    }
}
