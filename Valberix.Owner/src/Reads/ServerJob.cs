namespace Valberix.Owner.Reads;

using System.Net.Http.Json;
using System.Text.Json;
using static Valberix.Owner.Reads.Lenient;

/// <summary>One directed job over the wire. The kind's payload keys (runtime, step, detail, prompt) and the lane's (agent, steps, provider_label, …) are optional — the server leaves them out for other kinds and other lanes, and decoding drops whatever isn't there.</summary>
public sealed record ServerJob(
    long Id, string Kind, string State,
    double Created, double Updated,
    string? Agent = null, string? Runtime = null,
    string? Step = null, string? Detail = null,
    JobPrompt? Prompt = null, bool? TimedOut = null,
    JsonElement? Steps = null, JsonElement? ProviderLabel = null,
    JsonElement? Code = null,
    JsonElement? Names = null,
    JsonElement? SignIn = null)
{
    /// <summary>Still being worked on: waiting for a wake, underway, or waiting on the person.</summary>
    public bool IsOpen => State
        is "queued" or "running" or "needs_owner";

    /// <summary>The lane's ordered step keys, one decode.</summary>
    public IReadOnlyList<string>? StepList => Strings(Steps);
    /// <summary>The lane's own provider, one decode.</summary>
    public string? ProviderLabelText => Text(ProviderLabel);
    /// <summary>The install's own bare device-code string.</summary>
    public string? CodeName => Text(Code);
    /// <summary>
    /// The lane's names as a string-to-string map, read from Names through the same lenient
    /// decoding as its siblings. As an expression-bodied property it decodes again on every read,
    /// so keep the result in a local when it is used more than once.
    /// </summary>
    public IReadOnlyDictionary<string, string>? NameMap => Texts(Names);
    /// <summary>The sign-in label — one decode alongside its siblings.</summary>
    public string? SignInWord => Text(SignIn);
    /// <summary>No sign-in for this job: "none" from the server, or an install whose known step list has no <c>sign_in</c> step.</summary>
    public bool HasNoSignIn => SignInWord == "none" || Kind == "install" && StepList?.Contains("sign_in") == false;
}
