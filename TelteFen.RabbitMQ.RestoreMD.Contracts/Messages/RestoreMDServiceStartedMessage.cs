using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Wolverine.Attributes;

namespace RestoreMD.Messages;

/// <summary>
/// RestoreMD service started notification
/// </summary>
[MessageIdentity("RestoreMD.Messages.RestoreMDServiceStartedMessage")]
public record RestoreMDServiceStartedMessage(
    string MachineName,
    string SiteName,
    string Version,
    DateTime Timestamp);
