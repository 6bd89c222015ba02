using System;
using Xunit;

namespace Pritemex.Tests.FileSystem
{
	public class VirtualPathTests
	{
		[Fact]
		public void NodePathOfProviderRoot()
		{
			var p = new NodePath("vfs1:/mount/data/");
			Assert.Equal("vfs1", p.Protocol);
			Assert.Equal("data", p.Name);
			Assert.Equal("/mount/data/", p.NormalizedPath);
			Assert.Equal(new NodePath("vfs1:/mount"), p.Parent);
			Assert.True(new NodePath("vfs1:/").IsFolder);
			Assert.True(p.IsUnder(new NodePath("vfs1:/mount")));
		}

		[Fact]
		public void VirtualPathsCompareBySegments()
		{
			VirtualPath a = "/mount/Data";
			VirtualPath b = "mount/data/";
			Assert.Equal(a, b);
			Assert.Equal("/mount/Data", a.FullPath);
			Assert.Equal("Data", a.Name);
			Assert.True(a.StartsWith("/mount"));
			Assert.False(((VirtualPath)"/mountx").StartsWith("/mount"));
			Assert.True(((VirtualPath)"/").IsRoot);
			Assert.Equal(new[] { "mount", "Data" }, a.Components);
		}
	}
}
