// A stand-in for the Hostpanel plug-in SDK, which no registry serves: only what the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why a panel refused a job.</summary>
public enum PanelRefusalReason { Conflict, NoCapacity, ApiError }

/// <summary>Why a connection test failed.</summary>
public enum PanelConnectionOutcome { AuthenticationFailed, Timeout, MissingCredentials, InvalidEndpoint }

/// <summary>What went wrong with a plug-in's HTTP call.</summary>
public enum PluginHttpFault { ResponseTooLarge, UnexpectedHost, Transport, Timeout }

/// <summary>How a job on an existing account ended.</summary>
public enum PanelActionOutcome { Done, AlreadyDone, NotFound, NotSupported, Refused }
