// net48 shims for the newer .NET APIs that Polyfill does not supply; callers keep their code as written.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System
{
    /// <summary>
    /// A day count from DateTime's origin, so default (DayNumber 0) is 0001-01-01 and doubles as
    /// MinValue; the converter keeps the JSON form as "yyyy-MM-dd".
    /// </summary>
    [JsonConverter(typeof(DateOnlyJsonConverter))]
    public readonly record struct DateOnly(int DayNumber) : IComparable<DateOnly>, IComparable
    {
        public DateOnly(int year, int month, int day) : this(FromDateTime(new DateTime(year, month, day)).DayNumber) { }
        public static DateOnly MinValue => default;
        /// <summary>
        /// d.Date drops the time of day, and dividing by TicksPerDay yields whole days;
        /// DateTime.Kind is not kept.
        /// </summary>
        public static DateOnly FromDateTime(DateTime d) => new((int)(d.Date.Ticks / TimeSpan.TicksPerDay));
        /// <summary>
        /// The reverse of FromDateTime: days times TicksPerDay, plus the time's ticks.
        /// </summary>
        public DateTime ToDateTime(TimeOnly time) => new(DayNumber * TimeSpan.TicksPerDay + time.Ticks);
        public DateOnly AddDays(int days) => new(DayNumber + days);
        public static DateOnly Parse(string s, IFormatProvider? provider = null) => FromDateTime(DateTime.Parse(s, provider ?? CultureInfo.CurrentCulture, DateTimeStyles.None));
        public static bool TryParse(string? s, out DateOnly d) => TryParse(s, CultureInfo.CurrentCulture, out d);
        /// <summary>
        /// Unlike Parse, which just drops any time, a string whose time of day is not midnight
        /// fails here and leaves d at default.
        /// </summary>
        public static bool TryParse(string? s, IFormatProvider? provider, out DateOnly d) { var ok = DateTime.TryParse(s, provider, DateTimeStyles.None, out var v) && v.TimeOfDay == TimeSpan.Zero; d = ok ? FromDateTime(v) : default; return ok; }
        public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly d) { var ok = DateTime.TryParseExact(s, format, provider, style, out var v); d = ok ? FromDateTime(v) : default; return ok; }
        public int CompareTo(DateOnly other) => DayNumber.CompareTo(other.DayNumber);
        /// <summary>
        /// Any other object, null included, sorts before this value.
        /// </summary>
        public int CompareTo(object? obj) => obj is DateOnly d ? CompareTo(d) : 1;
        public static bool operator <(DateOnly a, DateOnly b) => a.DayNumber < b.DayNumber;
        public static bool operator >(DateOnly a, DateOnly b) => a.DayNumber > b.DayNumber;
        public static bool operator <=(DateOnly a, DateOnly b) => a.DayNumber <= b.DayNumber;
        public static bool operator >=(DateOnly a, DateOnly b) => a.DayNumber >= b.DayNumber;
        public override string ToString() => ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        /// <summary>
        /// Goes through a midnight DateTime; a null format means "yyyy-MM-dd" and a null provider
        /// means the invariant culture.
        /// </summary>
        public string ToString(string? format, IFormatProvider? provider = null) => ToDateTime(TimeOnly.MinValue).ToString(format ?? "yyyy-MM-dd", provider ?? CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Holds just the ticks that DateOnly.ToDateTime adds; MinValue is midnight.
    /// </summary>
    public readonly record struct TimeOnly(long Ticks)
    {
        public static TimeOnly MinValue => default;
    }

    public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
    {
        /// <summary>
        /// Accepts only a string in exactly "yyyy-MM-dd"; any other text makes ParseExact throw
        /// FormatException.
        /// </summary>
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => DateOnly.FromDateTime(DateTime.ParseExact(reader.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
    }

    public static class CompatExtensions
    {
        /// <summary>
        /// Extension blocks add static members to existing types, so calls such as
        /// Rfc2898DeriveBytes.Pbkdf2(...) compile unchanged; this one builds a derive-bytes
        /// instance, takes length bytes and disposes it.
        /// </summary>
        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hash, int length) { using var k = new Rfc2898DeriveBytes(password, salt, iterations, hash); return k.GetBytes(length); }
        }
        extension(ObjectDisposedException)
        {
            // The exception names the instance's runtime type by its full name.
            public static void ThrowIf(bool condition, object instance) { if (condition) throw new ObjectDisposedException(instance.GetType().FullName); }
        }
        extension(decimal)
        {
            public static decimal Abs(decimal value) => Math.Abs(value);
        }
        extension(System.Net.Mail.MailAddress)
        {
            // A null, empty or malformed address makes the constructor throw FormatException or
            // ArgumentException, which becomes false with a null result.
            public static bool TryCreate(string? address, out System.Net.Mail.MailAddress? result) { try { result = new(address!); return true; } catch (Exception e) when (e is FormatException or ArgumentException) { result = null; return false; } }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        /// <summary>
        /// Array slicing such as a[1..3] relies on this; for a 5-element array that range gives
        /// offset 1 and length 2, so a new 2-element copy is returned, and a range outside the
        /// array throws ArgumentOutOfRangeException.
        /// </summary>
        public static T[] GetSubArray<T>(T[] array, Range range) { var (offset, length) = range.GetOffsetAndLength(array.Length); var result = new T[length]; Array.Copy(array, offset, result, 0, length); return result; }
    }
}
