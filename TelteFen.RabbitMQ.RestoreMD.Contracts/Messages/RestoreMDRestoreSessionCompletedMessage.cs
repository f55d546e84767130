/*
 * Immutable message summarising one session on a machine and site: its start and end times, and
 * restored and downloaded file counts.
 */
namespace RestoreMD.Messages;

using Wolverine.Attributes;

[MessageIdentity( "RestoreMD.Messages.RestoreMDRestoreSessionCompletedMessage" )]
public record RestoreMDRestoreSessionCompletedMessage( string MachineName, string SiteName,
	DateTime StartTime, DateTime EndTime, int FilesRestored, int FilesDownloaded );
