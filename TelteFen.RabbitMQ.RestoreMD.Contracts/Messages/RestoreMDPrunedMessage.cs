namespace RestoreMD.Messages;

using Wolverine.Attributes;

/// <summary>
/// Wolverine identifies the message by this fixed string rather than the CLR type name.
/// </summary>
[MessageIdentity( "RestoreMD.Messages.RestoreMDPrunedMessage" )]
public record RestoreMDPrunedMessage( string MachineName, string SiteName, string FileName,
	DateTime Timestamp );
