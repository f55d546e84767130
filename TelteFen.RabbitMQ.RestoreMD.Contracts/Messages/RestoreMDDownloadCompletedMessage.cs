using Wolverine.Attributes;

namespace RestoreMD.Messages;

/// <summary>
/// Download completed.
/// </summary>
[MessageIdentity("RestoreMD.Messages.RestoreMDDownloadCompletedMessage")]
public record RestoreMDDownloadCompletedMessage(
    string MachineName,
    string SiteName,
    string BlobName,
    long TotalBytes,
    DateTime Timestamp);
