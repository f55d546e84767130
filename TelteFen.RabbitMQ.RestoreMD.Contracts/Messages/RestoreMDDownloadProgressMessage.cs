using Wolverine.Attributes;

namespace RestoreMD.Messages;

/// <summary>
/// Published as the active download progresses.
/// </summary>
[MessageIdentity("RestoreMD.Messages.RestoreMDDownloadProgressMessage")]
public record RestoreMDDownloadProgressMessage(
	string MachineName,
	string SiteName,
	string BlobName,
	long BytesTransferred,
	long TotalBytes,
	int Percent,
	DateTime Timestamp);
