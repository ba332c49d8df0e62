using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SkiaSharp;
using Tordavan.Core.Abstractions;
using Tordavan.Core.Grouping;
using Tordavan.Core.Imaging;
using Tordavan.Core.Metadata;
using Tordavan.Core.Model;
using Tordavan.Core.Pipeline;
using Tordavan.Core.Scanning;
using Tordavan.Core.Settings;
using Tordavan.Core.Storage;
using Xunit;

namespace Tordavan.Tests;

/// <summary>Scanning and analysing a folder: the pipeline as LibraryService runs it, and the rules beneath.</summary>
public sealed class AnalysisTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tordavan-analysis-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string At(string name) => Path.Combine(_dir, name);

    /// <summary>A gradient with shapes, so the perceptual hash has structure to read.</summary>
    private static SKBitmap Picture(int width, int height, bool other)
    {
        var bitmap = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        using var paint = new SKPaint { IsAntialias = true };
        SKColor[] colors = other ? [SKColors.Navy, SKColors.Orange] : [SKColors.White, SKColors.DarkGreen];
        paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(other ? 0 : width, height), colors, SKShaderTileMode.Clamp);
        canvas.DrawRect(0, 0, width, height, paint);
        paint.Shader = null;
        float s = width / 640f;
        paint.Color = other ? SKColors.Yellow : SKColors.Red;
        canvas.DrawCircle((other ? 470 : 200) * s, (other ? 330 : 180) * s, 90 * s, paint);
        paint.Color = SKColors.Black;
        canvas.DrawRect((other ? 40 : 380) * s, (other ? 40 : 250) * s, 180 * s, 150 * s, paint);
        return bitmap;
    }

    private static byte[] Encode(SKBitmap bitmap, SKEncodedImageFormat format, int quality = 90)
        => bitmap.Encode(format, quality).ToArray();

    private sealed class LastProgress : IProgress<AnalysisProgress>
    {
        public AnalysisProgress? Value { get; private set; }
        public void Report(AnalysisProgress value) => Value = value;
    }

    /// <summary>The options LibraryService.AnalyzeAsync builds.</summary>
    private static async Task<(AnalysisProgress Last, AnalysisPipeline Pipeline)> Analyze(TordavanDatabase db, params string[] roots)
    {
        var settings = new AppSettings();
        var options = new PipelineOptions
        {
            Scan = new ScanOptions { Roots = roots, ExcludedPaths = [settings.QuarantineRoot] },
            TargetStage = AnalysisStage.Signature,
            Workers = Math.Clamp(settings.MaxWorkers, 1, AppSettings.AvailableCores),
            EyesClosedAbove = settings.EyesClosedAbove,
            IgnoreCoveredEyes = settings.IgnoreCoveredEyes,
            Grouping = settings.ToGroupingOptions(),
            DetectSubjects = false,
        };
        var pipeline = new AnalysisPipeline(db, options);
        var progress = new LastProgress();
        await pipeline.RunAsync(progress, default);
        return (progress.Value!, pipeline);
    }

    [Fact]
    public async Task AnalysingAFolderStoresThePicturesGroupsTheCopiesAndFollowsChanges()
    {
        string photos = At("photos");
        string P(string name) => Path.Combine(photos, name);
        Directory.CreateDirectory(photos);
        using (var original = Picture(640, 480, other: false))
        {
            byte[] jpeg = Encode(original, SKEncodedImageFormat.Jpeg);
            File.WriteAllBytes(P("beach.jpg"), jpeg);
            Directory.CreateDirectory(P("sub"));
            File.WriteAllBytes(P("sub/beach - copy.jpg"), jpeg);
            using var decoded = SKBitmap.Decode(jpeg);
            using var small = decoded.Resize(new SKImageInfo(320, 240), SKFilterQuality.High);
            File.WriteAllBytes(P("beach-small.jpg"), Encode(small, SKEncodedImageFormat.Jpeg, 70));
        }
        using (var other = Picture(400, 300, other: true))
            File.WriteAllBytes(P("forest.png"), Encode(other, SKEncodedImageFormat.Png));
        File.WriteAllText(P("notes.jpg"), "not a picture, only text that carries a photo's name");

        using var db = TordavanDatabase.Open(At("lib.db"));
        var (first, pipeline) = await Analyze(db, photos);
        Assert.Equal(5, pipeline.Enumerated);
        Assert.Equal(4, first.SignatureDone);

        var media = new MediaRepository(db);
        var files = media.LoadAll(AnalysisStage.Metadata).ToDictionary(f => Path.GetRelativePath(photos, f.Path));
        Assert.Equal(new[] { "beach-small.jpg", "beach.jpg", "forest.png", Path.Combine("sub", "beach - copy.jpg") }, files.Keys.Order());
        foreach (var (name, file) in files)
        {
            Assert.Equal(new FileInfo(file.Path).Length, file.SizeBytes);
            Assert.Equal(SHA256.HashData(File.ReadAllBytes(file.Path)), file.Sha256);
            Assert.NotNull(file.PHash);
            Assert.Equal(AnalysisStage.Signature, file.Stage);
            Assert.True(file.Has(MediaFlags.NoExif));
        }
        Assert.Equal((MediaFormat.Jpeg, 640, 480), (files["beach.jpg"].Format, files["beach.jpg"].Width, files["beach.jpg"].Height));
        Assert.Equal((320, 240), (files["beach-small.jpg"].Width, files["beach-small.jpg"].Height));
        Assert.Equal((MediaFormat.Png, 400, 300), (files["forest.png"].Format, files["forest.png"].Width, files["forest.png"].Height));

        var skipped = Assert.Single(ScanReportStore.Load(db).Skips);
        Assert.Equal((SkipReason.NotAnImage, 1), (skipped.Reason, skipped.Count));
        Assert.Equal(new[] { P("notes.jpg") }, skipped.Examples);

        var groups = new GroupRepository(db).LoadAll(files.Values.ToDictionary(f => f.Id)).OrderBy(g => g.Kind).ToList();
        Assert.Equal(new[] { GroupKind.ExactDuplicate, GroupKind.VisualDuplicate }, groups.Select(g => g.Kind));
        var exact = groups[0];
        Assert.Equal(new[] { files["beach.jpg"].Id, files[Path.Combine("sub", "beach - copy.jpg")].Id }.Order(), exact.Members.Select(m => m.Id).Order());
        Assert.Equal(files["beach.jpg"].Id, exact.KeeperId);
        // The exact group's keeper stands for its content among the pictures that look alike.
        var visual = groups[1];
        Assert.Equal(new[] { files["beach-small.jpg"].Id, files["beach.jpg"].Id }.Order(), visual.Members.Select(m => m.Id).Order());
        foreach (var group in groups)
            Assert.Equal(SelectionPolicy.ChooseKeeper(group.Kind, group.Members).Id, group.KeeperId);
        Assert.Equal(files["beach.jpg"].Id, visual.KeeperId);

        // A second run reads nothing again.
        var (second, _) = await Analyze(db, photos);
        Assert.Equal((4, 0), (second.Skipped, second.MetadataDone));
        Assert.Equal(files.Values.Select(f => f.Id).Order(), media.LoadAll(AnalysisStage.Metadata).Select(f => f.Id).Order());

        File.Delete(P("forest.png"));
        await Analyze(db, photos);
        Assert.DoesNotContain(media.LoadAll(AnalysisStage.Metadata), f => f.Path == P("forest.png"));
        Assert.Equal(2, new GroupRepository(db).LoadAll(media.LoadAll(AnalysisStage.Metadata).ToDictionary(f => f.Id)).Count);

        // While a root cannot be reached nothing is swept: its files may only be offline.
        File.Delete(P("beach-small.jpg"));
        var (_, offline) = await Analyze(db, photos, At("unplugged"));
        Assert.Equal(new[] { At("unplugged") }, offline.UnreachableRoots);
        Assert.Contains(media.LoadAll(AnalysisStage.Metadata), f => f.Path == P("beach-small.jpg"));
    }

    [Fact]
    public void PerceptualHashIsNearForAReencodedSmallerCopyAndFarForAnotherPicture()
    {
        using var picture = Picture(640, 480, other: false);
        using var copy = SKBitmap.Decode(Encode(picture.Resize(new SKImageInfo(200, 150), SKFilterQuality.Medium), SKEncodedImageFormat.Jpeg, 50));
        using var other = Picture(640, 480, other: true);
        ulong Hash(SKBitmap b) => PerceptualHash.Compute(GrayOps.ToGray(b), b.Width, b.Height);

        Assert.InRange(PerceptualHash.Distance(Hash(picture), Hash(copy)), 0, new GroupingOptions().VisualThreshold);
        Assert.InRange(PerceptualHash.Distance(Hash(picture), Hash(other)), 20, 64);
    }

    [Fact]
    public void ExifDateOrientationCameraAndApertureAreReadFromAJpegApp1SegmentAndBackfilled()
    {
        using var picture = Picture(64, 48, other: false);
        byte[] jpeg = Encode(picture, SKEncodedImageFormat.Jpeg);
        File.WriteAllBytes(At("exif.jpg"), [.. jpeg[..2], .. ExifApp1("Canon", 6, "2021:07:04 15:30:12"), .. jpeg[2..]]);

        var exif = ExifReader.Read(At("exif.jpg"));
        Assert.True(exif.HasExif);
        Assert.Equal(new DateTime(2021, 7, 4, 15, 30, 12), exif.TakenAt);
        Assert.Equal((6, "Canon", (double?)2.8), (exif.Orientation, exif.CameraMake, exif.Shot.Aperture));
        Assert.Equal((0, 0), (exif.Width, exif.Height));
        // Still a picture to the decoder, turned upright by the orientation.
        var gray = new SkiaImageDecoder().DecodeGray(At("exif.jpg"), 512, 1, exif.Orientation, false);
        Assert.Equal((48, 64), (gray!.Width, gray.Height));

        File.WriteAllBytes(At("plain.jpg"), jpeg);
        Assert.False(ExifReader.Read(At("plain.jpg")).HasExif);

        // A row stored before the shot values were read gets them from the backfill.
        using (var db = TordavanDatabase.Open(At("lib.db")))
            new MediaRepository(db).UpsertBatch([new MediaFile { Path = At("exif.jpg"), Format = MediaFormat.Jpeg, Stage = AnalysisStage.Metadata }], 1);
        Assert.Equal(1, ShotDataBackfill.Run(At("lib.db"), null, default));
        using (var db = TordavanDatabase.Open(At("lib.db")))
        {
            var row = Assert.Single(new MediaRepository(db).LoadAll(AnalysisStage.None));
            Assert.Equal((true, exif.TakenAt, "Canon", (double?)2.8), (row.ShotDataRead, row.TakenAt, row.CameraMake, row.Shot.Aperture));
        }
    }

    /// <summary>APP1 "Exif" with IFD0 (Make, Orientation, Exif pointer) and an Exif IFD (DateTimeOriginal, FNumber).</summary>
    private static byte[] ExifApp1(string make, int orientation, string taken)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Entry(ushort tag, ushort type, uint count, uint value)
        {
            w.Write(tag); w.Write(type); w.Write(count);
            if (type == 3) { w.Write((ushort)value); w.Write((ushort)0); } else w.Write(value);
        }
        w.Write("II"u8); w.Write((ushort)42); w.Write(8u);
        uint makeAt = 8 + 2 + 3 * 12 + 4, exifAt = makeAt + (uint)make.Length + 1, dateAt = exifAt + 2 + 2 * 12 + 4;
        w.Write((ushort)3);
        Entry(0x010F, 2, (uint)make.Length + 1, makeAt);
        Entry(0x0112, 3, 1, (uint)orientation);
        Entry(0x8769, 4, 1, exifAt);
        w.Write(0u);
        w.Write(Encoding.ASCII.GetBytes(make + "\0"));
        w.Write((ushort)2);
        Entry(0x9003, 2, 20, dateAt);
        Entry(0x829D, 5, 1, dateAt + 20);
        w.Write(0u);
        w.Write(Encoding.ASCII.GetBytes(taken + "\0"));
        w.Write(28u); w.Write(10u);
        byte[] tiff = ms.ToArray();
        int length = 2 + 6 + tiff.Length;
        return [0xFF, 0xE1, (byte)(length >> 8), (byte)length, .. "Exif\0\0"u8, .. tiff];
    }

    [Fact]
    public void TargaAndPhotoshopFilesAreMeasuredAndDecodedByTheirOwnReaders()
    {
        // TGA, 3×2, uncompressed 24-bit, rows stored bottom-up: the stored first row is the picture's last.
        byte[] tga = new byte[18 + 3 * 2 * 3];
        tga[2] = 2; tga[12] = 3; tga[14] = 2; tga[16] = 24;
        for (int i = 18; i < 18 + 9; i++) tga[i] = 255; // bottom row white, top row black
        File.WriteAllBytes(At("pic.tga"), tga);

        // PSD, 4×2 RGB, 8 bit, raw planes: red everywhere.
        var psd = new List<byte>();
        psd.AddRange("8BPS"u8.ToArray());
        psd.AddRange(new byte[] { 0, 1, 0, 0, 0, 0, 0, 0, 0, 3, 0, 0, 0, 2, 0, 0, 0, 4, 0, 8, 0, 3 });
        psd.AddRange(new byte[12 + 2]);
        psd.AddRange(Enumerable.Repeat((byte)255, 8).Concat(new byte[16]));
        File.WriteAllBytes(At("pic.psd"), psd.ToArray());

        var decoder = new SkiaImageDecoder();
        Assert.Equal((MediaFormat.Tga, MediaFormat.Psd), (FormatDetector.Detect(At("pic.tga")), FormatDetector.Detect(At("pic.psd"))));
        Assert.Equal(new ImageDimensions(3, 2), decoder.ReadDimensions(At("pic.tga")));
        Assert.Equal(new ImageDimensions(4, 2), decoder.ReadDimensions(At("pic.psd")));

        var targa = decoder.DecodeGray(At("pic.tga"), 512, 1, 1, false)!;
        Assert.Equal(((byte)0, (byte)255), (targa[0, 0], targa[0, 1]));
        var photoshop = decoder.DecodeGray(At("pic.psd"), 512, 1, 1, false)!;
        Assert.Equal((4, 2, GrayOps.Luma(255, 0, 0)), (photoshop.Width, photoshop.Height, photoshop[3, 1]));

        // TGA 1×1 with a one-entry colour map (blue): a truecolor pixel (red) ignores the map; a 20-bit map reads as 3-byte entries.
        byte[] mapped = [0, 1, 2, 0, 0, 1, 0, 24, 0, 0, 0, 0, 1, 0, 1, 0, 24, 0x20, 255, 0, 0, 0, 0, 255];
        using (var truecolor = TargaReader.Decode(mapped, 0)!) Assert.Equal(SKColors.Red, truecolor.GetPixel(0, 0));
        mapped[2] = 1; mapped[7] = 20; mapped[16] = 8;
        using (var indexed = TargaReader.Decode(mapped, 0)!) Assert.Equal(SKColors.Blue, indexed.GetPixel(0, 0));

        // PSB 1×1 greyscale, PackBits, with a row length near the 32-bit limit: refused, not sliced.
        byte[] psb = [.. "8BPS"u8, 0, 2, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 8, 0, 1, .. new byte[16], 0, 1, 0x7F, 0xFF, 0xFF, 0xF0];
        Assert.Null(PhotoshopReader.Decode(psb, 0));
    }

    [Fact]
    public void EnumeratorLeavesOutExcludedEmptyAndForeignFilesAndNamesAMissingRoot()
    {
        Directory.CreateDirectory(At("root/Quarantine"));
        File.WriteAllBytes(At("root/Quarantine/old.jpg"), [1, 2, 3]);
        File.WriteAllBytes(At("root/keep.jpg"), [1, 2, 3]);
        File.WriteAllBytes(At("root/empty.jpg"), []);
        File.WriteAllText(At("root/readme.txt"), "text");

        var enumerator = new FileEnumerator(new ScanOptions { Roots = [At("root"), At("gone")], ExcludedPaths = [At("root/Quarantine")] });
        var found = Assert.Single(enumerator.Enumerate(default));
        Assert.Equal((At("root/keep.jpg"), 3L), (found.Path, found.SizeBytes));
        Assert.Equal(new[] { At("gone") }, enumerator.UnreachableRoots);
        var report = enumerator.Tally.ToReport([At("root")], 1, DateTime.UtcNow);
        Assert.Equal(new[] { (SkipReason.UninterestingExtension, 1), (SkipReason.ExcludedByUser, 1), (SkipReason.TooSmall, 1) },
            report.Skips.Select(s => (s.Reason, s.Count)));
    }

    [Fact]
    public void BurstsJoinShotsOfOneCameraWhileARawJpegPairAloneIsNoGroup()
    {
        var t0 = new DateTime(2023, 8, 1, 12, 0, 0);
        MediaFile Shot(long id, string name, double seconds, string model = "X100") => new()
        {
            Id = id,
            Path = "/p/" + name,
            Format = name.EndsWith(".cr2") ? MediaFormat.RawCr2 : MediaFormat.Jpeg,
            Stage = AnalysisStage.Metadata,
            TakenAt = t0.AddSeconds(seconds),
            CameraModel = model,
            Sha256 = [(byte)id],
        };
        var files = new[]
        {
            Shot(1, "a.cr2", 0), Shot(2, "a.jpg", 0), Shot(3, "b.jpg", 1.5),
            Shot(4, "c.cr2", 60), Shot(5, "c.jpg", 60), Shot(6, "d.jpg", 1, model: "Phone"),
        };

        var group = Assert.Single(new GroupBuilder(new GroupingOptions()).Build(files).Groups);
        Assert.Equal(GroupKind.Burst, group.Kind);
        Assert.Equal(new long[] { 1, 2, 3 }, group.Members.Select(m => m.Id).Order());
        Assert.Equal(2L, group.PartnerOf(1));
    }
}
