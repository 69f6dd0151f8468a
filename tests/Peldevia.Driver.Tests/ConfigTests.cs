/*
 * Checks that settings saved through HelperConfigSerialize load back into a fresh helper and show
 * through GlobalConfigData.Instance. It also checks that a GlobalConfigData built with
 * Settings.xml deleted keeps its default signal address and multimeter address.
 */
using System;
using System.IO;
using Xunit;

namespace Peldevia.Driver.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SavedSettingsComeBackFromLoadConfigAndInstance()
        {
            ConfigData data = new ConfigData();
            data.Ip.Signal = "127.0.0.1";
            data.Gpib.Multimeter = 22;
            new HelperConfigSerialize(data).SaveConfig();

            // The helper starts from a new ConfigData, so the asserted values can only come from
            // what SaveConfig wrote.
            HelperConfigSerialize helper = new HelperConfigSerialize(new ConfigData());
            Assert.True(helper.LoadConfig());
            Assert.Equal("127.0.0.1", helper.oData.Ip.Signal);
            Assert.Equal(22, helper.oData.Gpib.Multimeter);
            Assert.Equal("127.0.0.1", GlobalConfigData.Instance.oConfigData.Ip.Signal);
        }

        [Fact]
        public void MissingSettingsFileLeavesDefaults()
        {
            File.Delete("Settings.xml");

            // A new GlobalConfigData is built here rather than using Instance, so the defaults are
            // read after the file is gone.
            ConfigData data = new GlobalConfigData().oConfigData;
            Assert.Equal("192.168.10.104", data.Ip.Signal);
            Assert.Equal(2, data.Gpib.Multimeter);
        }
    }
}
