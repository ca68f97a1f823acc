/*
 * Exposes a typed list as an IDrawableElementsHolder with count and index access. The list is kept
 * by reference, so later changes to it are visible through the holder.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui6 {
    public class DrawableElementsHolder<M> : IDrawableElementsHolder where M : IDrawable {
        List<M> elements;

        public DrawableElementsHolder(List<M> elements) {
            this.elements = elements;
        }

        public int Count => elements.Count;

        public IDrawable Get(int i) {
            return elements[i];
        }
    }
}
