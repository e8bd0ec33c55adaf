/*
 * Marks a class as a route parameter constraint. It carries a required constraint name and an
 * optional proposed type, annotated as non-null and nullable respectively.
 */
using System;

namespace Lorviza.WpfAsystentRecoveryTools.Annotations
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RouteParameterConstraintAttribute : Attribute
	{
		[NotNull]
		public string ConstraintName { get; }

		[CanBeNull]
		public Type ProposedType { get; set; }

		public RouteParameterConstraintAttribute([NotNull] string constraintName)
		{
			this.ConstraintName = constraintName;
		}
	}
}
