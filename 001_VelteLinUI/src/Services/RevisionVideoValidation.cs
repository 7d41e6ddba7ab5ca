/*
 * Checks a chosen revision video before use: it needs a case-insensitive .mp4 extension and must
 * open with at least one readable byte. Each failure is reported as an InvalidOperationException
 * with a user-facing message.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace VelteLin.UI.Services;

public static class RevisionVideoValidation
{
    public const string LimitHint = "MP4 · Sunucuda 1080p olarak hazırlanır";

    public static async Task ValidateFileAsync(string path)
    {
        if (!string.Equals(System.IO.Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Revizyon için MP4 dosyası seçin.");
        try
        {
            await using var stream = File.OpenRead(path);
            // Reading one byte detects an empty file without loading it; this exception is not
            // matched by the IO filter, so it propagates unchanged.
            if (await stream.ReadAsync(new byte[1]) == 0)
                throw new InvalidOperationException("Seçilen MP4 dosyası boş.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("MP4 dosyası okunamadı. Dosyayı kontrol edip yeniden seçin.", ex);
        }
    }
}
