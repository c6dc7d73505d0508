using System;
using System.Globalization;
using System.IO;
using ELLocalization;
using Xunit;

namespace ESPU.Tests
{
    public class MyLocalizationTests
    {
        // Every key that src/ reads through Dict[...], in code and in XAML.
        private static readonly string[] KeysReadBySrc =
        {
            "Window_Title", "NeedInternetConnectionMessage", "ISOOptionsloadingError", "WarningMessage",
            "DriveDisconnectedErrorMessage", "ImageMountingErrorMessage", "ErrorMessageTitleText",
            "StartPageTitleText", "BrowseButtonText", "DownloadButtonText", "SystemSettingsPageTitleText", "NextButtonText",
            "DataCopyPageTitleText", "SelectImageButtonText", "BurnButtonText", "CancelButtonText", "CopyAutounattendButtonText"
        };

        public MyLocalizationTests()
        {
            // As App does, so the file is found by its path relative to the program folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }

        [Fact]
        public void ShippedFileFallsBackToEnglishAndHoldsEveryKey()
        {
            CultureInfo saved = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
                var locals = new MyLocalization("ESPU", false);

                Assert.Equal("en-US", locals.CurrentLanguage.Name);
                foreach (string key in KeysReadBySrc)
                {
                    Assert.True(locals.Dict.ContainsKey(key), key);
                }
            }
            finally
            {
                CultureInfo.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void UnknownProductThrows()
        {
            Assert.ThrowsAny<Exception>(() => new MyLocalization("NoSuchProduct", false));
        }
    }
}
