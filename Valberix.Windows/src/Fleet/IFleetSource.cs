using Valberix.Core;

namespace Valberix.Windows.Fleet;

// Where the window gets its data and sends its answers.
public interface IFleetSource : IAsyncDisposable
{
    StoreState State { get; }

    /// <summary>
    /// Raised with the new state and the tick count at which it arrived.
    /// </summary>
    event EventHandler<FleetChange>? Changed;

    // true while the window is in front.
    void SetFront(bool front);

    // the window's pick: the chat's agent and the need's task.
    void OpenChat(string agent);
    void OpenTask(long? task);

    // drafts the person is writing.
    long SetDraft(string agent, string text);
    long SetGuidanceDraft(long task, string text);

    // the composer's quoted chat items.
    void AddQuote(string composer, ChatQuote quote);

    // replaces the reply of one in-composer quote, in place.
    void UpdateQuote(string composer, Guid id, string reply);

    // withdraws one in-composer quote.
    void RemoveQuote(string composer, Guid id);

    Task<string> SendMessageAsync(string agent);

    void SetAnswerDraft(long need, string text);
    Task<string> AnswerAsync(long need);
    Task<string> TickAsync(long need, IReadOnlyCollection<int> choices);

    void Press(long need, int choice);
    void Reply(long need, string words);

    string Hold(long need, CardAnswer answer, Page place);
    bool HoldLater(long need, double until, Page place);
    void Undo(long need);

    HeldAnswer UndoOnAPage();

    void PressQuestion(long need, int question, int choice, Page place);
    void BackTo(long need, int question);
    void TicksShown(long need, long number);
    /// <summary>
    /// These observers have empty default bodies, so an implementation that does not override them
    /// ignores the call.
    /// </summary>
    public void ShowChatItems(string agent, int count)
    {
    }

    public void ObservePage(PageKind page)
    {
    }

    public void ObserveBoard(ActivityPeriod period, string? agent, int count, bool endedOpen)
    {
    }

    public void ObserveNeeds(long? chosen, int count)
    {
    }

    Task<string> ControlAsync(long task, TaskControl action);
    Task<string> GuideAsync(long task, string? text = null);
    bool OpenClarify(long need);
    void SetClarifyDraft(long need, string text);
    Task<string> TalkAsync(long need);
    void KeepKey(string box);
    Task RefreshAsync();

    /// <summary>
    /// Both take the Guid of a request; one sends it again, the other drops it.
    /// </summary>
    Task RetryAsync(Guid request);
    void DiscardRefused(Guid request);

    /// <summary>
    /// The whole file is passed in memory; mime may be null.
    /// </summary>
    Task<string> AddFileAsync(string composer, string name, byte[] bytes, string? mime);
    Task<string> UploadAsync(string composer, Guid file);
    void RemoveFile(string composer, Guid file);
    Task<byte[]> FileAsync(MessageAttachment file);
    Task ListOutputsAsync();
    Task ViewOutputAsync(ArtifactFile file);
    void CloseOutputs();

    public Task ReadDeviceAsync();

    // notices as they reach this device; the window decides what is shown.
    event EventHandler<IReadOnlyList<Notice>>? Notified;

    Task<string> ConnectAsync(string address);
    Task<string> EnrollAsync(string code);

    string ForgetKey();
}
