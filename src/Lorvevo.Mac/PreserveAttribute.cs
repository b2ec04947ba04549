/*
 * Defines an attribute named Preserve, which the .NET for macOS trimmer recognises by name to keep
 * marked code from being removed.
 */
using System;

namespace Lorvevo.Mac
{
	/// <summary>
	/// EditorBrowsable Never hides the attribute from code completion.
	/// </summary>
	[AttributeUsage (AttributeTargets.All, AllowMultiple = false)]
	[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Never)]
	sealed class PreserveAttribute : Attribute
	{
		public bool AllMembers;
		public bool Conditional;

		public PreserveAttribute (bool allMembers, bool conditional)
		{
			AllMembers = allMembers;
			Conditional = conditional;
		}

		public PreserveAttribute ()
		{
		}
	}
}
