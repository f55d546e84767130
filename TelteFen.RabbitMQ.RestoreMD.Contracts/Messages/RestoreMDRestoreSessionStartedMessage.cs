using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Wolverine.Attributes;

namespace RestoreMD.Messages;

/// <summary>
/// Restore session started notification
/// </summary>
[MessageIdentity("RestoreMD.Messages.RestoreMDRestoreSessionStartedMessage")]
public record RestoreMDRestoreSessionStartedMessage(
    string MachineName,
    string SiteName,
    DateTime StartTime);
