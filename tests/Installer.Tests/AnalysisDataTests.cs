/*
 * Checks ClipStringToShort: 600 characters give 499, exactly 500 are kept, and null gives "".
 */
using AutoXSetup.Help;
using Xunit;

namespace Installer.Tests
{
    public class AnalysisDataTests
    {
        [Fact]
        public void ClipStringToShortCutsOnlyPastFiveHundred()
        {
            Assert.Equal(499, AnalysisData.ClipStringToShort(new string('x', 600)).Length);
            Assert.Equal(500, AnalysisData.ClipStringToShort(new string('x', 500)).Length);
            Assert.Equal("", AnalysisData.ClipStringToShort(null));
        }
    }
}
