using Microsoft.UI.Xaml.Media;
using Valberix.Core;
using Valberix.Windows.Marks;

namespace Valberix.Windows.Pages;

/// <summary>
/// With no members, any two RuleRow instances compare equal under record value equality, so only
/// its type sets it apart from the other rows.
/// </summary>
internal sealed record RuleRow;

/// <summary>One checklist line. A problem with files involved can unfold into readable output boxes
/// where the checklist itself is the right place to see that content.</summary>
internal sealed record CheckRow(ResultModel Result, bool Open);

/// <summary>One label/value line under whichever link was hovered or tapped.</summary>
internal sealed record DetailRow(string Label, string Value, MarkLook Mark);

/// <summary>One verifiable output shown all the way across the checklist as a soft box, with its
/// preview (if it has one) reaching to both edges of that box and its single open action reserved for
/// the right end. The path is gone from the screen but remains the verifier's to inspect.</summary>
internal sealed record OutputBoxRow(OpenedOutputModel Opened, ImageSource? Picture, bool VerifyOpen);

/// <summary>A checklist line that simply carries words of its own — no problem involved, no file
/// involved — such as a prefix preview quoting the words it would actually produce when confirmed.</summary>
internal sealed record MutedLine(string Words);
