/*
 * Immutable progress snapshot giving the file's index among the file count, plus one percentage
 * across files and one within the current file.
 */
namespace RestoreMD.Messages;

using Wolverine.Attributes;

[MessageIdentity( "RestoreMD.Messages.RestoreMDRestoreProgressMessage" )]
public record RestoreMDRestoreProgressMessage( string MachineName, string SiteName,
	string FileName, int FileIndex, int FileCount, int FilesPercent, int FilePercent,
	DateTime Timestamp );
