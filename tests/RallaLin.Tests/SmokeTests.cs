using RallaLin.Shared.Helpers;
using Xunit;

namespace RallaLin.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Versions() => Assert.True(VersionNumberHelper.IsVersionAtLeast("16.2", "15.0.0"));
    }
}
