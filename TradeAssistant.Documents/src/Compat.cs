// net48 shim for the Rune API that Polyfill does not supply; callers keep their code as written.
namespace System.Text
{
    internal readonly struct Rune(int value)
    {
        public override string ToString() => char.ConvertFromUtf32(value);
    }

    internal static class RuneExtensions
    {
        /// <summary>A surrogate pair is one rune; a lone surrogate becomes U+FFFD, as on newer .NET.</summary>
        public static IEnumerable<Rune> EnumerateRunes(this string s)
        {
            for (int i = 0; i < s.Length; i++)
                yield return new(char.IsSurrogatePair(s, i) ? char.ConvertToUtf32(s[i], s[++i]) : char.IsSurrogate(s[i]) ? 0xFFFD : s[i]);
        }
    }
}
