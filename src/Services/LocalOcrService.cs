using System.IO;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace DravoLor.Services;

/// <summary>
/// Textigenkänning lokalt med Windows inbyggda OCR (Windows.Media.Ocr) — ingen
/// bild lämnar datorn.
/// </summary>
internal static class LocalOcrService
{
    /// <summary>
    /// Returns the recognised lines joined by newlines. A language without an installed OCR pack
    /// gives "" so the caller can retry with another language.
    /// </summary>
    public static async Task<string> RecognizeAsync(byte[] png, string languageTag)
    {
        var lang = new Language(languageTag);
        if (!OcrEngine.IsLanguageSupported(lang)) return "";
        var engine = OcrEngine.TryCreateFromLanguage(lang);
        if (engine is null) return "";

        using var stream = new MemoryStream(png).AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(bitmap);
        return string.Join("\n", result.Lines.Select(l => l.Text));
    }
}
