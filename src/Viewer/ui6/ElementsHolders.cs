using System.Collections.Generic;

namespace ui6
{
    /// <summary>The rows a virtualised list (ReusableItemController6) lays out: count and row by index.</summary>
    public interface IDrawableElementsHolder
    {
        int Count { get; }
        IDrawable Get(int i);
    }

    /// <summary>The rows of a list whose rows have their own heights.</summary>
    public interface IElementsHolderCustom
    {
        int Count { get; }
        IDrawableCustomHeight Get(int i);
    }

    /// <summary>A list of rows of their own heights handed to a list builder (the list is not copied).</summary>
    public class ElementsHolderCustom<M> : IElementsHolderCustom where M : IDrawableCustomHeight
    {
        private readonly IList<M> elements;

        public ElementsHolderCustom(IList<M> elements)
        {
            this.elements = elements;
        }

        public int Count { get { return elements.Count; } }

        public IDrawableCustomHeight Get(int i)
        {
            return elements[i];
        }
    }

    /// <summary>A button that can be switched interactable and reports clicks.</summary>
    public interface IInteractableButton : IInteractable, IClickable
    {
    }
}
