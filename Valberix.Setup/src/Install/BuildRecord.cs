using System.Text.Json.Serialization;
using Valberix.Setup.FirstRun;

namespace Valberix.Setup.Install;

/// <summary>
/// One attempt to make a fleet: where it ran, under which name, how far it got, what the
/// machine costs and how it ended.
/// </summary>
public sealed record BuildRecord : IKeptRecord<BuildRecord>
{
    /// <summary>Identifies this record.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>How the launch was started.</summary>
    public string Launch { get; init; } = "";

    /// <summary>The provider it ran on.</summary>
    public string Provider { get; init; } = "";

    /// <summary>What the build was for.</summary>
    public string Use { get; init; } = "";

    /// <summary>The hub address. Given when the record is opened, or taken from
    /// <see cref="Joined"/> if there was none.</summary>
    [JsonInclude]
    public string? Hub { get; internal set; }

    /// <summary>The name the hub was told.</summary>
    public string Name { get; init; } = "";

    /// <summary>The machine on the provider's side. Null until one was made.</summary>
    [JsonInclude]
    public string? ServerId { get; internal set; }

    /// <summary>How far it got.</summary>
    [JsonInclude]
    public BuildStage Stage { get; internal set; }

    /// <summary>
    /// Anything but Nothing means something may still sit at the provider. IsUnjoined and
    /// NamesInUse go by this. Made and Joined set it to Server, and CallEnded sets what the call
    /// left.
    /// </summary>
    [JsonInclude]
    public AtProvider AtProvider { get; internal set; }

    /// <summary>
    /// Only End sets this. Every other path leaves it false.
    /// </summary>
    [JsonInclude]
    public bool OnNetwork { get; internal set; }

    /// <summary>
    /// NamesInUse measures its window from here, not from the last change. With a start at 10:00
    /// and a life of 2h, the name is held at 11:59 and freed at 12:00, because the comparison is
    /// strict.
    /// </summary>
    public DateTimeOffset Began { get; init; }

    /// <summary>
    /// Set only by Made. It stays null when no machine was made.
    /// </summary>
    [JsonInclude]
    public DateTimeOffset? MadeAt { get; internal set; }

    /// <summary>The kind of machine it was made as.</summary>
    [JsonInclude]
    public string? Type { get; internal set; }

    /// <summary>The estimated monthly price, in <see cref="Currency"/>.</summary>
    [JsonInclude]
    public decimal? MonthlyPrice { get; internal set; }

    /// <summary>
    /// Made sets this together with the price, but either may be null on its own.
    /// </summary>
    [JsonInclude]
    public string? Currency { get; internal set; }

    /// <summary>
    /// Set by Joined or End. CutOff leaves it untouched, so an interrupted record's LastChange
    /// falls back to MadeAt or Began.
    /// </summary>
    [JsonInclude]
    public DateTimeOffset? Ended { get; internal set; }

    /// <summary>
    /// Made, CallEnded and End act only while this is Running. Joined replaces any other outcome,
    /// even one End has already set.
    /// </summary>
    [JsonInclude]
    public BuildOutcome Outcome { get; internal set; }

    /// <summary>Opened, with nothing behind it yet.</summary>
    public static BuildRecord Begin(string provider, string use, string hub, string name,
        string launch, DateTimeOffset at) =>
        new()
        {
            Provider = provider,
            Use = use,
            Hub = hub,
            Name = name,
            Launch = launch,
            Began = at,
        };

    /// <summary>A machine now exists: the record moves on to <see cref="BuildStage.Joining"/>.
    /// Unchanged unless the build is still running at its first stage.</summary>
    public BuildRecord Made(string id, DateTimeOffset at, string? type = null, decimal? monthlyPrice = null,
        string? currency = null) =>
        Outcome != BuildOutcome.Running || Stage != BuildStage.Making ? this :
        this with
        {
            ServerId = id,
            Stage = BuildStage.Joining,
            AtProvider = AtProvider.Server,
            MadeAt = at,
            Type = type,
            MonthlyPrice = monthlyPrice,
            Currency = currency,
        };

    /// <summary>The provider call ended, leaving <paramref name="left"/> behind.</summary>
    public BuildRecord CallEnded(AtProvider left) =>
        Outcome != BuildOutcome.Running || Stage != BuildStage.Making
            ? this
            : this with { AtProvider = left };

    /// <summary>The machine joined its hub. The address the hub answered at is kept if this
    /// record was not already given one.</summary>
    public BuildRecord Joined(DateTimeOffset at, string? hub = null) =>
        Outcome == BuildOutcome.Joined
            ? this
            : this with
            {
                Outcome = BuildOutcome.Joined,
                AtProvider = AtProvider.Server,
                Hub = Hub is null && !string.IsNullOrEmpty(hub) ? hub : Hub,
                Ended = at,
            };

    /// <summary>Ended as cancelled or failed. Unchanged if it had already ended.</summary>
    public BuildRecord End(DateTimeOffset at, bool cancelled = false,
        bool onNetwork = false) =>
        Outcome != BuildOutcome.Running
            ? this
            : this with { Outcome = cancelled ? BuildOutcome.Cancelled : BuildOutcome.Stopped, OnNetwork = onNetwork, Ended = at };

    /// <summary>Ended without joining, with something still left at the provider.</summary>
    [JsonIgnore]
    public bool IsUnjoined =>
        Outcome is BuildOutcome.Stopped or BuildOutcome.Cancelled or BuildOutcome.Interrupted
        && AtProvider != AtProvider.Nothing;

    /// <summary>A machine was made.</summary>
    [JsonIgnore]
    public bool IsMade => ServerId is not null;

    /// <summary>The moment this record last changed. The one it was opened counts too: a
    /// build begun, and never finished.</summary>
    [JsonIgnore]
    public DateTimeOffset LastChange =>
        new[] { Began, MadeAt ?? Began, Ended ?? Began }.Max();

    /// <summary>Recorded as interrupted.</summary>
    public BuildRecord CutOff() => this with { Outcome = BuildOutcome.Interrupted };

    /// <summary>The build is still running.</summary>
    [JsonIgnore]
    public bool Runs => Outcome == BuildOutcome.Running;

    /// <summary>The names of builds that have not joined, still have something at the
    /// provider, and began within <paramref name="life"/>.</summary>
    public static IReadOnlyList<string> NamesInUse(IEnumerable<BuildRecord> records,
        DateTimeOffset now, TimeSpan life) =>
        records
            .Where(r => r.Outcome != BuildOutcome.Joined && r.AtProvider != AtProvider.Nothing
                && now - r.Began < life)
            .Select(r => r.Name)
            .ToList();
}
