using Xunit;

namespace Fenberio.Tests
{
    public class BuildTests
    {
        [Fact]
        public void GameAssemblyLoads()
        {
            Assert.Equal("Fenberio", typeof(GMLogBuffer).Assembly.GetName().Name);
        }
    }
}
