// Replacement for the Falcon SDK's datapoint types: each turns a value text into the KNX bytes of its
// datapoint type (big-endian). Numbers are read in the invariant culture, parts of a composite value are
// separated by commas. A text that does not fit throws FormatException, OverflowException or ArgumentException.
using System;
using System.Globalization;
using System.Text;

namespace Knx.Falcon.ApplicationData.DatapointTypes
{
    public abstract class DptBase
    {
        public abstract GroupValue ToGroupValue(string value);

        public override string ToString() => GetType().Name;

        protected static long Integer(string text, long min, long max)
        {
            long value = long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (value < min || value > max) throw new OverflowException("Value " + value + " outside " + min + ".." + max);
            return value;
        }

        protected static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        protected static int Bit(string text)
        {
            switch (text.Trim().ToLowerInvariant())
            {
                case "0": case "false": return 0;
                case "1": case "true": return 1;
                default: throw new FormatException("Not a bit: " + text);
            }
        }

        protected static string[] Parts(string text, int count)
        {
            string[] parts = text.Split(',');
            if (parts.Length != count) throw new FormatException("Expected " + count + " comma-separated parts: " + text);
            return parts;
        }

        protected static byte[] BigEndian(long value, int length)
        {
            byte[] bytes = new byte[length];
            for (int i = length - 1; i >= 0; i--, value >>= 8) bytes[i] = (byte)value;
            return bytes;
        }

        /// <summary>A value of which units make steps raw steps, rounded to the raw integer.</summary>
        protected static long Scaled(string text, double steps, double units, long min, long max)
        {
            double raw = Math.Round(Number(text) * steps / units, MidpointRounding.AwayFromZero);
            if (double.IsNaN(raw) || raw < min || raw > max) throw new OverflowException("Value " + text + " out of range");
            return (long)raw;
        }

        protected static byte[] Latin1(string text)
        {
            foreach (char c in text) if (c > 0xFF) throw new ArgumentException("Not a Latin-1 character: " + c);
            return Encoding.Latin1.GetBytes(text);
        }

        /// <summary>A text of at most maxLength bytes followed by a zero byte.</summary>
        protected static byte[] ZeroTerminated(byte[] text, int maxLength)
        {
            if (text.Length > maxLength || Array.IndexOf(text, (byte)0) >= 0) throw new ArgumentException("Text too long or containing a zero byte");
            byte[] bytes = new byte[text.Length + 1];
            text.CopyTo(bytes, 0);
            return bytes;
        }

        protected static TimeSpan Time(string text) => TimeSpan.ParseExact(text.Trim(), @"hh\:mm\:ss", CultureInfo.InvariantCulture);

        protected static DateTime Date(string text) => DateTime.ParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>1 bit: "0"/"1" or "false"/"true".</summary>
    public class Dpt1 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue((byte)Bit(value), 1);
    }

