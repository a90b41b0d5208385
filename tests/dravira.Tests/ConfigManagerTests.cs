using System.Collections.Generic;
using System.IO;
using Xunit;

namespace dravira.Tests
{
    public class ConfigManagerTests
    {
        [Fact]
        public void SelectedAppsSurviveSaveAndLoad_AndAnEmptyListLoadsEmpty()
        {
            ConfigManager.SaveSelectedApps(new List<string> { "Discord", "RazerCentral", "Razer Synapse" });
            Assert.Equal(new[] { "Discord", "RazerCentral", "Razer Synapse" }, ConfigManager.LoadSelectedApps());

            ConfigManager.SaveSelectedApps(new List<string>());
            Assert.Empty(ConfigManager.LoadSelectedApps());
        }

        [Fact]
        public void CredentialsSaveLoadAndClear()
        {
            ConfigManager.SaveCredentials("user@example.com", "secret");
            Assert.Equal(("user@example.com", "secret"), ConfigManager.LoadCredentials());

            ConfigManager.ClearCredentials();
            Assert.Equal(((string)null, (string)null), ConfigManager.LoadCredentials());
        }

        [Fact]
        public void GetIniValueReadsTheKeyOfItsSection_OrGivesTheDefault()
        {
            File.WriteAllText(TestAppData.FileIn("config.ini"), "[Other]\nLargeImageKey=wrong\n\n[Discord]\nLargeImageKey = flag_de\n");

            Assert.Equal("flag_de", ConfigManager.GetIniValue("Discord", "LargeImageKey", "default"));
            Assert.Equal("default", ConfigManager.GetIniValue("Discord", "SmallImageKey", "default"));
        }
    }
}
