/*
 * Defines the calls an answer pane makes back into its host, almost all keyed by a `long` need id.
 * The eight members without bodies must be implemented by every host.
 */
using System;
using System.Collections.Generic;
using Valberix.Core;
using Valberix.Windows.Fleet;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows.Pages;

// What the answer panes call back into; the optional parts do nothing unless a host takes them up.
internal interface IAnswers {
    void Press(long need, int choice);
    string Reply(long need, string words);
    void Tick(long need, IReadOnlyCollection<int> choices);
    void Type(long need, string text);
    void Answer(long need);
    bool CanSendTicks(long need, int ticked);
    bool IsOpen(long need, string part);
    void SetOpen(long need, string part, bool open);

    /// <summary>
    /// Default bodies from here on let a host take up only the parts it supports. Void members do
    /// nothing, and the rest answer false, null or an empty list until overridden.
    /// </summary>
    void PressQuestion(long need, int question, int choice) { }
    void BackTo(long need, int question) { }
    IReadOnlyList<LaterChoice> LaterChoices() => Array.Empty<LaterChoice>();
    void Later(long need, double until) { }
    void AddFiles(long need) { }
    void Chip(long need, FileChip chip, bool again) { }
    ImageSource? Picture(FileTile tile) => null;
    void OpenFile(FileTile tile) { }
    void ReadAgain(FileTile tile) { }
    bool OpenClarify(long need) => false;
    void TypeClarify(long need, string text) { }
    void SendClarify(long need) { }
    bool HoldsKey(string box, string text) => false;
    void KeepKey(string box) { }
    KeyHoldModel? PasteHold(long need) => null;
    bool SaveKey(long need, string key) => false;
    (IKeyForms keys, StoreState state)? KeyForms => null;
    void Undo(long need) { }
    void OpenTask(long task) { }
    void Pause(long task) { }
    void TicksShown(long need, long number) { }
}
