/*
 * Keeps two static stacks in step, transform matrices and component positions, to track nesting
 * during a traversal. Each pushed position is linked to the one below it; the bottom position
 * links to its layer's position, or to nothing for an identity push. Every push puts onto both
 * stacks and every pop takes from both, so calls must pair to keep them aligned; Clear resets both
 * at once.
 */
namespace Evvirel
{
    using System.Collections.Generic;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;

    internal class TransformStack
    {
        static Stack<Matrix3d> m_transforms = new Stack<Matrix3d>();
        static Stack<Component_position> m_positions = new Stack<Component_position>();

        public static void Clear()
        {
            m_transforms.Clear();
            m_positions.Clear();
        }

        /// <summary>
        /// The layer id is used only when the stack is empty; otherwise the new position's parent
        /// is the current top position.
        /// </summary>
        public static Component_position PushTransform(Matrix3d m, ObjectId layerId)
        {
            m_transforms.Push(m);

            Component_position pos = null;

            if (m_positions.Count > 0)
                pos = new Component_position(m, m_positions.Peek());
            else
            {
                Component_position layer_pos = Layers.GetComponent_Position(layerId);
                pos = new Component_position(m, layer_pos);
            }

            m_positions.Push(pos);

            return pos;
        }

        /// <summary>
        /// On an empty stack it returns a new identity position with no parent instead of throwing.
        /// </summary>
        public static Component_position PopTransform()
        {
            if (m_transforms.Count > 0) m_transforms.Pop();

            return m_positions.Count > 0 ? m_positions.Pop() : new Component_position(Matrix3d.Identity, null);
        }

        /// <summary>
        /// Returns the last pushed matrix as it is; it doesn't multiply the stacked matrices
        /// together.
        /// </summary>
        public static Matrix3d GetCurrentTransform()
        {
            return m_transforms.Count > 0 ? m_transforms.Peek() : Matrix3d.Identity;

        }

        /// <summary>
        /// Pushes an identity level whose position links to the current top; at the bottom it has
        /// no parent and no layer position.
        /// </summary>
        public static Component_position PushPositionIdentity()
        {
            Component_position pos = null;

            m_transforms.Push(Matrix3d.Identity);

            if (m_positions.Count > 0)
                pos = new Component_position(Matrix3d.Identity, m_positions.Peek());
            else
                pos = new Component_position(Matrix3d.Identity, null);

            m_positions.Push(pos);

            return pos;
        }

        /// <summary>
        /// Same as PopTransform and can pop a level pushed by either push method.
        /// </summary>
        public static Component_position PopPosition()
        {
            if (m_transforms.Count > 0) m_transforms.Pop();

            return m_positions.Count > 0 ? m_positions.Pop() : new Component_position(Matrix3d.Identity, null);
        }

        /// <summary>
        /// Pushes nothing. It returns a new position built from the current top, or, on an empty
        /// stack, an identity position whose parent is the layer's position.
        /// </summary>
        public static Component_position GetCurrentPosition(ObjectId layerId)
        {
            if (m_positions.Count > 0)
            {
                var parentPosition = m_positions.Peek();
                return new Component_position(parentPosition);
            }
            else
            {
                return new Component_position(Matrix3d.Identity, Layers.GetComponent_Position(layerId));
            }
        }
    }
}
