/*
 * Runs due rule files against live sensor data. Process walks each file's rules as a state
 * machine: If, Then and End markers switch the mode, Item rules in If mode are conditions, and
 * Item rules in Then mode are assignments. Each side is text. ProcessSideGet substitutes
 * device.sensor.attribute references, [DateTimeNow] and time literals, DataTable.Compute evaluates
 * arithmetic, ProcessIf compares, and SetValue writes back. Date and time values are seconds
 * counted from one fixed reference moment.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using HomeTech.Sensors;

namespace HomeTech.Rules
{
    public class RulesProcess
    {
        public static void Process()
        {
            DataTable dataTable = new DataTable();
            // The mode and the open flag live outside the file loop, so they carry over from one
            // rule file into the next.
            RuleBase.EnRuleType ifthen = RuleBase.EnRuleType.None;
            bool openProcess = true;

            foreach (RulesFile rulesFile in RulesMain.rules)
            {
                // A file is due once its interval has passed since its last run, e.g. an interval
                // of 10 s with a last run at 12:00:00 skips it until 12:00:10.
                if (rulesFile.dtLastTime + rulesFile.tsInterval > DateTime.Now)
                {
                    continue;
                }
                rulesFile.dtLastTime = DateTime.Now;
                foreach (RuleBase rule in rulesFile.rules)
                {
                    if (rule.RuleType == RuleBase.EnRuleType.If)
                    {
                        ifthen = RuleBase.EnRuleType.If;
                        // Each If reopens processing, so a failed earlier block does not affect
                        // this one.
                        openProcess = true;
                        continue;
                    }
                    if (rule.RuleType == RuleBase.EnRuleType.Then)
                    {
                        ifthen = RuleBase.EnRuleType.Then;
                        continue;
                    }
                    if (rule.RuleType == RuleBase.EnRuleType.End)
                    {
                        ifthen = RuleBase.EnRuleType.End;
                        // After End, Items match neither branch below and are ignored until the
                        // next If.
                        openProcess = false;
                        continue;
                    }
                    if (rule.RuleType == RuleBase.EnRuleType.Item)
                    {
                        RuleItem ruleItem = (RuleItem)rule;
                        HomeSensor.EnDataType dataType;
                        string rightSideStr = ProcessSideGet(ruleItem.RightSide, out dataType);

                        //pokud jeden z prvku je Integer, pocitam jako integer
                        if (dataType == HomeSensor.EnDataType.Integer || dataType == HomeSensor.EnDataType.DateTime)
                        {
                            // Integer and DateTime sides are evaluated as arithmetic, e.g. "20 +
                            // 2" gives "22". The result is printed in the current culture, so a
                            // decimal comma is turned into a point for the en-US parsing in
                            // SetValue.
                            rightSideStr = dataTable.Compute(rightSideStr, "").ToString().Replace(',', '.');
                        }

                        if (ifthen == RuleBase.EnRuleType.If)
                        {
                            if (openProcess)
                            {
                                HomeSensor.EnDataType dataTypeLeft;
                                string leftSideStr = ProcessSideGet(ruleItem.LeftSide, out dataTypeLeft);
                                bool res = ProcessIf(dataTypeLeft, leftSideStr, ruleItem.Operation, rightSideStr);
                                // A false condition closes the block, which skips later conditions
                                // and the Then items, so conditions combine as a logical AND.
                                if (!res) { openProcess = false; }
                            }
                            continue;
                        }
                        if (ifthen == RuleBase.EnRuleType.Then)
                        {
                            if (openProcess)
                            {
                                // Each sensor reference in the left side receives the same
                                // computed value.
                                ProcessSideSet(ruleItem.LeftSide, rightSideStr);
                            }
                            continue;
                        }
                        continue;
                    }
                    if (rule.RuleType == RuleBase.EnRuleType.Cmd)
                    {
                        //pokud nema byt proveden If, Then tak se zpracuje cmd
                        if (openProcess)
                        {
                            // @RULES-END ends only this file's remaining rules, and only while
                            // processing is open. Any other command is passed over.
                            if (((RuleCmd)rule).Cmd == "@RULES-END")
                            {
                                break;
                            }
                            continue;
                        }
                        continue;
                    }
                }
            }
        }

        // 1    - sada
        // 2    - prvek
        // 3    - atribut

        //pokud je v textu nalezen device.sensor.atribut, tak je nahrazeno patricnou hodnotou
        static string ProcessSideGet(string text, out HomeSensor.EnDataType dataType)
        {
            // The reported type is that of the first reference with a known type, unless
            // [DateTimeNow] or a time literal forces DateTime. Process uses this type to decide
            // whether to evaluate arithmetic.
            dataType = HomeSensor.EnDataType.None;
            HomeSensor.EnDataType dataTypeOne = HomeSensor.EnDataType.None;

            Regex regex = new Regex(patternDevice);
            foreach (Match match in regex.Matches(text))
            {
                string toReplace = match.Value;
                string first = match.Groups["First"].Value;
                string second = match.Groups["Second"].Value;
                string third = match.Groups["Third"].Value;
                string value = GetValue(first, second, third, out dataTypeOne);
                // Replace swaps every occurrence, so a repeated reference is handled on its first
                // match. The matches come from the text as it was before replacing.
                text = text.Replace(toReplace, value);
                if (dataType == HomeSensor.EnDataType.None) { dataType = dataTypeOne; }
            }

            //je-li napsano [DateTimeNow], nahrad patricnou hodnotou
            int pos = text.IndexOf("[DateTimeNow]");
            if (pos >= 0)
            {
                // [DateTimeNow] becomes the seconds since the reference moment that SetValue adds
                // back, written with a decimal point.
                text = text.Replace("[DateTimeNow]", (DateTime.Now - new DateTime(2000, 1, 1, 0, 0, 0)).TotalSeconds.ToString(Global.ConstsOthers.CultureInfoUS));
                dataType = HomeSensor.EnDataType.DateTime;
            }

            regex = new Regex(patternTime);
            foreach (Match match in regex.Matches(text))
            {
                string toReplace = match.Value;
                string first = match.Groups["First"].Value;
                string second = match.Groups["Second"].Value;
                string third = match.Groups["Third"].Value;
                // E.g. 1h30m0s becomes 3600 + 1800 + 0 = 5400 seconds.
                int time = (int.Parse(first) * 60 * 60) + (int.Parse(second) * 60) + int.Parse(third);
                text = text.Replace(toReplace, time.ToString(Global.ConstsOthers.CultureInfoUS));
                dataType = HomeSensor.EnDataType.DateTime;
            }

            return text;
        }


        //ziskani nazvu dat
        static string patternDevice = @"(?<First>\w+)[.](?<Second>\w+)[.](?<Third>\w+)";
        /// <summary>
        /// All three parts are required, so 1h30m stays as plain text.
        /// </summary>
        static string patternTime = @"(?<First>\d+)[h](?<Second>\d+)[m](?<Third>\d+)[s]";

        static void ProcessSideSet(string text, string valueStr)
        {
            Regex regex = new Regex(patternDevice);
            foreach (Match match in regex.Matches(text))
            {
                string toReplace = match.Value;
                string first = match.Groups["First"].Value;
                string second = match.Groups["Second"].Value;
                string third = match.Groups["Third"].Value;
                SetValue(first, second, third, valueStr);
            }
        }

        //vraci senzor
        public static HomeSensor GetSensor(string first, string second, string third)
        {
            // Matches the device by the first part and the sensor by the second, with exact names;
            // the third part is not used. Returns null if either is not found.
            HomeDevice dev = SensorsData.devices.Find(item => item.Name == first);
            if (dev == null) { return null; }

            HomeSensor sensor = dev.Sensors.Find(item => item.Name == second);
            if (sensor == null) { return null; }
            return sensor;
        }

        //vraci hodnotu na patricnem miste modulu
        static string GetValue(string first, string second, string third, out HomeSensor.EnDataType dataType)
        {
            dataType = HomeSensor.EnDataType.None;
            HomeSensor sensor = GetSensor(first, second, third);
            // An unresolved reference yields the text "Y.Y.Y" with type None.
            if (sensor == null) { return "Y.Y.Y"; }

            dataType = sensor.DataType;
            return SensorsData.SensorGetData(sensor);
        }

        //prirazeni na patricnym miste modulu
        static void SetValue(string first, string second, string third, string valueStr)
        {
            // The device is kept from this lookup for the GUI refresh at the end.
            HomeDevice dev = SensorsData.devices.Find(item => item.Name == first);
            if (dev == null) { return; }

            HomeSensor sensor = dev.Sensors.Find(item => item.Name == second);
            if (sensor == null) { return; }

            bool valueChanged = false;

            // Only Bool, Integer and DateTime sensors are written. Value is replaced, and a change
            // recorded, only when the converted value differs.
            switch (sensor.DataType)
            {
                case HomeSensor.EnDataType.Bool:
                    // The value text must read true or false, in any letter case.
                    sensor.ValueNew = Convert.ToBoolean(valueStr.ToLower());
                    if ((bool)sensor.ValueNew != (bool)sensor.Value)
                    {
                        sensor.Value = sensor.ValueNew;
                        valueChanged = true;
                    }
                    break;
                case HomeSensor.EnDataType.Integer:
                    sensor.ValueNew = Convert.ToInt32(valueStr);
                    if ((int)sensor.ValueNew != (int)sensor.Value)
                    {
                        sensor.Value = sensor.ValueNew;
                        valueChanged = true;
                    }
                    break;
                case HomeSensor.EnDataType.DateTime:
                    {
                        // The value is seconds after the reference moment, parsed with en-US
                        // rules, e.g. 5400 gives one and a half hours after it.
                        double dVal = double.Parse(valueStr, Global.ConstsOthers.CultureInfoUS);
                        sensor.ValueNew = new DateTime(2000, 1, 1, 0, 0, 0) + TimeSpan.FromSeconds(dVal);
                        if ((DateTime)sensor.ValueNew != (DateTime)sensor.Value)
                        {
                            sensor.Value = sensor.ValueNew;
                            valueChanged = true;
                        }
                    }
                    break;
            }
            // Listeners hear of the change only for sensors flagged OUT.
            if ((sensor.flags.HasFlag(HomeSensor.EnFlags.OUT) && valueChanged) == true)
            {
                sensor.OnNewValue?.Invoke(sensor);
            }

            // The refresh runs for every found sensor, changed or not.
            dev.UpdateTestGUI();
        }

        /// <summary>
        /// Compares by the left side's type. Bytes and Bool compare the text exactly, with = or
        /// &lt;&gt; only. Integer, Double and DateTime evaluate both sides and compare them as
        /// decimals. Any other operator or type, including None, gives false.
        /// </summary>
        static bool ProcessIf(HomeSensor.EnDataType dataType, string left, string oper, string right)
        {
            if (dataType == HomeSensor.EnDataType.Bytes || dataType == HomeSensor.EnDataType.Bool)
            {
                switch (oper)
                {
                    case "=": return left == right;
                    case "<>": return left != right;
                }
            }
            else if (dataType == HomeSensor.EnDataType.Integer || dataType == HomeSensor.EnDataType.Double || dataType == HomeSensor.EnDataType.DateTime)
            {
                DataTable dataTable = new DataTable();
                decimal leftD = default, rightD = default;

                if (dataType == HomeSensor.EnDataType.Integer)
                {
                    // Integer sides are cast straight to int, so both must evaluate to an integer
                    // result.
                    leftD = (int)dataTable.Compute(left, "");
                    rightD = (int)dataTable.Compute(right, "");
                }
                if (dataType == HomeSensor.EnDataType.DateTime || dataType == HomeSensor.EnDataType.Double)
                {
                    leftD = Convert.ToDecimal(dataTable.Compute(left, ""));
                    rightD = Convert.ToDecimal(dataTable.Compute(right, ""));
                }

                switch (oper)
                {
                    case "=": return leftD == rightD;
                    case "<": return leftD < rightD;
                    case ">": return leftD > rightD;
                    case "<>": return leftD != rightD;
                    // Both spellings of the two-character operators are accepted.
                    case "<=": 
                    case "=<": return leftD <= rightD;
                    case ">=": 
                    case "=>": return leftD >= rightD;
                }
            }
            return false;
        }
    }
}
