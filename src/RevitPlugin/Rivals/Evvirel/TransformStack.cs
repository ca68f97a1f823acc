/*
 * Keeps two static stacks in step: Revit transforms and the position components made for them.
 * Each push adds one entry to both and each pop removes one from both; Init clears both and is
 * needed between runs because the state is static. Empty stacks answer with the identity transform
 * or a fresh "n/a" component.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace Evvirel
{
    public class TransformStack
    {
        public static void Init()
        {
            m_transforms.Clear();
            m_positions.Clear();
        }

        public static PositionComponent PushTransform(Transform t, string name = null)
        {
            // t is stored as given; it isn't combined with the transform below it.
            m_transforms.Push(t);

            // The new component receives the current top position, or null when the stack is
            // empty.
            PositionComponent pc = new PositionComponent(t, m_positions.Count > 0 ? m_positions.Peek() : null, name);
            m_positions.Push(pc);

            return pc;
        }

        internal static PositionComponent PushIdentityPosComp(PositionComponent pc)
        {
            m_transforms.Push(Transform.Identity);
            m_positions.Push(pc);
            return pc;
        }

        public static PositionComponent PopTransform()
        {
            if (m_transforms.Count > 0)
            {
                m_transforms.Pop();
            }

            return (m_positions.Count > 0 ? m_positions.Pop() : new PositionComponent(Transform.Identity, null, "n/a"));
        }

        public static Transform GetCurrentTransform()
        {
            return (m_transforms.Count > 0 ? m_transforms.Peek() : Transform.Identity);
        }

        public static PositionComponent PushPositionIdentity()
        {
            return PushTransform(Transform.Identity, "identity");
        }

        public static PositionComponent PopPosition()
        {
            return PopTransform();
        }

        public static PositionComponent GetCurrentPosition()
        {
            return (m_positions.Count > 0 ? m_positions.Peek() : new PositionComponent(Transform.Identity, null, "n/a"));
        }




        private static Stack<Transform> m_transforms = new Stack<Transform>();
        private static Stack<PositionComponent> m_positions = new Stack<PositionComponent>();
    }

}
