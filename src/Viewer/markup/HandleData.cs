using UnityEngine;

namespace markup
{
    /// <summary>
    /// Which handle of a markup: its number and whether it is a normal (shape point) handle, as
    /// opposed to the rotate handle. Handles are also addressed by their plain number.
    /// </summary>
    public struct HandleIndex
    {
        public readonly int index;
        public readonly bool isNormal;

        public HandleIndex(int index, bool isNormal = true)
        {
            this.index = index;
            this.isNormal = isNormal;
        }

        public int val { get { return index; } }

        public static implicit operator int(HandleIndex handleIndex)
        {
            return handleIndex.index;
        }

        public override string ToString()
        {
            return (isNormal ? "handle " : "rotate handle ") + index;
        }
    }

    /// <summary>
    /// A handle found under the mouse (or the one a new shape is dragged by): its index and its
    /// position in markup space.
    /// </summary>
    public struct HandleData
    {
        public HandleIndex handleIndex;
        public Vector2 position;

        public HandleData(HandleIndex handleIndex, Vector2 position)
        {
            this.handleIndex = handleIndex;
            this.position = position;
        }

        public int index { get { return handleIndex.index; } }
        public bool isNormal { get { return handleIndex.isNormal; } }
    }
}
