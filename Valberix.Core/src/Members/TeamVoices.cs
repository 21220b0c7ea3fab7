/*
 * Declares three small enums: a speaker side, a link cause, and nine link phases.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core.Members;

public enum SharedWho { You, Agent }
public enum SharedLinkCause { Wrong, Time }
public enum SharedLinkPhase { Waiting, Checking, Active, Refused, Again, Ended, Failed, Leaving, Left }
