using System.Text.Json;

namespace CYLAREX.VALRINEX.Hub.Models
{
    /// <summary>
    /// Free-form JSON object (EDL).
    /// </summary>
    public class GenericObject : Dictionary<string, JsonElement>
    {
    }

    public class Size
    {
        public long width { get; set; }
        public long height { get; set; }
    }

    public class FrameSize : Size
    {
    }

    public class Fraction
    {
        public long numerator { get; set; }
        public long denominator { get; set; }
    }

    public class LongFraction : Fraction
    {
        /// <summary>
        /// The same ratio with numerator and denominator divided by their greatest common divisor.
        /// </summary>
        public LongFraction Reduce()
        {
            long a = Math.Abs(numerator), b = Math.Abs(denominator);
            while (b != 0)
            {
                (a, b) = (b, a % b);
            }
            return a == 0 ? new LongFraction { numerator = numerator, denominator = denominator } : new LongFraction { numerator = numerator / a, denominator = denominator / a };
        }
    }

    /// <summary>
    /// A position in frames, with the edit rate it is counted in.
    /// </summary>
    public class Position
    {
        public long pos { get; set; }
        public Fraction? rate { get; set; }
    }

    public class Range
    {
        public Position? inPoint { get; set; }
        public Position? outPoint { get; set; }
    }

    /// <summary>
    /// A time code "HH:MM:SS:FF" (";" before the frames for drop frame).
    /// </summary>
    public class TimeCode
    {
        public string? value { get; set; }
    }
}
