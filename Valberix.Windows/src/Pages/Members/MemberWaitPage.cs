/*
 * Shows a waiting page for one shared link, identified by the Guid it is given. The constructor
 * builds the page once: a heading, the link's number and a muted line, stacked in a 520-wide
 * column. Show is then called with each snapshot and updates only the heading's shimmer and the
 * number.
 */
using System;
using Valberix.Core.Members;
using Valberix.Windows.Marks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Valberix.Windows.Pages.Members;

internal sealed class MemberWaitPage : IMemberPage
{
    private readonly MemberContext context;
    private readonly Guid link;
    private readonly ShimmerText title;
    private readonly TextBlock line;
    private readonly StackPanel column = new() { Width = 520 };
    private readonly TextBlock number = MemberLook.Digits("", 26, true);

    public MemberWaitPage(MemberContext context, Guid link)
    {
        this.context = context;
        this.link = link;
        var words = context.Members.Words;
        title = MemberLook.Moving(words.WaitTitle, 24, 32, true);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        column.Children.Add(title);
        number.Margin = new Thickness(0, 22, 0, 0);
        column.Children.Add(number);
        line = MemberLook.Muted(words.WaitLine, true);
        line.Margin = new Thickness(0, 16, 0, 0);
        column.Children.Add(line);
    }

    public FrameworkElement View => column;

    public void Show(SharedLinksSnapshot snapshot)
    {
        // Re-read on every Show, so a reduce-motion change takes effect with the next snapshot.
        title.Shimmer = !context.ReduceMotion();
        var linkNumber = snapshot.Links.FirstOrDefault(v => v.Id == link)?.Number;
        // When the link is missing from the snapshot or has no number, the number and the line
        // below it are both collapsed.
        number.Text = linkNumber is null ? "" : SharedLinkTyped.ShownNumber(linkNumber);
        number.Visibility = this.line.Visibility = linkNumber is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