    /// <summary>2 bits "control,value".</summary>
    public class Dpt2 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            string[] p = Parts(value, 2);
            return new GroupValue((byte)(Bit(p[0]) << 1 | Bit(p[1])), 2);
        }
    }

    /// <summary>4 bits "control,stepcode": control 0 = decrease/up, 1 = increase/down; step code 0..7.</summary>
    public class Dpt3 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            string[] p = Parts(value, 2);
            return new GroupValue((byte)(Bit(p[0]) << 3 | (int)Integer(p[1], 0, 7)), 4);
        }
    }

    /// <summary>One character (Latin-1, which includes ASCII).</summary>
    public class Dpt4 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            if (value == null || value.Length != 1) throw new FormatException("Not one character: " + value);
            return new GroupValue(Latin1(value));
        }
    }

    /// <summary>Unsigned 8 bit 0..255.</summary>
    public class Dpt5 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Integer(value, 0, 255), 1));
    }

    /// <summary>
    /// Unsigned 8 bit scaled: the factor is the resolution of one step, rounded to one decimal for the
    /// fractional ones. A whole factor is exact (1: 0..255 -> 0..255); a fractional one stands for the
    /// range 255 * factor rounded to tens (0.4: 0..100 % -> 0..255, 1.4: 0..360 degrees -> 0..255).
    /// </summary>
    public class Dpt5Scaled : DptBase
    {
        private readonly double range;

        public Dpt5Scaled(float factor)
        {
            double f = Math.Round(factor, 3);
            range = f == Math.Floor(f) ? 255 * f : Math.Round(255 * f / 10) * 10;
        }

        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Scaled(value, 255, range, 0, 255), 1));

        public override string ToString() => "Dpt5Scaled(0.." + range + ")";
    }

    /// <summary>Signed 8 bit -128..127.</summary>
    public class Dpt6 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Integer(value, -128, 127), 1));
    }

    /// <summary>Unsigned 16 bit 0..65535.</summary>
    public class Dpt7 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Integer(value, 0, 65535), 2));
    }

    /// <summary>Unsigned 16 bit time period: the value in milliseconds divided by the resolution in milliseconds.</summary>
    public class Dpt7TimePeriod : DptBase
    {
        private readonly int milliseconds;

        public Dpt7TimePeriod(int milliseconds) { this.milliseconds = milliseconds; }

        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Scaled(value, 1, milliseconds, 0, 65535), 2));

        public override string ToString() => "Dpt7TimePeriod(" + milliseconds + " ms)";
    }

    /// <summary>Signed 16 bit -32768..32767.</summary>
    public class Dpt8 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Integer(value, -32768, 32767), 2));
    }

    /// <summary>Signed 16 bit time difference: the value in milliseconds divided by the resolution in milliseconds.</summary>
    public class Dpt8TimeDifference : DptBase
    {
        private readonly int milliseconds;

        public Dpt8TimeDifference(int milliseconds) { this.milliseconds = milliseconds; }

        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Scaled(value, 1, milliseconds, -32768, 32767), 2));

        public override string ToString() => "Dpt8TimeDifference(" + milliseconds + " ms)";
    }

    /// <summary>2-byte KNX float: 0.01 * M * 2^E, M 12 bit two's complement (sign bit 15), E 4 bit; -671088.64..670433.28.</summary>
    public class Dpt9 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            double number = Number(value);
            if (double.IsNaN(number) || number < -671088.64 || number > 670760.96) throw new OverflowException("Value out of range: " + value);
            long mantissa = (long)Math.Round(number * 100, MidpointRounding.AwayFromZero);
            int exponent = 0;
            while (mantissa < -2048 || mantissa > 2047)
            {
                mantissa = (long)Math.Round(number * 100 / (1 << ++exponent), MidpointRounding.AwayFromZero);
            }
            int raw = (mantissa < 0 ? 0x8000 : 0) | exponent << 11 | (int)(mantissa & 0x7FF);
            if (raw == 0x7FFF) throw new OverflowException("Value out of range: " + value); // 7FFF means invalid data
            return new GroupValue(BigEndian(raw, 2));
        }
    }

    /// <summary>Time of day "hh:mm:ss" or "day,hh:mm:ss" (day 0 = no day, 1 = Monday .. 7 = Sunday).</summary>
    public class Dpt10 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            string[] p = value.Split(',');
            if (p.Length > 2) throw new FormatException("Not a time of day: " + value);
            long day = p.Length == 2 ? Integer(p[0], 0, 7) : 0;
            TimeSpan time = Time(p[^1]);
            return new GroupValue(new[] { (byte)(day << 5 | (long)time.Hours), (byte)time.Minutes, (byte)time.Seconds });
        }
    }

    /// <summary>Date "yyyy-MM-dd", years 1990..2089.</summary>
    public class Dpt11 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            DateTime date = Date(value);
            if (date.Year < 1990 || date.Year > 2089) throw new OverflowException("Year outside 1990..2089: " + value);
            return new GroupValue(new[] { (byte)date.Day, (byte)date.Month, (byte)(date.Year % 100) });
        }
    }

    /// <summary>Unsigned 32 bit.</summary>
    public class Dpt12 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Integer(value, 0, uint.MaxValue), 4));
    }

    /// <summary>Signed 32 bit.</summary>
    public class Dpt13 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Integer(value, int.MinValue, int.MaxValue), 4));
    }

    /// <summary>IEEE 754 float 32 bit.</summary>
    public class Dpt14 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            float number = float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (float.IsInfinity(number)) throw new OverflowException("Value out of range: " + value);
            return new GroupValue(BigEndian(BitConverter.SingleToInt32Bits(number), 4));
        }
    }

    /// <summary>String of 14 Latin-1 characters, padded with zero bytes.</summary>
    public class Dpt16 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            byte[] text = Latin1(value);
            if (text.Length > 14) throw new ArgumentException("More than 14 characters: " + value);
            byte[] bytes = new byte[14];
            text.CopyTo(bytes, 0);
            return new GroupValue(bytes);
        }
    }

    /// <summary>Scene number 0..63.</summary>
    public class Dpt17 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Integer(value, 0, 63), 1));
    }

    /// <summary>Scene control "learn,scene": learn 0 = activate, 1 = learn; scene 0..63.</summary>
    public class Dpt18 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            string[] p = Parts(value, 2);
            return new GroupValue(new[] { (byte)(Bit(p[0]) << 7 | (int)Integer(p[1], 0, 63)) });
        }
    }

    /// <summary>Date and time "yyyy-MM-dd hh:mm:ss", years 1900..2155; day of week from the date, flags all 0.</summary>
    public class Dpt19 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            string[] p = value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != 2) throw new FormatException("Not a date and time: " + value);
            DateTime date = Date(p[0]);
            TimeSpan time = Time(p[1]);
            if (date.Year < 1900 || date.Year > 2155) throw new OverflowException("Year outside 1900..2155: " + value);
            int dayOfWeek = date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek;
            return new GroupValue(new[]
            {
                (byte)(date.Year - 1900), (byte)date.Month, (byte)date.Day,
                (byte)(dayOfWeek << 5 | time.Hours), (byte)time.Minutes, (byte)time.Seconds, (byte)0, (byte)0
            });
        }
    }

    /// <summary>8-bit enumeration 0..255.</summary>
    public class Dpt20 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Integer(value, 0, 255), 1));
    }

    /// <summary>8-bit set, as its number 0..255.</summary>
    public class Dpt21 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Integer(value, 0, 255), 1));
    }

    /// <summary>16-bit set, as its number 0..65535.</summary>
    public class Dpt22 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Integer(value, 0, 65535), 2));
    }

    /// <summary>Variable Latin-1 string, zero terminated, at most maxLength characters.</summary>
    public class Dpt24 : DptBase
    {
        private readonly int maxLength;

        public Dpt24(int maxLength) { this.maxLength = maxLength; }

        public override GroupValue ToGroupValue(string value) => new GroupValue(ZeroTerminated(Latin1(value), maxLength));
    }

    /// <summary>Scene info "active,scene": active 1 = scene active (inactive bit 6 clear); scene 0..63.</summary>
    public class Dpt26 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            string[] p = Parts(value, 2);
            return new GroupValue(new[] { (byte)((1 - Bit(p[0])) << 6 | (int)Integer(p[1], 0, 63)) });
        }
    }

    /// <summary>Variable UTF-8 string, zero terminated, at most maxLength bytes.</summary>
    public class Dpt28 : DptBase
    {
        private readonly int maxLength;

        public Dpt28(int maxLength) { this.maxLength = maxLength; }

        public override GroupValue ToGroupValue(string value) => new GroupValue(ZeroTerminated(Encoding.UTF8.GetBytes(value), maxLength));
    }

    /// <summary>Signed 64 bit.</summary>
    public class Dpt29 : DptBase
    {
        public override GroupValue ToGroupValue(string value) => new GroupValue(BigEndian(Integer(value, long.MinValue, long.MaxValue), 8));
    }

    /// <summary>RGB "r,g,b", each 0..255.</summary>
    public class Dpt232 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            string[] p = Parts(value, 3);
            return new GroupValue(new[] { (byte)Integer(p[0], 0, 255), (byte)Integer(p[1], 0, 255), (byte)Integer(p[2], 0, 255) });
        }
    }

    /// <summary>Language code of two ASCII letters (ISO 639-1), sent in lower case.</summary>
    public class Dpt234 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            string code = value.Trim().ToLowerInvariant();
            if (code.Length != 2 || code[0] < 'a' || code[0] > 'z' || code[1] < 'a' || code[1] > 'z') throw new FormatException("Not a language code: " + value);
            return new GroupValue(Encoding.ASCII.GetBytes(code));
        }
    }

    /// <summary>RGBW "r,g,b,w", each 0..255: R G B W, a reserved zero byte, the mask with all four valid (0x0F).</summary>
    public class Dpt251 : DptBase
    {
        public override GroupValue ToGroupValue(string value)
        {
            string[] p = Parts(value, 4);
            return new GroupValue(new[]
            {
                (byte)Integer(p[0], 0, 255), (byte)Integer(p[1], 0, 255), (byte)Integer(p[2], 0, 255), (byte)Integer(p[3], 0, 255), (byte)0, (byte)0x0F
            });
        }
    }
}
