/*
 * Attribute that holds one boolean flag, set in its constructor and read back through AutoCreate.
 */
using System;
using UnityEngine;


class AutoCreateGameObjectAttribute : Attribute
{
	public AutoCreateGameObjectAttribute(bool autoCreateObject)
	{
		autoCreate = autoCreateObject;
	}
	public bool AutoCreate => autoCreate;
	bool autoCreate;
}
