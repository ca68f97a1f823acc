/*
 * Exposes a read-only float height for layout.
 */
using UnityEngine;
using ui5;

namespace ui6
{
	public interface IHasHeight
	{
		float height { get; }
	}
}
