using System;

namespace Lorviza.WpfAsystentRecoveryTools.Annotations
{
	/// <summary>
	/// Marks a value that may be null.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
	public sealed class CanBeNullAttribute : Attribute
	{
	}
}
