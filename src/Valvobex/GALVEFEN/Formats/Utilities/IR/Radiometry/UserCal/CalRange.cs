/*
 * Holds one calibration range, a span of raw counts paired with a span of temperatures, given to
 * the constructor as counts min and max, then temperature min and max.
 */
namespace Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal
{
    public class CalRange
    {
        public double MinCounts;
        public double MaxCounts;
        public double MinTemperature;
        public double MaxTemperature;

        public CalRange(double cmin, double cmax, double tmin, double tmax)
        {
            MinCounts = cmin;
            MaxCounts = cmax;
            MinTemperature = tmin;
            MaxTemperature = tmax;
        }
    }
}
