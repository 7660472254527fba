using System.IO;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void AwakeBindsTheSettingsIntoItsFile()
        {
            var dir = World.Boot();
            Assert.Contains("Effects intensity = 1", File.ReadAllText(World.ConfigFile(dir)));
        }
    }
}
