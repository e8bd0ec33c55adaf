using System;

namespace Lorviza.WpfAsystentRecoveryTools.Annotations
{
	/// <summary>
	/// Marks a value that is never null.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
	public sealed class NotNullAttribute : Attribute
	{
	}
}
