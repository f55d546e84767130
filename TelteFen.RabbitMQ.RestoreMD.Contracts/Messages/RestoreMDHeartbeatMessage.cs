using Wolverine.Attributes;

namespace RestoreMD.Messages;

/// <summary>
/// Liveness signal from each RestoreMD instance.
/// </summary>
[MessageIdentity("RestoreMD.Messages.RestoreMDHeartbeatMessage")]
public record RestoreMDHeartbeatMessage(
	string MachineName,
	string SiteName,
	string ServiceVersion,
	string UIVersion,
	DateTime Timestamp,
	string? TimeZoneId = null,
	int? DaysToRetainZipFile = null,
	int? DownloadFolderFileCount = null);
