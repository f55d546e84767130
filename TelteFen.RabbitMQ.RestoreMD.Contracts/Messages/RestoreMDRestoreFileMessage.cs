/*
 * Immutable message carrying a result string and error detail for one file on a machine and site.
 */
namespace RestoreMD.Messages;

using Wolverine.Attributes;

[MessageIdentity( "RestoreMD.Messages.RestoreMDRestoreFileMessage" )]
public record RestoreMDRestoreFileMessage( string MachineName, string SiteName,
	string FileName, string Result, string ErrorDetail, DateTime Timestamp );
