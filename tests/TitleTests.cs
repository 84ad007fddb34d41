using System.IO;
using Xunit;

namespace Fenberio.Tests
{
    public class TitleTests
    {
        [Fact]
        public void StartLeadsThroughLoadingToTheIntroduction()
        {
            using var game = new TestGame();
            game.Do("press Start", "wait 4");
            Assert.Equal("BackgroundIntroduction", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }
    }
}
