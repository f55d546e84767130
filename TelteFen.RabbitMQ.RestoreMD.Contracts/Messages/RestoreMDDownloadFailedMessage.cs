using Wolverine.Attributes;

namespace RestoreMD.Messages;

/// <summary>
/// Published when a blob download fails.
/// </summary>
[MessageIdentity("RestoreMD.Messages.RestoreMDDownloadFailedMessage")]
public record RestoreMDDownloadFailedMessage(
	string MachineName,
	string SiteName,
	string BlobName,
	string Reason,
	DateTime Timestamp);
