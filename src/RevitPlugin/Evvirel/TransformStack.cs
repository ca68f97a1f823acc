/*
 * Keeps two process-wide stacks, one of transforms and one of position components, and the push
 * and pop methods change both together so their tops correspond. Each component pushed by
 * PushTransform is linked to the component below it, which gives a parent chain. Init clears both
 * stacks before a new traversal. Pops and peeks on empty stacks return identity values instead of
 * throwing.
 */
using Autodesk.Revit.DB;
using vimexp;
using System.Windows;
using amazon.lib;
using System.Collections.Generic;
using Autodesk.Revit.DB.Architecture;
using amazon;

namespace Evvirel
{
    public class TransformStack
    {
        public static void Init()
        {
            m_transforms.Clear();
            m_positions.Clear();
        }
        //we can't just multiply transforms, because Transform objects should be a valid transform!
        public static PositionComponent PushTransform(Transform t, string name = null)
        {
            m_transforms.Push(t);
            PositionComponent pc = new PositionComponent(t, m_positions.Count > 0 ? m_positions.Peek() : null, name);
            m_positions.Push(pc);

            return pc;
        }

        /// <summary>
        /// Pushes an existing component with an identity transform and does not link it to the
        /// current top.
        /// </summary>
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
            if (m_positions.Count > 0)
            {
                return m_positions.Pop();
            }
            else
            {
                // On an empty stack, returns a fresh, unlinked identity component named n/a.
                return new PositionComponent(Transform.Identity, null, "n/a");
            }
        }

        /// <summary>
        /// Returns only the top transform, not the product of the whole stack.
        /// </summary>
        public static Transform GetCurrentTransform()
        {
            if (m_transforms.Count > 0)
            {
                return m_transforms.Peek();
            }
            else
            {
                return Transform.Identity;
            }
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
            if (m_positions.Count > 0)
            {
                return m_positions.Peek();
            }
            else
            {
                return new PositionComponent(Transform.Identity, null, "n/a");
            }
        }

        //transform operations
        static Stack<Transform> m_transforms = new Stack<Transform>();
        static Stack<PositionComponent> m_positions = new Stack<PositionComponent>();



    }
}
