/*
 * Display formats with unit letters between the fields, and an en-US culture for numbers written
 * with a decimal point.
 */
namespace HomeTech.Global
{
    public class ConstsOthers
    {
        public const string DateTimeFormat = "HH'h'mm'm'ss's ('dd'd'MM'm'yyyy'r)'";
        public const string TimeSpanFormat = "hh'h'mm'm'ss's'";
        public static System.Globalization.CultureInfo CultureInfoUS = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
    }
}
