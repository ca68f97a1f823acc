/*
 * Identifies a right level by integer Id and name, with an editable ModifieredName and equality
 * between descriptors.
 */
using System;

namespace project.settings
{
	public interface IRightLevelDescriptor : IChangeable, IEquatable< IRightLevelDescriptor >
	{
		int Id { get; }
		string Name { get; }
		string ModifieredName { get; set; }
		bool IsAssignable { get; } //UI : true - editable , false - locked
	}
}
