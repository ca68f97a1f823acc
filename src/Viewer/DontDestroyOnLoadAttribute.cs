/*
 * Class-only attribute with a single boolean flag, set in its constructor and read back through
 * DontDestroy.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
class DontDestroyOnLoadAttribute : Attribute{
	private bool m_dont_destroy_on_load;
	public DontDestroyOnLoadAttribute(bool p_dont_destroy) {
		m_dont_destroy_on_load = p_dont_destroy;
	}

	public bool DontDestroy { get { return m_dont_destroy_on_load; } }
}
