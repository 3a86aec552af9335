using System;
using System.Collections.Generic;
using com.elbedex.Eds3.unity;
using Xunit;

namespace com.elbedex.Eds3.tests
{
	public class LibraryTests
	{
		[Fact]
		public void WrapperEqualsTakesEachDifferenceEitherWayAndComparesTypeIds()
		{
			GameObjectWrapperDefault a = new GameObjectWrapperDefault(true, 1);
			a.SetX(0f);
			GameObjectWrapperDefault b = new GameObjectWrapperDefault(a);
			b.SetX(0.00005f);
			Assert.True(a.Equals(b));
			Assert.True(b.Equals(a));
			b.SetX(100f);
			Assert.False(a.Equals(b));
			Assert.False(b.Equals(a));
			b.SetX(0f);
			b.SetTypeId(a.GetTypeId() + 1);
			Assert.False(a.Equals(b));
		}
	}
}
