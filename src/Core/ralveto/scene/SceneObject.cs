/*
 * Declares an abstract base attribute for fields and properties, allowed once per member, and a
 * parameterless HiddenAttribute deriving from it.
 */
using System;
using Color = System.Drawing.Color;
using Path = System.IO.Path;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using static System.Math;

namespace ralveto.scene {
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
	public abstract class JsonAttribute : System.Attribute {
		protected JsonAttribute() {
		}
	}

	public class HiddenAttribute : JsonAttribute {
	}

}
