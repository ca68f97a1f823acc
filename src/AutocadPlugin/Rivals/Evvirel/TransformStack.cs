/*
 * Tracks nested entity transforms in two static stacks, one of matrices and one of
 * Component_position objects, pushed and popped together. Each new position is chained to the
 * position below it. The bottom entry chains to the layer's Component_position in PushTransform,
 * or to null in PushPositionIdentity. Because the state is static, Clear has to run between
 * traversals.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.DatabaseServices;

namespace Evvirel
{
    	#region TransformStack

		/// Class for managing transformations between entities
		class TransformStack
		{
			static public void Clear()
			{
				m_transforms.Clear();
				m_positions.Clear();
			}

			static public Component_position PushTransform(Matrix3d m, ObjectId layerId)
			{
				m_transforms.Push(m);
				Component_position new_current_position = null;
				if (m_positions.Count > 0)
				{
					// The new position is built from this matrix and the enclosing position on top
					// of the stack.
					new_current_position = new Component_position(m, m_positions.Peek());
				}
				else
				{
					Component_position base_position = Layers.GetComponent_Position(layerId);
					new_current_position = new Component_position(m, base_position);
				}
				m_positions.Push(new_current_position);
				return new_current_position;
			}

			static public Component_position PopTransform()
			{
				if (m_transforms.Count > 0)
					m_transforms.Pop();
                // Popping an empty stack returns a fresh identity position with no parent instead
                // of throwing.
                if (m_positions.Count <= 0)
                    return new Component_position(Matrix3d.Identity, null);


                return m_positions.Pop();

			}

			static public Matrix3d GetCurrentTransform()
			{
				if (0 == m_transforms.Count)
					return Matrix3d.Identity;
				// Returns the most recently pushed matrix as it is; nothing here multiplies it
				// with the matrices beneath it.
				return m_transforms.Peek();
			}


			static public Component_position PushPositionIdentity()
			{
				Component_position new_current_position = null;
				m_transforms.Push(Matrix3d.Identity);
				if (m_positions.Count > 0)
				{
					new_current_position = new Component_position(Matrix3d.Identity, m_positions.Peek());
				}
				else
				{
					new_current_position = new Component_position(Matrix3d.Identity, null);
				}
				m_positions.Push(new_current_position);
				return new_current_position;
			}

			static public Component_position PopPosition()
			{
				if (m_transforms.Count > 0)
					m_transforms.Pop();
                if (m_positions.Count <= 0)
                    return new Component_position(Matrix3d.Identity, null);


                return m_positions.Pop();
			}

			static public Component_position GetCurrentPosition(ObjectId layerId)
			{
				if (m_positions.Count > 0)
				{
					// Wraps the top position in a new Component_position instead of handing out
					// the stacked object.
					return new Component_position(m_positions.Peek());
				}
				// With nothing pushed, the layer's position sits under an identity matrix.
				return new Component_position(Matrix3d.Identity, Layers.GetComponent_Position(layerId));
			}

			static private Stack<Matrix3d> m_transforms = new Stack<Matrix3d>();
			static private Stack<Component_position> m_positions = new Stack<Component_position>();
		}
		#endregion // TransformStack
}
