/*
 * Checks that installer texts are looked up by the current language name, and that de-DE yields
 * the Chinese text rather than the English one.
 */
using Commonlib;
using Xunit;

namespace SetUp.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void FindsTheInstallersOwnTexts()
        {
            SystemInfoes.CurrentLanguageName = "en-US";
            Assert.Equal("Install", LANBETECMethod.GetLanguageText("Btn_Install"));
            SystemInfoes.CurrentLanguageName = "de-DE";
            Assert.Equal("安装", LANBETECMethod.GetLanguageText("Btn_Install"));
        }
    }
}
