/*
 * Checks SharedFileTypeHelper's classing, size text and labels, and RevisionVideoValidation's
 * checks on a picked revision video. All are static calls on plain values or on small temporary
 * files.
 */
using System.Globalization;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.Tests.UI;

public sealed class FileRuleTests
{
    /// <summary>
    /// The cases show that the MIME type decides when it is present: a .bin with video/mp4 is a
    /// video and a .pdf with image/png is an image. When the MIME type is null, the extension
    /// decides, in any letter case.
    /// </summary>
    [Theory]
    [InlineData("clip.bin", "video/mp4", SharedFileTypeHelper.Video)]
    [InlineData("CLIP.MOV", null, SharedFileTypeHelper.Video)]
    [InlineData("scan.pdf", "image/png", SharedFileTypeHelper.Image)]
    [InlineData("song", "audio/mpeg", SharedFileTypeHelper.Audio)]
    [InlineData("brief", "application/pdf", SharedFileTypeHelper.Pdf)]
    [InlineData("Brief.PDF", null, SharedFileTypeHelper.Pdf)]
    [InlineData("notes.docx", null, SharedFileTypeHelper.Other)]
    public void Shared_files_are_classed_by_type_before_the_pdf_check(string name, string? mime, string expected)
    {
        Assert.Equal(expected, SharedFileTypeHelper.Classify(new AppFile { Id = "f", Name = name, MimeType = mime }));
    }

    [Fact]
    public void Sizes_use_binary_units_up_to_megabytes_and_unknown_types_keep_their_key()
    {
        // The invariant culture makes "1.5 KB" use a dot as its decimal separator. The previous
        // culture is restored in finally so other tests keep their own.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // 2 GiB still reads as 2048 MB, because megabytes are the largest unit used.
            Assert.Equal(["512 B", "1.5 KB", "5 MB", "2048 MB"],
                new long[] { 512, 1536, 5 * 1024 * 1024, 2L * 1024 * 1024 * 1024 }.Select(SharedFileTypeHelper.FormatSize));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal(("Images", "archive"), (SharedFileTypeHelper.Label(SharedFileTypeHelper.Image), SharedFileTypeHelper.Label("archive")));
    }

    [Fact]
    public async Task A_revision_video_must_be_a_readable_non_empty_mp4()
    {
        var folder = Directory.CreateTempSubdirectory("veltelin-rev-").FullName;
        var mov = Path.Combine(folder, "cut.mov");
        var empty = Path.Combine(folder, "empty.mp4");
        var good = Path.Combine(folder, "cut.MP4");
        // The .mov has content, so only its extension fails it. The empty file has the right
        // extension, so only its zero length fails it. cut.MP4 shows that the extension check
        // ignores case.
        File.WriteAllBytes(mov, [1]);
        File.WriteAllBytes(empty, []);
        File.WriteAllBytes(good, [1]);

        Assert.Contains("MP4 dosyası seçin", (await Assert.ThrowsAsync<InvalidOperationException>(() => RevisionVideoValidation.ValidateFileAsync(mov))).Message);
        Assert.Contains("boş", (await Assert.ThrowsAsync<InvalidOperationException>(() => RevisionVideoValidation.ValidateFileAsync(empty))).Message);
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => RevisionVideoValidation.ValidateFileAsync(Path.Combine(folder, "gone.mp4")));
        // A file that does not exist surfaces as the same InvalidOperationException, with the
        // underlying IOException kept as its inner exception.
        Assert.IsAssignableFrom<IOException>(missing.InnerException);
        await RevisionVideoValidation.ValidateFileAsync(good);
    }
}
