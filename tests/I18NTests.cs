/*
 * Checks I18N: switching the client locale, its underscore form for the server, the lookup order
 * for localized files and directories, and the English-text and encoding helpers. Init and
 * SetClientLocale change static state and the current thread's UI culture, so each test first sets
 * the locale it needs.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using EvteTo.Vim.Client.Common.Localization;
using Xunit;

namespace EvteTo.Vim.Client.Tests
{
    public class I18NTests
    {
        [Fact]
        public void LocaleSwitchesAndHasAServerForm()
        {
            I18N.Init("de-DE");
            // The server form uses an underscore in place of the hyphen: de-DE becomes de_DE.
            Assert.Equal("de_DE", I18N.GetServerLocale());
            I18N.SetClientLocale("fr_FR");
            // An empty locale is expected to leave fr_FR in place, which ReInit then applies to
            // the thread.
            I18N.SetClientLocale("");
            I18N.ReInit();
            Assert.Equal("fr-FR", I18N.GetLocale().Name);
            Assert.Equal("fr-FR", Thread.CurrentThread.CurrentUICulture.Name);
            // An unknown culture name throws instead of falling back.
            Assert.Throws<CultureNotFoundException>(() => I18N.Init("no-such-culture"));
        }

        [Fact]
        public void LocalizedFileFallsBackToLanguageThenEnglishThenBase()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            foreach (string sub in new[] { "de-DE", "de", "en" })
            {
                Directory.CreateDirectory(Path.Combine(dir, sub));
                File.WriteAllText(Path.Combine(dir, sub, "help.txt"), sub);
            }
            I18N.Init("de-DE");
            // Each pass deletes the most specific folder after checking it, so the next lookup
            // falls from de-DE to de to en.
            foreach (string sub in new[] { "de-DE", "de", "en" })
            {
                Assert.Equal(Path.Combine(dir, sub, "help.txt"), I18N.FindLocalizedFilePath("help.txt", dir));
                // A trailing slash on the base directory does not change the result.
                Assert.Equal(Path.Combine(dir, sub), I18N.FindLocalizedDir("help.txt", dir + "/"));
                Directory.Delete(Path.Combine(dir, sub), true);
            }
            // With no localized folder left, the file in the base directory is returned.
            Assert.Equal(Path.Combine(dir, "help.txt"), I18N.FindLocalizedFilePath("help.txt", dir));
            Assert.Equal(dir, I18N.FindLocalizedDir("help.txt", dir));
            // An empty file name yields an empty path.
            Assert.Equal("", I18N.FindLocalizedFilePath("", dir));

            Directory.CreateDirectory(Path.Combine(dir, "en"));
            File.WriteAllText(Path.Combine(dir, "en", "help.txt"), "en");
            I18N.Init("en-GB");
            // With en-GB, the lookup returns the base directory even though an en folder holds the
            // file.
            Assert.Equal(dir, I18N.FindLocalizedDir("help.txt", dir));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void EnglishTextAndCodeConversions()
        {
            Assert.True(I18N.IsEnglishText("Host 10.0.0.1 (ESX) - ok!"));
            Assert.True(I18N.IsEnglishText(""));
            Assert.False(I18N.IsEnglishText("Grüße"));
            // The string is 81 plain ASCII letters and still fails, so length alone can fail the
            // check.
            Assert.False(I18N.IsEnglishText(new string('a', 81)));
            Assert.Equal("Grüße", I18N.ConvertUCS2ToUTF8("Grüße"));
            Assert.Equal("Grüße", I18N.ConvertUTF8ToUCS2("Grüße"));
        }
    }
}
