/*
 * Drives Processor.DownloadZipFiles and PruneZipDownloads against the Azurite blob emulator. Each
 * download test builds a new container of zips made in memory, points the service's settings at it
 * and at new folders through TestEnv.Configure, runs the processor, then checks the download
 * folder, the unzip folder, the downloads list and the session summary in Helpers. The settings
 * and list files are shared, so every test configures its own before running.
 */
using System.IO.Compression;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RestoreMD.Tests;

/// <summary>DownloadZipFiles and PruneZipDownloads against Azurite on 127.0.0.1:10000.</summary>
public class DownloadTests
{
    private const string AccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    /// <summary>
    /// Each call makes a container with a random eight-character suffix, so tests never see each
    /// other's blobs, plus an account SAS with all permissions for one hour; the processor gets the
    /// SAS URL and the container name.
    /// </summary>
    private static async Task<(string SasUrl, BlobContainerClient Container)> NewContainer()
    {
        var service = new BlobServiceClient(new Uri("http://127.0.0.1:10000/devstoreaccount1"), new StorageSharedKeyCredential("devstoreaccount1", AccountKey));
        var container = service.GetBlobContainerClient("logs" + Guid.NewGuid().ToString("N")[..8]);
        await container.CreateAsync();
        var sas = service.GenerateAccountSasUri(AccountSasPermissions.All, DateTimeOffset.UtcNow.AddHours(1), AccountSasResourceTypes.All);
        return (sas.ToString(), container);
    }

