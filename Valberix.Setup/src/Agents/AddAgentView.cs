/*
 * Groups, in one immutable record, the values used while adding an agent: the typed name and key,
 * the chosen runtime, role and server, server lists, job and receipt results, progress flags and
 * error text. Every property is init-only, so a change means building a new copy, for example with
 * a `with` expression.
 */
using Valberix.Owner.Reads;

namespace Valberix.Setup.Agents;

public sealed record AddAgentView
{
    public AddAgentMode Mode { get; init; }
    public string Name { get; init; } = "";
    public string Key { get; init; } = "";
    public string Spelling { get; init; } = "";
    public string NameProblem { get; init; } = "";
    public string Problem { get; init; } = "";

    public AddAgentChoice? Choice { get; init; }

    /// <summary>
    /// Runtime and Role start as "codex" and "worker", so a copy that never sets them still carries
    /// these values rather than empty text.
    /// </summary>
    public string Runtime { get; init; } = "codex";
    public string Role { get; init; } = "worker";
    public string ReportsTo { get; init; } = "";
    public string Server { get; init; } = "";
    public bool Given { get; init; }
    public string StartsOn { get; init; } = "";
    public bool OnAccount { get; init; }
    public bool Alone { get; init; }
    public bool OffersOtherModels { get; init; }
    /// <summary>
    /// CanWrite starts true, unlike every other flag here, which defaults to false.
    /// </summary>
    public bool CanWrite { get; init; } = true;

    public ServerEntry? Selected { get; init; }

    /// <summary>
    /// Both lists start empty, never null. Record equality compares them by reference, so two
    /// copies holding equal but separate lists count as unequal.
    /// </summary>
    public IReadOnlyList<ServerEntry> OpenServers { get; init; } = [];
    public IReadOnlyList<ServerEntry> OfferedServers { get; init; } = [];

    public ServerList Servers { get; init; }

    public TeamReading? Team { get; init; }
    public ServerAgentReceipt? Receipt { get; init; }
    public ServerJob? Job { get; init; }
    public AddAgentJobProgress? JobProgress { get; init; }
    public bool Running { get; init; }
    public bool Busy { get; init; }
    public bool CheckingModel { get; init; }
    public bool HandingOff { get; init; }
    public AddAgentPress Press { get; init; } = AddAgentPress.None;

    public string Error { get; init; } = "";

    public bool GenerationChanged { get; init; }
    public OtherModelsPage OtherPage { get; init; }
    public IReadOnlyList<OtherModelsPage> OtherPages { get; init; } = [];
    public string KeyVariable { get; init; } = "";

    public ModelProvider? SavedKeyProvider { get; init; }
    public bool HasSavedKey { get; init; }

    public string Address { get; init; } = "";
    public string CheckedAddress { get; init; } = "";
    public string ModelName { get; init; } = "";
    public string OtherLine { get; init; } = "";

    public bool IsDisposed { get; init; }
}
