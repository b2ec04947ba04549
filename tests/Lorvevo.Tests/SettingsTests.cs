/*
 * Checks that values written by one SettingsService are read back by a second instance over the
 * same folder. Missing keys give the caller's default, or the type's default when none is passed.
 * Each test gets a fresh folder under the system temp path, which Dispose removes.
 */
using System;
using System.IO;
using Lorvevo.Services;
using Xunit;

namespace Lorvevo.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance; the folder is not created here, hence the existence check in
        /// Dispose.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "lorvevo-settings-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void SettingsSurviveANewStoreAndMissingKeysGiveTheDefault()
        {
            var settings = new SettingsService(_folder);
            settings.Set("session_id", "abc123");
            settings.Set("PAUSED", true);
            settings.Set("onboarding_shown", "true");

            // A new instance over the same folder must see every value the first one wrote.
            var restarted = new SettingsService(_folder);

            Assert.Equal("abc123", restarted.Get<string>("session_id"));
            Assert.True(restarted.Get("PAUSED", false));
            Assert.Equal("true", restarted.Get<string>("onboarding_shown", "", null));
            Assert.Equal("", restarted.Get("space_name", ""));
            // A missing int with no default given yields 0.
            Assert.Equal(0, restarted.Get<int>("VersionAvailable"));
        }
    }
}
