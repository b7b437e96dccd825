/*
 * Checks rule files of the form #INTERVAL, then #IF condition #THEN assignments #END blocks, which
 * RulesProcess.Process runs against the sensor values. A condition that holds writes the assigned
 * sensor and calls its OnNewValue, and a false one changes nothing. Files that are not due, or
 * whose names start with !, do not run, and @RULES-END stops the rest of its file. Load gives each
 * test the same starting sensors and a fresh rule list.
 */
using System.Globalization;
using HomeTech.Rules;
using HomeTech.Sensors;
using Xunit;
using static HomeTech.Tests.TestFiles;

namespace HomeTech.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Room holds Count 42 and Temp 26.5 from a value packet; the rule files are loaded anew.
        /// </summary>
        static void Load(params (string Name, string[] Lines)[] files)
        {
            LoadRoomAndHall();
            // 10 2A gives Count 42, and 16 0A5A gives Temp 2650 in hundredths, that is 26.5.
            Receive("08011234102A160A5A");
            // rules is static; without Clear, the rules of earlier tests would also run.
            RulesMain.rules.Clear();
            RulesMain.LoadRuleFiles(Folder(files));
        }

        [Fact]
        public void IfOnADoubleSensorThatHoldsSetsTheBoolAndCallsOnNewValueOfTheOutSensor()
        {
            Load(("Warm.txt", new[] {
                "#INTERVAL 0",
                "#IF", "Room.Temp.Value > 25", "#THEN", "Room.Light.Value = true", "#END",
                "#IF", "Room.Temp.Value = 3", "#THEN", "Hall.Count.Value = 1", "#END" }));
            HomeSensor light = Device("Room").Sensors.Find(item => item.Name == "Light");
            HomeSensor changed = null;
            light.OnNewValue = sensor => changed = sensor;

            // Run where the decimal separator is a comma.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // cs-CZ writes 26.5 as 26,5; the test expects the rules to compare as they would under
            // any other culture.
            CultureInfo.CurrentCulture = new CultureInfo("cs-CZ");
            try
            { RulesProcess.Process(); }
            finally
            { CultureInfo.CurrentCulture = culture; }

            Assert.Equal(true, light.Value);
            Assert.Same(light, changed);
            // Temp = 3 does not hold for 26.5, so Hall's Count keeps its 0.
            Assert.Equal(0, Value("Hall", "Count"));
        }

        [Fact]
        public void IfOnAnIntegerSensorThatHoldsSetsTheComputedValueAndCallsOnNewValueOfAnOutSensor()
        {
            Load(("Count.txt", new[] {
                "#INTERVAL 0",
                "#IF", "Room.Count.Value >= 42", "#THEN", "Hall.Count.Value = Room.Count.Value + 1", "#END" }));
            HomeSensor count = Device("Hall").Sensors[0];
            HomeSensor changed = null;
            // Hall's Count loads as IN; it is made OUT so the test can expect its OnNewValue call.
            count.flags = HomeSensor.EnFlags.OUT;
            count.OnNewValue = sensor => changed = sensor;

            RulesProcess.Process();

            // Room's Count 42 passes >= 42 and gives 42 + 1 = 43.
            Assert.Equal(43, Value("Hall", "Count"));
            Assert.Same(count, changed);
        }

        [Fact]
        public void FileNotDueOrMarkedIsSkippedAndRulesEndStopsItsFile()
        {
            Load(
                ("Late.txt", new[] { "#INTERVAL 3600", "#IF", "Room.Count.Value = 42", "#THEN", "Hall.Count.Value = 1", "#END" }),
                ("!Off.txt", new[] { "#INTERVAL 0", "#IF", "Room.Count.Value = 42", "#THEN", "Hall.Count.Value = 2", "#END" }),
                ("Stop.txt", new[] { "#INTERVAL 0", "#IF", "Room.Count.Value = 42", "#THEN", "Room.Light.Value = true", "@RULES-END", "Hall.Count.Value = 3", "#END" }));

            RulesProcess.Process();

            // !Off.txt is not loaded, so two files remain; Late.txt, just loaded with interval
            // 3600, is not yet due.
            Assert.Equal(2, RulesMain.rules.Count);
            Assert.Equal(true, Value("Room", "Light"));
            // 0 rules out all three assignments to Hall: Late.txt did not run, !Off.txt was
            // skipped and @RULES-END cut Stop.txt before its second line.
            Assert.Equal(0, Value("Hall", "Count"));
        }
    }
}
