using System;
using Rebex.SftpServer.Config.RuntimeConfig;
using Xunit;

namespace Pritemex.Tests.FileSystem
{
	public class AccessRightsTests
	{
		/// <summary>
		/// The letters of --fset (user add, path) and of the stored mappings.
		/// </summary>
		[Fact]
		public void FsetLettersGiveRights()
		{
			Assert.Equal(FileAccessRights.Read | FileAccessRights.Write, PathMapping.ToFileAccessRights("rw"));
			Assert.Equal(FileAccessRights.All, PathMapping.ToFileAccessRights("*"));
			Assert.Equal(FileAccessRights.None, PathMapping.ToFileAccessRights("x"));
			Assert.Equal("rd", PathMapping.SerializeFileAccessRights(FileAccessRights.Read | FileAccessRights.Delete));
			Assert.Equal("*", PathMapping.SerializeFileAccessRights(FileAccessRights.All));
		}
	}
}
