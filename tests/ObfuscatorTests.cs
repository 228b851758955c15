using System.Reflection;
using Beebyte.Obfuscator;
using Xunit;

namespace ClientNetwork.Tests
{
	public class ObfuscatorTests
	{
		/// <summary>
		/// Marked exists only to carry these attributes; each Assert below looks one of them up on
		/// the member it was placed on.
		/// </summary>
		[Skip, SkipRename, ReplaceLiteralsWithName]
		class Marked
		{
			[ReplaceLiteralsWithName] public int Field = 0;

			[ObfuscateLiterals, SkipRename]
			public void Method([Skip] int parameter) { }
		}

		[Fact]
		public void Attributes_applied_where_allowed_are_found_by_reflection()
		{
			MethodInfo method = typeof(Marked).GetMethod(nameof(Marked.Method));
			Assert.NotNull(typeof(Marked).GetCustomAttribute<SkipAttribute>());
			Assert.NotNull(typeof(Marked).GetCustomAttribute<SkipRenameAttribute>());
			Assert.NotNull(typeof(Marked).GetCustomAttribute<ReplaceLiteralsWithNameAttribute>());
			Assert.NotNull(typeof(Marked).GetField(nameof(Marked.Field)).GetCustomAttribute<ReplaceLiteralsWithNameAttribute>());
			Assert.NotNull(method.GetCustomAttribute<ObfuscateLiteralsAttribute>());
			Assert.NotNull(method.GetCustomAttribute<SkipRenameAttribute>());
			Assert.NotNull(method.GetParameters()[0].GetCustomAttribute<SkipAttribute>());
		}

		[Fact]
		public void Constants_keys_are_static_readonly_not_const()
		{
			FieldInfo[] keys = typeof(global::Constants).GetFields(BindingFlags.Public | BindingFlags.Static);
			Assert.NotEmpty(keys);
			// A readonly field reports IsInitOnly and a const reports IsLiteral; the field's name
			// serves as the failure message.
			Assert.All(keys, key => Assert.True(key.IsInitOnly && !key.IsLiteral, key.Name));
		}
	}
}
