using Wolverine.Attributes;

namespace RestoreMD.Messages;

/// <summary>
/// Published when a blob download begins.
/// </summary>
[MessageIdentity("RestoreMD.Messages.RestoreMDDownloadStartedMessage")]
public record RestoreMDDownloadStartedMessage(
	string MachineName,
	string SiteName,
	string BlobName,
	long TotalBytes,
	DateTime Timestamp);
