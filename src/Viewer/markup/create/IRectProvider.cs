/*
 * Supplies a UnityEngine Rect on request through GetRect.
 */
using UnityEngine;

namespace markup.create {
	public interface IRectProvider {
		Rect GetRect();
	}
}
