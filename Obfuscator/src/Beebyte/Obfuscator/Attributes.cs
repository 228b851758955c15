using System;
using UnityEngine;

namespace Beebyte.Obfuscator
{
	/// <summary>
	/// Mark a method to have its contained string literals obfuscated.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class ObfuscateLiteralsAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface)]
	public class ReplaceLiteralsWithNameAttribute : Attribute
	{
	}
	
	/// <summary>
	/// Skip obfuscating this method, field eventually the whole class
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter)]
	public class SkipAttribute : Attribute
	{
	}
	
	/// <summary>
	/// Skip renaming this method, field eventually the whole class
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter)]
	public class SkipRenameAttribute : Attribute
	{
	}
}
