/*
 * Checks that the language button switches the main window from English to Russian and back. It
 * remembers the English Run text and flag image, clicks once, then checks the retexted button, the
 * new flag and the Language value written to the exe configuration file.
 */
using System.Configuration;
using System.Windows.Forms;
using Xunit;

namespace SAPMassUploader.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void SwitchLanguage_RetextsTheWindowAndSavesTheChoice()
        {
            using (new TestFiles())
            using (var form = Ui.NewMainForm())
            {
                var btnRun = Ui.Get<Button>(form, "btnRun");
                var flag = Ui.Get<PictureBox>(form, "picLanguageFlag");
                Assert.Equal("License: not activated", Ui.Get<Label>(form, "_lblLicenseInfo").Text);
                string englishRun = btnRun.Text;
                var englishFlag = flag.Image;

                Ui.Click(form, "btnLanguage_Click");
                try
                {
                    Assert.Equal("ru", Localization.CurrentLanguage);
                    Assert.Contains(Localization.Get("BtnRun"), btnRun.Text);
                    Assert.NotEqual(englishRun, btnRun.Text);
                    Assert.NotSame(englishFlag, flag.Image);
                    ConfigurationManager.RefreshSection("appSettings");
                    Assert.Equal("ru", ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["Language"].Value);
                }
                finally
                {
                    // The second click sits in finally so English is restored even when an
                    // assertion fails, because Localization.CurrentLanguage is static and read by
                    // every later test.
                    Ui.Click(form, "btnLanguage_Click");
                }
                Assert.Equal("en", Localization.CurrentLanguage);
                Assert.Equal(englishRun, btnRun.Text);
            }
        }
    }
}