    /// <summary>
    /// leaveOpen keeps the MemoryStream usable after the archive is disposed, and ToArray must come
    /// after that disposal, which writes the zip's central directory.
    /// </summary>
    private static byte[] Zip(string entryName, string content)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
        {
            writer.Write(content);
        }
        return ms.ToArray();
    }

    [Fact]
    public async Task DownloadZipFiles_DownloadsAndUnzipsNewZips_Once()
    {
        var (sasUrl, container) = await NewContainer();
        // Five blobs: two zips at the top, one under a "daily/" folder, a file that is not a zip,
        // and one already named in the downloads list.
        await container.UploadBlobAsync("LOG_20261201_010000_1.zip", new BinaryData(Zip("LOG_1.trn", new string('a', 200_000))));
        await container.UploadBlobAsync("LOG_20261201_020000_2.zip", new BinaryData(Zip("LOG_2.trn", "second")));
        await container.UploadBlobAsync("daily/LOG_20261201_030000_3.zip", new BinaryData(Zip("LOG_3.trn", "in a folder")));
        await container.UploadBlobAsync("readme.txt", new BinaryData("not a zip"));
        await container.UploadBlobAsync("LOG_20261130_230000_0.zip", new BinaryData(Zip("LOG_0.trn", "old")));

        string zips = TestEnv.NewFolder("zips"), unzipped = TestEnv.NewFolder("unzipped");
        await TestEnv.Configure(new()
        {
            ["ZipDownloadPath"] = zips, ["UnZipPath"] = unzipped, ["ZipFilePrefix"] = "LOG_",
            ["AzureBlobURL"] = sasUrl, ["AzureBlobContainer"] = container.Name
        });
        // The downloads list already names the oldest zip, so it must not be fetched again.
        File.WriteAllText(TestEnv.DownloadsList, "[\"LOG_20261130_230000_0.zip\"]");
        // A leftover local zip that no blob matches; the assertion below shows the run removes it.
        File.WriteAllText(Path.Combine(zips, "LOG_20261129_000000_9.zip"), "partial download");

        await Processor.DownloadZipFiles();

        // The zip from "daily/" is saved under its bare file name, readme.txt is ignored and the
        // listed zip is not fetched.
        Assert.Equal(new[] { "LOG_20261201_010000_1.zip", "LOG_20261201_020000_2.zip", "LOG_20261201_030000_3.zip" },
            Directory.GetFiles(zips).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal(new[] { "LOG_1.trn", "LOG_2.trn", "LOG_3.trn" }, Directory.GetFiles(unzipped).Select(Path.GetFileName).OrderBy(n => n));
        // The list keeps its earlier entry and gains the three new ones.
        Assert.Equal(new[] { "LOG_20261130_230000_0.zip", "LOG_20261201_010000_1.zip", "LOG_20261201_020000_2.zip", "LOG_20261201_030000_3.zip" },
            JArray.Parse(File.ReadAllText(TestEnv.DownloadsList)).Select(t => (string)t!).OrderBy(n => n));
        var progress = JObject.Parse(File.ReadAllText(TestEnv.ProgressFile));
        Assert.False((bool)progress["IsActive"]!);
        // Three, not four: the zip that was already listed is not counted.
        Assert.Equal(3, Helpers.SessionSummary.FilesDownloaded);
        Assert.False(Helpers.SessionSummary.DownloadIsActive);
        Assert.NotNull(Helpers.SessionSummary.DownloadEndTime);

        // Deleting unzipped files and running again shows that the list, not the unzip folder,
        // decides what is new: nothing is fetched and the counter stays at 3.
        File.Delete(Path.Combine(unzipped, "LOG_1.trn"));
        File.Delete(Path.Combine(unzipped, "LOG_3.trn"));
        await Processor.DownloadZipFiles();
        Assert.False(File.Exists(Path.Combine(unzipped, "LOG_1.trn")));
        Assert.False(File.Exists(Path.Combine(unzipped, "LOG_3.trn")));
        Assert.Equal(3, Helpers.SessionSummary.FilesDownloaded);
    }

    [Fact]
    public async Task DownloadZipFiles_ABlobThatChangedSizeAfterListing_IsDeletedAndFetchedOnTheNextRun()
    {
        var (sasUrl, container) = await NewContainer();
        // 12,000,000 random bytes become 16,000,000 base64 characters that compress poorly, so
        // this download takes long enough for the second blob to be changed mid-run.
        await container.UploadBlobAsync("LOG_20261201_010000_1.zip", new BinaryData(Zip("LOG_1.trn", Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12_000_000)))));
        await container.UploadBlobAsync("LOG_20261201_020000_2.zip", new BinaryData(Zip("LOG_2.trn", "listed")));
        string zips = TestEnv.NewFolder("zips"), unzipped = TestEnv.NewFolder("unzipped");
        await TestEnv.Configure(new()
        {
            ["ZipDownloadPath"] = zips, ["UnZipPath"] = unzipped, ["ZipFilePrefix"] = "LOG_",
            ["AzureBlobURL"] = sasUrl, ["AzureBlobContainer"] = container.Name
        });

        var rewritten = new BinaryData(Zip("LOG_2.trn", "rewritten, longer"));
        // Task.Run lets the test change the second blob while the run is still busy.
        var run = Task.Run(Processor.DownloadZipFiles);
        // the second blob changes once the run has listed it, while it downloads the first
        while (!File.Exists(Path.Combine(zips, "LOG_20261201_010000_1.zip"))) Thread.Yield();
        // The new zip holds a longer entry, so its size no longer matches what the run listed.
        await container.GetBlobClient("LOG_20261201_020000_2.zip").UploadAsync(rewritten, overwrite: true);
        await run;

        // The changed blob is neither unzipped nor listed, so it stays due for the next run.
        Assert.Equal(new[] { "LOG_1.trn" }, Directory.GetFiles(unzipped).Select(Path.GetFileName));
        Assert.Equal(new[] { "LOG_20261201_010000_1.zip" }, JArray.Parse(File.ReadAllText(TestEnv.DownloadsList)).Select(t => (string)t!));

        await Processor.DownloadZipFiles();
        Assert.Equal("rewritten, longer", File.ReadAllText(Path.Combine(unzipped, "LOG_2.trn")));
        // Removes this test's folders, including the large zip and its entry.
        Directory.Delete(unzipped, true);
        Directory.Delete(zips, true);
    }

    [Fact]
    public async Task PruneZipDownloads_RemovesZipsOlderThanTheRetentionWindow()
    {
        string zips = TestEnv.NewFolder("prune");
        // With 21 days of retention, a name dated 22 days back falls outside the window and one
        // dated 20 days back inside it.
        await TestEnv.Configure(new() { ["ZipDownloadPath"] = zips, ["ZipFilePrefix"] = "LOG_", ["DaysToRetainZipFile"] = "21" });
        string old = $"LOG_{DateTime.UtcNow.AddDays(-22):yyyyMMdd}_010000_1.zip";
        string recent = $"LOG_{DateTime.UtcNow.AddDays(-20):yyyyMMdd}_010000_2.zip";
        File.WriteAllText(Path.Combine(zips, old), "x");
        File.WriteAllText(Path.Combine(zips, recent), "y");

        await Processor.PruneZipDownloads();

        Assert.Equal(new[] { recent }, Directory.GetFiles(zips).Select(Path.GetFileName));

        // on a day-first machine too
        File.WriteAllText(Path.Combine(zips, "LOG_20200125_010000_3.zip"), "z");
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The 2020 file is years outside the window and must be pruned under en-GB as well; the
        // finally block puts the old culture back for later tests.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
        try { await Processor.PruneZipDownloads(); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        Assert.Equal(new[] { recent }, Directory.GetFiles(zips).Select(Path.GetFileName));
    }
}
