/*
 * Immutable message reporting whether a named job succeeded on a machine and site, with its start
 * and end times.
 */
namespace RestoreMD.Messages;

using Wolverine.Attributes;

[MessageIdentity( "RestoreMD.Messages.RestoreMDJobResultMessage" )]
public record RestoreMDJobResultMessage( string MachineName, string SiteName,
	string JobName, bool Success, string ErrorMessage, DateTime StartedAt, DateTime CompletedAt );
