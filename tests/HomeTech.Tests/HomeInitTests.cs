/*
 * Loads the ConfigsSensors and ConfigsRules folders from beside the test binaries, gives Room's
 * Temp 26.0 through one packet and runs the rules once, expecting the shipped rule to switch
 * Room's Light on.
 */
using System;
using System.IO;
using HomeTech.Rules;
using HomeTech.Sensors;
using Xunit;
using static HomeTech.Tests.TestFiles;

namespace HomeTech.Tests
{
    public class HomeInitTests
    {
        [Fact]
        public void ShippedConfigFoldersLoadAsHomeInitReadsThemAndTheRuleTurnsTheLightOn()
        {
            SensorsData.LoadSensorsFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigsSensors"));
            // rules is static, so rules left by earlier tests are removed first.
            RulesMain.rules.Clear();
            RulesMain.LoadRuleFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigsRules"));
            // 16 0A28 is 2600 in hundredths, so Temp is 26.0.
            Receive("07011234160A28");
            // As once the file's interval has passed.
            RulesMain.rules[0].dtLastTime -= RulesMain.rules[0].tsInterval;

            RulesProcess.Process();

            Assert.Equal(26.0, Value("Room", "Temp"));
            Assert.Equal(true, Value("Room", "Light"));
        }
    }
}
