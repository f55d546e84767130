using Wolverine.Attributes;

namespace RestoreMD.Messages;

/// <summary>
/// Published when an unhandled exception occurs in a job.
/// </summary>
[MessageIdentity("RestoreMD.Messages.RestoreMDExceptionMessage")]
public record RestoreMDExceptionMessage(
	string MachineName,
	string SiteName,
	string JobName,
	string ExceptionMessage,
	string StackTrace,
	DateTime Timestamp);
