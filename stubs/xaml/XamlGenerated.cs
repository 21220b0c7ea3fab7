// Stand-in for the code the WinUI XAML compiler generates from 007's App.xaml and MainWindow.xaml
// (App.g.cs / MainWindow.g.cs): InitializeComponent and the x:Name fields. The XAML compiler is a
// Windows program, so this file is compiled only off Windows ('$(OS)' != 'Windows_NT'), where the
// app is compiled but never started; on Windows the XAML compiler generates the real code and this
// file is left out. It loads the same markup and looks the named elements up, as the generated
// code connects them.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Valberix.Windows.Marks;

namespace Valberix.Windows;

public partial class App
{
    bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///App.xaml"));
    }
}

public sealed partial class MainWindow
{
    bool contentLoaded;

    private Grid Root = null!;
    private ColumnDefinition PaneColumn = null!;
    private Grid Pane = null!;
    private Border PaneBadgeRoom = null!;
    private Button NeedsButton = null!;
    private Border NeedsFill = null!;
    private Rectangle NeedsBar = null!;
    private ContentControl NeedsIcon = null!;
    private Border NeedsPill = null!;
    private TextBlock NeedsCount = null!;
    private Button TasksButton = null!;
    private Border TasksFill = null!;
    private Rectangle TasksBar = null!;
    private ContentControl TasksIcon = null!;
    private ItemsRepeater AgentRows = null!;
    private ShimmerText ReadingLine = null!;
    private Button SettingsButton = null!;
    private Border SettingsFill = null!;
    private Rectangle SettingsBar = null!;
    private ContentControl SettingsIcon = null!;
    private ContentControl MemberPane = null!;
    private Border ContentArea = null!;
    private ContentControl PageHost = null!;
    private Grid ContentCorner = null!;
    private Canvas TitleBar = null!;
    private Button BackButton = null!;
    private Button ForwardButton = null!;
    private ProductMark TitleMark = null!;
    private TextBlock TitleWords = null!;
    private Grid CountBadge = null!;
    private Button SearchButton = null!;
    private TextBlock CountWords = null!;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///MainWindow.xaml"));
        var root = (FrameworkElement)Content;
        T named<T>(string name) where T : class => (T)root.FindName(name);
        Root = named<Grid>(nameof(Root));
        PaneColumn = named<ColumnDefinition>(nameof(PaneColumn));
        Pane = named<Grid>(nameof(Pane));
        PaneBadgeRoom = named<Border>(nameof(PaneBadgeRoom));
        NeedsButton = named<Button>(nameof(NeedsButton));
        NeedsFill = named<Border>(nameof(NeedsFill));
        NeedsBar = named<Rectangle>(nameof(NeedsBar));
        NeedsIcon = named<ContentControl>(nameof(NeedsIcon));
        NeedsPill = named<Border>(nameof(NeedsPill));
        NeedsCount = named<TextBlock>(nameof(NeedsCount));
        TasksButton = named<Button>(nameof(TasksButton));
        TasksFill = named<Border>(nameof(TasksFill));
        TasksBar = named<Rectangle>(nameof(TasksBar));
        TasksIcon = named<ContentControl>(nameof(TasksIcon));
        AgentRows = named<ItemsRepeater>(nameof(AgentRows));
        ReadingLine = named<ShimmerText>(nameof(ReadingLine));
        SettingsButton = named<Button>(nameof(SettingsButton));
        SettingsFill = named<Border>(nameof(SettingsFill));
        SettingsBar = named<Rectangle>(nameof(SettingsBar));
        SettingsIcon = named<ContentControl>(nameof(SettingsIcon));
        MemberPane = named<ContentControl>(nameof(MemberPane));
        ContentArea = named<Border>(nameof(ContentArea));
        PageHost = named<ContentControl>(nameof(PageHost));
        ContentCorner = named<Grid>(nameof(ContentCorner));
        TitleBar = named<Canvas>(nameof(TitleBar));
        BackButton = named<Button>(nameof(BackButton));
        ForwardButton = named<Button>(nameof(ForwardButton));
        TitleMark = named<ProductMark>(nameof(TitleMark));
        TitleWords = named<TextBlock>(nameof(TitleWords));
        CountBadge = named<Grid>(nameof(CountBadge));
        SearchButton = named<Button>(nameof(SearchButton));
        CountWords = named<TextBlock>(nameof(CountWords));
        // The Click attributes of the markup.
        NeedsButton.Click += Needs_Click;
        TasksButton.Click += Tasks_Click;
        SettingsButton.Click += Settings_Click;
        BackButton.Click += Back_Click;
        ForwardButton.Click += Forward_Click;
        SearchButton.Click += Search_Click;
        // Click="Agent_Click" on the button of each agent row's template.
        AgentRows.ElementPrepared += (_, e) => { if (e.Element is Button b) b.Click += Agent_Click; };
        AgentRows.ElementClearing += (_, e) => { if (e.Element is Button b) b.Click -= Agent_Click; };
    }
}
