using Minolio.Common;
using Xunit;

namespace Minolio.Tests {
	public class CommonTests {
		[Fact]
		public void SecondSynchronizationObjectIsNotNew() {
			var first = new InterprocessSynchronizationObject();
			var second = new InterprocessSynchronizationObject();
			Assert.False(second.isNewForCurrentAssembly);
		}
	}
}
