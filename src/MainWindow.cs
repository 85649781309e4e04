/*
 * Builds the main window's whole visual tree in code. InitializeComponent creates every named
 * control, wires its events to handlers defined elsewhere in the partial class, and nests the
 * controls into panels through the small static helpers at the end. The root grid has three
 * columns: the sidebar, a star-sized centre shared by the scrolling workspace and the classic
 * player, and a dock column that starts at zero width. Colours, fonts and row padding are resource
 * references, so a skin merged later restyles controls that already exist. The fields stay null
 * until InitializeComponent has run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Web.WebView2.Wpf;

namespace FendeVio;

public partial class MainWindow
{
    internal Grid SceneRoot, PresentationGrid, HeaderContent, LibraryWorkspace, LibraryContentGrid, SearchFilters, PlayerMiddleHost,
        EpisodeColumnHead, NowTransportGrid, NowIdentityGrid, NowTrackPanel, SectionNavigation;
    /// <summary>
    /// Kept as fields so their widths can be set elsewhere; a new ColumnDefinition defaults to one
    /// star, and only ClassicDockColumn starts at zero here.
    /// </summary>
    internal ColumnDefinition SidebarColumn, ClassicDockColumn, PortraitLeftColumn, PortraitRightColumn, LibraryColumn, UpNextColumn,
        StateFilterColumn, PlaylistFilterColumn;
    internal Border SidebarRail, Sidebar, PortraitSurface, SkinHeader, RetroReadout, SearchBubble, AlertBanner, PlayerNotice, UpNextPanel,
        NowPlayingSurface, NowCastBadge, NowChannelArtworkFrame, SeekFrame;
    internal Button SidebarToggle, CategoriesNav, AllChannelsNav, SearchBubbleButton, CastButton, QuickTuneButton, UpNextToggle, CompactButton,
        TopButton, BrowserButton, HeaderMore, ReturnClassic, SkinButton, LayoutButton, AlertsButton, AlertListenButton, CategoryBackButton,
        CategoryFilterButton, HostLiveButton, HostStationButton, ReturnToAirwaveButton, PlayPauseButton, PreviousPlaybackButton,
        CurrentPlaylistButton, GoLiveButton, PreviousSection, NextSection, RestartLiveShowButton;
    internal SkinBackdrop SceneArtwork;
    internal ScrollViewer SidebarViewport, WorkspaceScroll;
    internal DockPanel SidebarBody, SavedPlaceToolbar, CategoryToolbar;
    internal StackPanel SidebarTop, SidebarFooter, Places, HeaderCopy, CatalogHeading, HostActions, LibraryActions, QueueEmpty, EmptyLibrary, NowMetadata,
        NowDevicePanel, LiveShowsPanel;
    internal TextBox Filter, SearchBubbleInput, PlaceName, EpisodeSearch, NewPlaylistName;
    internal SkinArtwork PortraitArtwork, HeaderArtwork;
    internal TextBlock PortraitTitle, SkinEyebrow, SkinHeadline, HeaderSubtitle, CastLabel, AlertBannerTitle, AlertBannerDetail, CatalogTitle,
        CatalogHosts, CatalogDescription, HostContext, SearchPlaceholder, EmptyLibraryTitle, EmptyLibraryMessage, LibraryStatus,
        PlayerNoticeTitle, PlayerNoticeMessage, QueueSummary, NowOutputLabel, NowTitle, NowDeviceModel, NowStationName, NowSongName,
        NowArtistName, NowSection, NowDetails, ElapsedTime, RemainingTime, LiveShowsHint, Status;
    internal MenuItem ClassicConsoleMenu;
    internal TabControl Views, LibraryCategories;
    internal TabItem LibraryTab, PlayerTab;
    internal ComboBox ListeningFilter, PlaylistFilter, EpisodeSort, PlaylistTarget, UpNextPlaylist, SectionPicker, LiveShowPicker;
    internal Expander PlaylistActions;
    internal CheckBox AutoAdvance;
    internal ListBox EpisodeList, UpNextList;
    internal WebView2 Player;
    internal WrapPanel TransportButtons, NowOutputGroup;
    internal Image NowDeviceImage, NowChannelArtwork;
    internal Slider SeekSlider;
    internal PlaybackRuler TimelineRuler;
    internal ClassicPlayer ClassicView;

    static readonly GridLength StarLength=new(1,GridUnitType.Star);

    /// <summary>
    /// ClassicView is added after WorkspaceScroll in the same cell, column 1, so it draws above the
    /// workspace when both are visible.
    /// </summary>
    void InitializeComponent()
    {
        SceneRoot=new Grid();
        SidebarColumn=new ColumnDefinition(); ClassicDockColumn=new ColumnDefinition{Width=new GridLength(0)};
        SceneRoot.ColumnDefinitions.Add(SidebarColumn); SceneRoot.ColumnDefinitions.Add(new ColumnDefinition{Width=StarLength});
        SceneRoot.ColumnDefinitions.Add(ClassicDockColumn);
        Resources["LibraryRows"]=new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        var tiles=new FrameworkElementFactory(typeof(WrapPanel)); tiles.SetValue(WrapPanel.ItemWidthProperty,240.0);
        Resources["CategoryTiles"]=new ItemsPanelTemplate(tiles);

        SidebarToggle=CreateButton(SidebarToggleClick);
        SceneArtwork=new SkinBackdrop();
        SceneRoot.Children.Add(InGrid(SceneArtwork,0,0,3));
        SidebarRail=new Border{Child=SidebarToggle};
        SceneRoot.Children.Add(InGrid(SidebarRail,0,0));

        CategoriesNav=CreateButton(CategoriesNavClick,"Categories");
        AllChannelsNav=CreateButton(AllChannelsNavClick,"All channels");
        Filter=new TextBox(); Filter.TextChanged+=FilterChanged;
        SidebarTop=Fill(new StackPanel(),CreateButton(NavigateClick,"Discover","https://www.siriusxm.com/player"),
            CreateButton(NavigateClick,"Search","https://www.siriusxm.com/player/search"),
            CreateButton(NavigateClick,"Library","https://www.siriusxm.com/player/my-library"),
            CreateButton(OpenLibraryClick,"Airwave library"),CategoriesNav,AllChannelsNav,WithHint(Filter,"Filter saved places"));
        SidebarFooter=Fill(new StackPanel(),CreateButton(SkinsClick,"Skins"),CreateButton(AboutClick,"About"),CreateButton(WebsiteClick,"Website"));
        DockPanel.SetDock(SidebarTop,Dock.Top); DockPanel.SetDock(SidebarFooter,Dock.Bottom);
        Places=new StackPanel();
        SidebarBody=Fill(new DockPanel(),SidebarTop,SidebarFooter,Places);
        SidebarViewport=new ScrollViewer{Content=SidebarBody,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        Sidebar=new Border{Child=SidebarViewport};
        SceneRoot.Children.Add(InGrid(Sidebar,0,0));

        PortraitArtwork=new SkinArtwork(); PortraitTitle=new TextBlock();
        PortraitSurface=new Border{Child=Fill(new Grid(),PortraitArtwork,PortraitTitle)};

        HeaderArtwork=new SkinArtwork(); RetroReadout=new Border();
        SkinEyebrow=new TextBlock(); SkinHeadline=new TextBlock(); HeaderSubtitle=new TextBlock();
        HeaderCopy=Fill(new StackPanel(),SkinEyebrow,SkinHeadline,HeaderSubtitle);
        SearchBubbleInput=new TextBox(); SearchBubbleInput.KeyDown+=SearchBubbleKeyDown;
        var clearSearch=CreateButton(ClearServiceSearchClick,"Clear"); DockPanel.SetDock(clearSearch,Dock.Right);
        SearchBubble=new Border{Child=Fill(new DockPanel(),clearSearch,WithHint(SearchBubbleInput,"Search SiriusXM"))};
        SearchBubbleButton=CreateButton(SearchBubbleClick,"Search");
        CastLabel=new TextBlock{Text="Cast"};
        CastButton=CreateButton(CastClick,CastLabel);
        QuickTuneButton=CreateButton(QuickTuneClick,"Quick tune");
        UpNextToggle=CreateButton(ToggleUpNextClick,"Up next");
        CompactButton=CreateButton(CompactClick,"Compact");
        TopButton=CreateButton(TopClick,"Keep on top");
        BrowserButton=CreateButton(BrowserClick,"Open in browser");
        HeaderMore=CreateButton(HeaderMoreClick,"More ⋯");
        ClassicConsoleMenu=CreateMenuItem(ReturnClassicClick,"Classic console");
        var headerMenu=new ContextMenu();
        foreach(var item in new[]{CreateMenuItem(CompactClick,"Compact"),CreateMenuItem(TopMenuClick,"Keep on top"),CreateMenuItem(BrowserClick,"Open in browser"),
            CreateMenuItem(SkinsClick,"Skins"),CreateMenuItem(LayoutClick,"Layout"),ClassicConsoleMenu})
            headerMenu.Items.Add(item);
        HeaderMore.ContextMenu=headerMenu;
        ReturnClassic=CreateButton(ReturnClassicClick,"Classic console");
        SkinButton=CreateButton(SkinsClick,"Skins");
        LayoutButton=CreateButton(LayoutClick,"Layout");
        AlertsButton=CreateButton(AlertsClick,"Alerts");
        var headerActions=Fill(new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right},
            SearchBubble,SearchBubbleButton,CastButton,QuickTuneButton,UpNextToggle,CompactButton,TopButton,BrowserButton,HeaderMore,
            ReturnClassic,SkinButton,LayoutButton,AlertsButton);
        HeaderContent=Fill(new Grid(),HeaderCopy,headerActions);
        SkinHeader=new Border{Child=Fill(new Grid(),HeaderArtwork,RetroReadout,HeaderContent)};

        AlertListenButton=CreateButton(ListenToAlertClick,"Listen now");
        AlertBannerTitle=new TextBlock(); AlertBannerDetail=new TextBlock();
        AlertBanner=new Border{Child=Fill(new StackPanel(),CreateButton(DismissAlertClick,"Dismiss"),AlertListenButton,AlertBannerTitle,AlertBannerDetail),
            Visibility=Visibility.Collapsed};

        PlaceName=new TextBox();
        SavedPlaceToolbar=Fill(new DockPanel(),CreateButton(BackClick,"Back"),CreateButton(ReloadClick,"Reload"),CreateButton(SaveClick,"Save place"),
            WithHint(PlaceName,"Name this place"));

        LibraryCategories=new TabControl(); LibraryCategories.SelectionChanged+=LibraryViewChanged;
        foreach(var (view,label) in new[]{("browse","Browse"),("search","Search"),("show","Shows"),("host","Hosts"),("channel","Channels"),
            ("categories","Categories"),("allchannels","All channels")})
            LibraryCategories.Items.Add(new TabItem{Header=label,Tag=view});
        CategoryBackButton=CreateButton(CategoryBackClick,"‹ Back");
        CategoryFilterButton=CreateButton(CategoryFilterClick,"All categories ⌄");
        CategoryToolbar=Fill(new DockPanel{LastChildFill=false},CategoryBackButton,CategoryFilterButton,CreateButton(ManageCategoriesClick,"Edit categories…"));
        CatalogTitle=new TextBlock(); CatalogHosts=new TextBlock(); CatalogDescription=new TextBlock();
        HostContext=new TextBlock();
        HostLiveButton=CreateButton(HostStationClick,"Listen live");
        HostStationButton=CreateButton(HostStationClick,"Station");
        HostActions=Fill(new StackPanel{Orientation=Orientation.Horizontal,Visibility=Visibility.Collapsed},HostContext,HostLiveButton,HostStationButton,
            CreateButton(ClearHostClick,"Clear"));
        CatalogHeading=Fill(new StackPanel(),LibraryCategories,CategoryToolbar,CatalogTitle,CatalogHosts,CatalogDescription,HostActions);

        StateFilterColumn=new ColumnDefinition(); PlaylistFilterColumn=new ColumnDefinition();
        SearchFilters=new Grid();
        SearchFilters.ColumnDefinitions.Add(new ColumnDefinition{Width=StarLength});
        SearchFilters.ColumnDefinitions.Add(StateFilterColumn); SearchFilters.ColumnDefinitions.Add(PlaylistFilterColumn);
        EpisodeSearch=new TextBox(); EpisodeSearch.TextChanged+=LibraryFilterChanged;
        SearchPlaceholder=new TextBlock{IsHitTestVisible=false,Text="Filter this list",Style=HintStyle(EpisodeSearch)};
        ListeningFilter=new ComboBox{ItemsSource=new[]{"All","Unplayed","In progress","Listened","Saved"}}; ListeningFilter.SelectionChanged+=LibraryFilterChanged;
        PlaylistFilter=new ComboBox(); PlaylistFilter.SelectionChanged+=LibraryFilterChanged;
        Fill(SearchFilters,InGrid(EpisodeSearch,0,0),InGrid(SearchPlaceholder,0,0),InGrid(ListeningFilter,0,1),InGrid(PlaylistFilter,0,2));

        EpisodeSort=new ComboBox{ItemsSource=new[]{"Library order","State","Newest","Title","Recently opened"}}; EpisodeSort.SelectionChanged+=LibraryFilterChanged;
        PlaylistTarget=new ComboBox();
        NewPlaylistName=new TextBox();
        PlaylistActions=new Expander{Header="Playlist actions",Content=Fill(new StackPanel(),EpisodeSort,CreateButton(SaveEpisodeClick,"Save"),
            CreateButton(AddPlaylistClick,"Add to playlist"),PlaylistTarget,CreateButton(ListenedClick,"Mark listened"),CreateButton(MoveUpClick,"Move up"),
            CreateButton(MoveDownClick,"Move down"),CreateButton(RemovePlaylistClick,"Remove from playlist"),
            WithHint(NewPlaylistName,"New playlist name"),CreateButton(CreatePlaylistClick,"Create playlist"))};
        AutoAdvance=new CheckBox{Content="Play the next episode when one ends"};
        AutoAdvance.Checked+=AutoAdvanceChanged; AutoAdvance.Unchecked+=AutoAdvanceChanged;
        LibraryActions=Fill(new StackPanel(),PlaylistActions,CreateButton(OpenNextClick,"Play next unplayed"),CreateButton(SeekBackClick,"−30 s"),
            CreateButton(SeekForwardClick,"+30 s"),CreateButton(ResumeClick,"Resume selected"),AutoAdvance);

        PlayerMiddleHost=new Grid();
        EpisodeColumnHead=new Grid();
        EpisodeList=new ListBox{HorizontalContentAlignment=HorizontalAlignment.Stretch,ItemTemplate=CreateRowTemplate("DisplayTitle|ShowLine|ProgressLabel",(new Binding("FavoriteGlyph"),FavoriteRowClick),
            (new Binding("QueueGlyph"),PlaylistRowClick),(new Binding("OpenLabel"),OpenEpisodeClick))};
        ScrollViewer.SetHorizontalScrollBarVisibility(EpisodeList,ScrollBarVisibility.Disabled);
        EpisodeList.ContextMenuOpening+=EpisodeContextMenuOpening;
        EpisodeList.PreviewMouseRightButtonDown+=EpisodeRightButtonDown;
        EpisodeList.PreviewMouseLeftButtonDown+=LibraryMouseDown;
        EpisodeList.PreviewMouseMove+=LibraryMouseMove;
        EpisodeList.MouseDoubleClick+=EpisodeDoubleClick;
        EmptyLibraryTitle=new TextBlock(); EmptyLibraryMessage=new TextBlock();
        EmptyLibrary=Fill(new StackPanel(),EmptyLibraryTitle,EmptyLibraryMessage,CreateButton(ClearLibraryFiltersClick,"Clear filters"));
        LibraryStatus=new TextBlock();
        LibraryContentGrid=new Grid();
        AddRows(LibraryContentGrid,GridLength.Auto,GridLength.Auto,GridLength.Auto,GridLength.Auto,GridLength.Auto,StarLength,GridLength.Auto);
        Fill(LibraryContentGrid,InGrid(CatalogHeading,0,0),InGrid(SearchFilters,1,0),InGrid(LibraryActions,2,0),InGrid(PlayerMiddleHost,3,0),
            InGrid(EpisodeColumnHead,4,0),InGrid(EpisodeList,5,0),InGrid(EmptyLibrary,5,0),InGrid(LibraryStatus,6,0));
        LibraryTab=new TabItem{Header="Library",Content=LibraryContentGrid};

        PlayerNoticeTitle=new TextBlock(); PlayerNoticeMessage=new TextBlock();
        ReturnToAirwaveButton=CreateButton(ReturnToAirwaveClick,"Return to Airwave");
        PlayerNotice=new Border{Child=Fill(new StackPanel(),PlayerNoticeTitle,PlayerNoticeMessage,ReturnToAirwaveButton),Visibility=Visibility.Collapsed};
        Player=new WebView2();
        var playerGrid=new Grid();
        AddRows(playerGrid,GridLength.Auto,StarLength);
        Fill(playerGrid,InGrid(PlayerNotice,0,0),InGrid(Player,1,0));
        PlayerTab=new TabItem{Header="Player & sign in",Content=playerGrid};

        Views=new TabControl();
        Views.Items.Add(LibraryTab); Views.Items.Add(PlayerTab);

        UpNextPlaylist=new ComboBox(); UpNextPlaylist.SelectionChanged+=UpNextPlaylistChanged;
        QueueSummary=new TextBlock();
        var upNextHeader=Fill(new StackPanel(),CreateButton(CloseUpNextClick,"Close"),UpNextPlaylist,CreateButton(AddSelectedUpNextClick,"Add selected"),QueueSummary);
        UpNextList=new ListBox{AllowDrop=true,HorizontalContentAlignment=HorizontalAlignment.Stretch,ItemTemplate=CreateRowTemplate("Title|Details|State",("Remove",RemoveUpNextClick))};
        UpNextList.ContextMenuOpening+=QueueContextMenuOpening;
        UpNextList.PreviewMouseRightButtonDown+=QueueRightButtonDown;
        UpNextList.PreviewMouseLeftButtonDown+=QueueMouseDown;
        UpNextList.PreviewMouseMove+=QueueMouseMove;
        UpNextList.DragOver+=QueueDragOver;
        UpNextList.DragLeave+=QueueDragLeave;
        UpNextList.Drop+=QueueDrop;
        UpNextList.PreviewKeyDown+=QueueKeyDown;
        UpNextList.MouseDoubleClick+=QueueDoubleClick;
        QueueEmpty=Fill(new StackPanel(),new TextBlock{Text="Nothing queued. Add episodes with + or drag them here.",TextWrapping=TextWrapping.Wrap});
        var queueButtons=Fill(new StackPanel{Orientation=Orientation.Horizontal},CreateButton(QueueMoveUpClick,"Move up"),CreateButton(QueueMoveDownClick,"Move down"),
            CreateButton(QueuePlayClick,"Play"));
        var upNextBody=new Grid();
        AddRows(upNextBody,GridLength.Auto,StarLength,GridLength.Auto);
        Fill(upNextBody,InGrid(upNextHeader,0,0),InGrid(Fill(new Grid(),UpNextList,QueueEmpty),1,0),InGrid(queueButtons,2,0));
        UpNextPanel=new Border{Child=upNextBody};

        LibraryColumn=new ColumnDefinition(); UpNextColumn=new ColumnDefinition();
        LibraryWorkspace=new Grid();
        LibraryWorkspace.ColumnDefinitions.Add(LibraryColumn); LibraryWorkspace.ColumnDefinitions.Add(UpNextColumn);
        Fill(LibraryWorkspace,InGrid(Views,0,0),InGrid(UpNextPanel,0,1));

        PlayPauseButton=CreateButton(PlayPauseClick,"Play");
        PreviousPlaybackButton=CreateButton(PreviousPlaybackClick,"Previous");
        TransportButtons=Fill(new WrapPanel(),PlayPauseButton,PreviousPlaybackButton,CreateButton(SeekBackClick,"−30 s"),CreateButton(SeekForwardClick,"+30 s"));

        NowOutputLabel=new TextBlock();
        NowCastBadge=new Border{Child=NowOutputLabel}; NowCastBadge.MouseLeftButtonUp+=CastOutputClick;
        NowTitle=new TextBlock();
        NowOutputGroup=Fill(new WrapPanel(),NowCastBadge,NowTitle);
        NowDeviceImage=new Image(); NowDeviceModel=new TextBlock();
        NowDevicePanel=Fill(new StackPanel{Orientation=Orientation.Horizontal},NowDeviceImage,NowDeviceModel);
        NowDevicePanel.MouseLeftButtonUp+=CastOutputClick;
        NowIdentityGrid=new Grid();
        NowIdentityGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=StarLength});
        NowIdentityGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        Fill(NowIdentityGrid,InGrid(NowOutputGroup,0,0),InGrid(NowDevicePanel,0,1));

        NowChannelArtwork=new Image();
        NowChannelArtworkFrame=new Border{Child=NowChannelArtwork};
        NowStationName=new TextBlock(); NowSongName=new TextBlock(); NowArtistName=new TextBlock(); NowSection=new TextBlock(); NowDetails=new TextBlock();
        NowTrackPanel=new Grid();
        NowTrackPanel.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        NowTrackPanel.ColumnDefinitions.Add(new ColumnDefinition{Width=StarLength});
        Fill(NowTrackPanel,InGrid(NowChannelArtworkFrame,0,0),
            InGrid(Fill(new StackPanel(),NowStationName,NowSongName,NowArtistName,NowSection,NowDetails),0,1));
        CurrentPlaylistButton=CreateButton(CurrentPlaylistClick,"Up next");

        ElapsedTime=new TextBlock(); RemainingTime=new TextBlock();
        SeekSlider=new Slider();
        SeekSlider.ValueChanged+=SeekSliderChanged;
        SeekSlider.AddHandler(Thumb.DragStartedEvent,new DragStartedEventHandler(SeekDragStarted));
        SeekSlider.AddHandler(Thumb.DragCompletedEvent,new DragCompletedEventHandler(SeekDragCompleted));
        TimelineRuler=new PlaybackRuler();
        var seekGrid=new Grid();
        seekGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        seekGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=StarLength});
        seekGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        AddRows(seekGrid,GridLength.Auto,GridLength.Auto);
        Fill(seekGrid,InGrid(ElapsedTime,0,0),InGrid(SeekSlider,0,1),InGrid(RemainingTime,0,2),InGrid(TimelineRuler,1,1));
        SeekFrame=new Border{Child=seekGrid};
        GoLiveButton=CreateButton(GoLiveClick,"Go live");

        PreviousSection=CreateButton(PreviousSectionClick,"‹ Previous section");
        SectionPicker=new ComboBox(); SectionPicker.SelectionChanged+=SectionSelected;
        NextSection=CreateButton(NextSectionClick,"Next section ›");
        SectionNavigation=new Grid();
        SectionNavigation.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        SectionNavigation.ColumnDefinitions.Add(new ColumnDefinition{Width=StarLength});
        SectionNavigation.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        Fill(SectionNavigation,InGrid(PreviousSection,0,0),InGrid(SectionPicker,0,1),InGrid(NextSection,0,2));

        RestartLiveShowButton=CreateButton(RestartLiveShowClick,"Restart this show");
        LiveShowPicker=new ComboBox(); LiveShowPicker.SelectionChanged+=LiveShowSelected;
        LiveShowsHint=new TextBlock();
        LiveShowsPanel=Fill(new StackPanel(),RestartLiveShowButton,LiveShowPicker,LiveShowsHint);

        NowMetadata=Fill(new StackPanel(),NowIdentityGrid,NowTrackPanel,CurrentPlaylistButton,SeekFrame,GoLiveButton,SectionNavigation,LiveShowsPanel);
        NowTransportGrid=new Grid();
        NowTransportGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        NowTransportGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=StarLength});
        Fill(NowTransportGrid,InGrid(TransportButtons,0,0),InGrid(NowMetadata,0,1));
        NowPlayingSurface=new Border{Child=NowTransportGrid};

        Status=new TextBlock();

        PortraitLeftColumn=new ColumnDefinition(); PortraitRightColumn=new ColumnDefinition();
        PresentationGrid=new Grid();
        PresentationGrid.ColumnDefinitions.Add(PortraitLeftColumn); PresentationGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=StarLength});
        PresentationGrid.ColumnDefinitions.Add(PortraitRightColumn);
        AddRows(PresentationGrid,GridLength.Auto,GridLength.Auto,StarLength,GridLength.Auto,GridLength.Auto,GridLength.Auto);
        Fill(PresentationGrid,InGrid(PortraitSurface,0,0),InGrid(SkinHeader,0,1),InGrid(NowPlayingSurface,1,1),InGrid(LibraryWorkspace,2,1),
            InGrid(SavedPlaceToolbar,3,1),InGrid(AlertBanner,4,1),InGrid(Status,5,1));

        WorkspaceScroll=new ScrollViewer{Content=PresentationGrid,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        WorkspaceScroll.PreviewMouseWheel+=WorkspaceMouseWheel;
        SceneRoot.Children.Add(InGrid(WorkspaceScroll,0,1));

        ClassicView=new ClassicPlayer();
        SceneRoot.Children.Add(InGrid(ClassicView,0,1));

        // The skin's resources, merged by ApplyAppearance, reach the view by reference, as in the dialogs.
        SetResourceReference(BackgroundProperty,"SkinBackground"); SetResourceReference(ForegroundProperty,"SkinText"); SetResourceReference(FontFamilyProperty,"SkinBodyFont");
        Sidebar.SetResourceReference(Border.BackgroundProperty,"SidebarBrush"); NowPlayingSurface.SetResourceReference(Border.BackgroundProperty,"PlayerBrush");
        SkinHeader.SetResourceReference(Border.BackgroundProperty,"SkinSurface"); UpNextPanel.SetResourceReference(Border.BackgroundProperty,"SkinSurface");
        Content=SceneRoot;
    }

    /// <summary>
    /// The optional tag carries data for a shared handler; for example, the three sidebar
    /// navigation buttons each pass a page address to NavigateClick.
    /// </summary>
    static Button CreateButton(RoutedEventHandler click,object? content=null,object? tag=null)
    {
        var button=new Button{Content=content,Tag=tag};
        button.Click+=click;
        return button;
    }

    static MenuItem CreateMenuItem(RoutedEventHandler click,string header)
    {
        var item=new MenuItem{Header=header};
        item.Click+=click;
        return item;
    }

    // A row: its item's text lines, then its buttons, each carrying the row's item as Tag.
    static DataTemplate CreateRowTemplate(string lines,params (object Content,RoutedEventHandler Click)[] buttons)
    {
        var row=new FrameworkElementFactory(typeof(DockPanel));
        // A resource reference on the factory keeps row padding in step with whichever skin is
        // merged at the time.
        row.SetResourceReference(MarginProperty,"SkinRowPadding");
        // Right-docked children stack inward from the right edge in order, so reversing puts the
        // first listed button leftmost. For (favourite, playlist, open), open is appended first
        // and ends up at the far right.
        foreach(var (content,click) in buttons.Reverse())
        {
            var button=new FrameworkElementFactory(typeof(Button));
            button.AddHandler(ButtonBase.ClickEvent,click);
            // An empty-path Binding binds Tag to the row's data item itself, so a click handler
            // finds its item through the sender's Tag.
            button.SetBinding(TagProperty,new Binding());
            if(content is BindingBase binding) button.SetBinding(ContentControl.ContentProperty,binding);
            else button.SetValue(ContentControl.ContentProperty,content);
            button.SetValue(DockPanel.DockProperty,Dock.Right);
            row.AppendChild(button);
        }
        var text=new FrameworkElementFactory(typeof(StackPanel));
        // Each '|'-separated path becomes one trimmed TextBlock; "Title|Details|State" gives three
        // lines.
        foreach(var path in lines.Split('|'))
        {
            var line=new FrameworkElementFactory(typeof(TextBlock));
            line.SetBinding(TextBlock.TextProperty,new Binding(path));
            line.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);
            text.AppendChild(line);
        }
        // Appended after the buttons, the text panel is the DockPanel's last child and fills the
        // width the buttons leave.
        row.AppendChild(text);
        return new DataTemplate{VisualTree=row};
    }

    // A hint shown over an empty text box.
    static Style HintStyle(TextBox box)
    {
        var style=new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(VisibilityProperty,Visibility.Collapsed));
        // The Source binding watches the given box directly, so the hint does not depend on any
        // DataContext.
        style.Triggers.Add(new DataTrigger{Binding=new Binding("Text"){Source=box},Value="",Setters={new Setter(VisibilityProperty,Visibility.Visible)}});
        return style;
    }

    /// <summary>
    /// The hint sits in the same grid cell as the box; because it is not hit-testable, clicks reach
    /// the box beneath it.
    /// </summary>
    static Grid WithHint(TextBox box,string hint) =>
        Fill(new Grid(),box,new TextBlock{Text=hint,IsHitTestVisible=false,Opacity=.6,Margin=new Thickness(6,2,6,2),Style=HintStyle(box)});

    static T Fill<T>(T panel,params UIElement[] children) where T:Panel
    {
        foreach(var child in children) panel.Children.Add(child);
        return panel;
    }

    static T InGrid<T>(T element,int row,int column,int columnSpan=1) where T:UIElement
    {
        // The column span is always set, with a default of one.
        Grid.SetRow(element,row); Grid.SetColumn(element,column); Grid.SetColumnSpan(element,columnSpan);
        return element;
    }

    static void AddRows(Grid grid,params GridLength[] heights)
    {
        // Rows are added in the order given, so their indices match the row numbers passed to
        // InGrid.
        foreach(var height in heights) grid.RowDefinitions.Add(new RowDefinition{Height=height});
    }
}
