/*
 * Filterable view created under a parent, positioned by x and y, then released.
 */
using ui5;
using UnityEngine;

namespace ui6 {
	public interface IDrawable : IFilterable {
		void Create(Transform parent);
		bool IsViewExist { get; }
		void SetPosition(float x, float y);
		void Release();
	}
}
