/*
 * Checks GetLanguageText in three cases: a text in the current language, the zh-CN fallback for a
 * language with no file, and an empty string for an unknown key.
 */
using Commonlib;
using Xunit;

namespace ChildProcess.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void TextComesFromTheCurrentLanguageAndFallsBackToChinese()
        {
            // The language is static state, so it is set right before each lookup that depends on
            // it.
            SystemInfoes.CurrentLanguageName = "en-US";
            Assert.Equal("Copying files...", LANBETECMethod.GetLanguageText("TIP_COPYING"));

            // No fr-FR file is embedded, so the zh-CN text is used.
            SystemInfoes.CurrentLanguageName = "fr-FR";
            Assert.Equal("取消", LANBETECMethod.GetLanguageText("UTILS_CONCEL"));

            Assert.Equal("", LANBETECMethod.GetLanguageText("NO_SUCH_KEY"));
        }
    }
}
