using System.IO;

using PdfSharp.Fonts;

namespace TradeAssistant.Documents;

/// <summary>Resolves fonts for document PDF rendering.</summary>
public sealed class DocumentFontResolver : IFontResolver
{
    /// <summary>Resolves any requested typeface to the embedded CJK font.</summary>
    /// <param name="familyName">Requested font family.</param>
    /// <param name="bold">Whether bold is requested.</param>
    /// <param name="italic">Whether italic is requested.</param>
    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // Every family maps to the same face name, so GetFont receives this name for all requests;
        // bold and italic are only passed through, and PDFsharp may simulate them.
        return new FontResolverInfo("DocumentCJK", bold, italic);
    }

    /// <summary>Gets embedded font bytes.</summary>
    /// <param name="faceName">Font face name.</param>
    public byte[] GetFont(string faceName)
    {
        using Stream stream = typeof(DocumentFontResolver).Assembly.GetManifestResourceStream("TradeAssistant.Documents.Fonts.NotoSansSC.ttf")!;
        // The resource stream is copied into memory because GetFont must return the whole font as
        // a byte array.
        using var output = new MemoryStream();
        stream.CopyTo(output);
        return output.ToArray();
    }
}
