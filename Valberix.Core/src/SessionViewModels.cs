/*
 * Immutable records hold display data for a session view: activity step rows, permission requests,
 * a changed-files list and the pause, stop and resume controls. Fixed labels are computed
 * properties, so they are never passed in.
 */
using System.Text.Json;

namespace Valberix.Core;
/// <summary>
/// One record serves every row kind; only the init properties that suit a given Kind are set, and
/// the list properties start as empty lists rather than null.
/// </summary>
public sealed record StepRowModel(string Key, StepSymbol Symbol, string Title, string Status, bool Orange)
{
 public ActivityRowKind Kind {get;init;}
 public string Text {get;init;} public NoteRow Words {get;init;}
 public string FullTitle {get;init;}
 public ValueList<string> Locations {get;init;} = ValueList<string>.Empty;
 public string Output {get;init;}
 public string Script {get;init;} public string ScriptResult {get;init;} public string ScriptResultTitle=>"Script result";
 public ValueList<string> ChildLines {get;init;} = ValueList<string>.Empty;
 public ToolKey Child {get;init;}
 public string OpenChildWords=>"Open agent thread";
 public ValueList<PlanStep> Plan {get;init;} = ValueList<PlanStep>.Empty;
}
public sealed record PermissionRowModel(string Title,string Status,string Input,string Reason);
public sealed record ChangedFilesModel(ValueList<ChangedFileRow> Rows){public string Heading=>"Changed files"; public string Footer=>"Latest completed tool report per file.";}
public sealed record ChangedFileRow(string Path,string Action,string Added,string Removed);
/// <summary>
/// All flags default to false and StateWord to an empty string, so a default instance shows no
/// buttons and is not enabled.
/// </summary>
public sealed record ControlsModel{public string StateWord{get;init;}="";public bool Alert{get;init;}public bool Held{get;init;}public bool ShowsPause{get;init;}public bool ShowsStop{get;init;}public bool ShowsResume{get;init;}public TaskControl ResumeAction{get;init;}public bool Enabled{get;init;}public string PauseWords=>"Pause";public string StopWords=>"Stop";public string ResumeWords=>"Resume";}
