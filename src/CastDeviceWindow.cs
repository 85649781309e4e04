/*
 * Shows a dialog that lists the cast receivers known to the owner's cast bridge, lets the user
 * connect to one or disconnect, and reports progress in a status line. DiscoverAsync rebuilds the
 * rows from bridge.Sinks and then reads each receiver's status in the background, while
 * UpdateCurrent runs every two seconds to mark the row the bridge is connected to. A shared busy
 * flag keeps discovery, connect and disconnect from overlapping: while it is set, list clicks and
 * keys are swallowed and the window refuses to close. The closed flag, set when the window closes,
 * stops pending async work from touching rows or text.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
namespace FendeVio;
public sealed class CastDeviceWindow:Window{
 readonly MainWindow owner;
 readonly ListBox devices=new(){Background=new SolidColorBrush(Color.FromRgb(25,34,51)),Foreground=Brushes.White,Margin=new(0,12,0,12)};
 readonly TextBlock status=new(){Text="Finding compatible devices…",TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(170,189,215))};
 readonly Button refresh=new(){Content="Refresh devices"};
 NativeCastBridge? bridge;
 bool busy, closed;
 readonly DispatcherTimer stateTimer=new(){Interval=TimeSpan.FromSeconds(2)};
 /// <summary>
 /// Snapshot of each row's displayed text, plus whether that row is selected and whether the list
 /// is enabled.
 /// </summary>
 internal object[] DiagnosticRows=>rows.Select(r=>new{r.Name,r.Model,r.State,r.Playing,r.Current,Selected=devices.SelectedItem==r,Enabled=devices.IsEnabled}).ToArray();
 /// <summary>
 /// A row matches by sink id when the bridge reports a non-empty ReceiverId, and otherwise by
 /// receiver name. It is false when there is no bridge or it is not connected.
 /// </summary>
 bool IsCurrent(DeviceRow row)=>bridge?.Connected==true&&(bridge.ReceiverId.Length>0?bridge.ReceiverId==row.Sink.Id:bridge.Receiver==row.Name);
 /// <summary>
 /// A row still flagged Current that no longer matches gets a stale label instead of keeping
 /// "Casting here". A media state of "PLAYING" shows as "Casting here · playing", and with no media
 /// it shows "connected".
 /// </summary>
 void UpdateCurrent() {
  foreach(var row in rows) {
   if(IsCurrent(row))row.Update("Casting here · "+(bridge?.Media?.State.ToLowerInvariant()??"connected"),owner.CastNowPlayingLabel,true);
   else if(row.Current)row.Update("Status not refreshed","",false);
  }
  if(bridge?.Connected==true)status.Text="Casting to "+bridge.Receiver+" · "+owner.CastNowPlayingLabel;
 }
 readonly List<DeviceRow> rows=new();
 async Task ProbeRowsAsync() {
  // Three slots cap how many receiver status reads run at once.
  var slots=new SemaphoreSlim(3);
  try {
   await Task.WhenAll(rows.ToArray().Select(async row =>{
    // The connected row is skipped because UpdateCurrent owns its text.
    if(IsCurrent(row))return;
    await slots.WaitAsync();
    try {
     // Checked after waiting for a slot, since the window may have closed while this read was
     // queued.
     if(closed)return;
     var reading=await CastReceiverStatus.ReadAsync(row.Sink);
     // IsCurrent is checked again because a connection may have finished during the read, and the
     // probe result must not overwrite "Casting here".
     if(!closed&&!IsCurrent(row))row.Update(reading.Label,reading.Detail,false);
    } finally{slots.Release();}
   }));
  } finally { slots.Dispose(); }
 }
 internal string DiagnosticStatus=>status.Text;
 internal double DiagnosticOffset=>MainWindow.FindScrollViewer(devices)?.VerticalOffset??0;
 /// <summary>
 /// A delta of 120 is one wheel notch up and -120 one notch down. It is raised as PreviewMouseWheel
 /// so the handler installed by InstallItemWheel receives it.
 /// </summary>
 internal void TestWheel(bool up)=>devices.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice,Environment.TickCount,up?120:-120){RoutedEvent=Mouse.PreviewMouseWheelEvent});
 public CastDeviceWindow(MainWindow main){
  owner=main;Owner=main;Title="Cast to a device";Width=480;Height=560;MinWidth=380;MinHeight=360;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  // Merging the owner's resources lets the skin keys resolve here. SetResourceReference keeps each
  // lookup dynamic rather than copying the value once.
  Resources.MergedDictionaries.Add(main.Resources);SetResourceReference(BackgroundProperty,"SkinBackground");SetResourceReference(ForegroundProperty,"SkinText");SetResourceReference(FontFamilyProperty,"SkinBodyFont");devices.SetResourceReference(BackgroundProperty,"SkinRow");devices.SetResourceReference(ForegroundProperty,"SkinText");devices.SetResourceReference(BorderBrushProperty,"SkinEdge");status.SetResourceReference(TextBlock.ForegroundProperty,"SkinMuted");
  // The item template is built in code: a vertical stack of name, model, state and playing texts,
  // each bound to a DeviceRow property.
  var template=new FrameworkElementFactory(typeof(StackPanel));
  var nameFactory=new FrameworkElementFactory(typeof(TextBlock));nameFactory.SetBinding(TextBlock.TextProperty,new Binding("Name"));nameFactory.SetValue(TextBlock.FontSizeProperty,14.0);nameFactory.SetValue(TextBlock.FontWeightProperty,FontWeights.SemiBold);template.AppendChild(nameFactory);
  var modelFactory=new FrameworkElementFactory(typeof(TextBlock));modelFactory.SetBinding(TextBlock.TextProperty,new Binding("Model"));modelFactory.SetValue(TextBlock.FontSizeProperty,11.0);modelFactory.SetValue(MarginProperty,new Thickness(0,3,0,0));modelFactory.SetResourceReference(TextBlock.ForegroundProperty,"SkinMuted");template.AppendChild(modelFactory);
  var stateFactory=new FrameworkElementFactory(typeof(TextBlock));stateFactory.SetBinding(TextBlock.TextProperty,new Binding("State"));stateFactory.SetValue(TextBlock.FontSizeProperty,14.0);stateFactory.SetValue(TextBlock.FontWeightProperty,FontWeights.SemiBold);stateFactory.SetResourceReference(TextBlock.ForegroundProperty,"SkinAccent");stateFactory.SetValue(MarginProperty,new Thickness(0,4,0,0));template.AppendChild(stateFactory);
  // Long playing text is cut with an ellipsis, and the tooltip carries the full text.
  var playFactory=new FrameworkElementFactory(typeof(TextBlock));playFactory.SetBinding(TextBlock.TextProperty,new Binding("Playing"));playFactory.SetValue(TextBlock.FontSizeProperty,13.0);playFactory.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);playFactory.SetBinding(ToolTipProperty,new Binding("Playing"));template.AppendChild(playFactory);
  devices.ItemTemplate=new DataTemplate{VisualTree=template};devices.SelectionMode=SelectionMode.Single;
  // Replaces the default item chrome with a rounded border whose edge changes on hover and whose
  // background and edge change on selection, all taken from skin resources.
  devices.ItemContainerStyle=(Style)XamlReader.Parse("""
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ListBoxItem">
  <Setter Property="HorizontalContentAlignment" Value="Stretch"/><Setter Property="Margin" Value="0,0,0,4"/>
  <Setter Property="Foreground" Value="{DynamicResource SkinText}"/>
  <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ListBoxItem">
    <Border x:Name="DeviceRow" Padding="10,8" CornerRadius="8" Background="{DynamicResource SkinRow}" BorderBrush="{DynamicResource SkinEdge}" BorderThickness="1"><ContentPresenter/></Border>
    <ControlTemplate.Triggers>
      <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="DeviceRow" Property="BorderBrush" Value="{DynamicResource SkinAccent}"/></Trigger>
      <Trigger Property="IsSelected" Value="True"><Setter TargetName="DeviceRow" Property="Background" Value="{DynamicResource SkinSelected}"/><Setter TargetName="DeviceRow" Property="BorderBrush" Value="{DynamicResource SkinAccent}"/></Trigger>
    </ControlTemplate.Triggers>
  </ControlTemplate></Setter.Value></Setter>
</Style>
"""!);
  // Stops mouse selection from changing while an operation is running.
  devices.PreviewMouseLeftButtonDown+=(_,e)=>{if(busy)e.Handled=true;};
  stateTimer.Tick+=(_,_)=>UpdateCurrent();stateTimer.Start();
  MainWindow.InstallItemWheel(devices);
  var root=new DockPanel{Margin=new Thickness(20)};Content=root;
  var title=new TextBlock{Text="Cast to a device",FontSize=22,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,8)};
  DockPanel.SetDock(title,Dock.Top);root.Children.Add(title);
  DockPanel.SetDock(status,Dock.Top);root.Children.Add(status);
  var actions=new WrapPanel();DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
  actions.Children.Add(refresh);
  var disconnect=new Button{Content="Disconnect"};actions.Children.Add(disconnect);
  root.Children.Add(devices);
  var startup=new CheckBox{Content=new TextBlock{Text="Reconnect to the last device when Airwave starts",TextWrapping=TextWrapping.Wrap,MaxWidth=300},IsChecked=owner.ReconnectCastOnStartup,FontSize=14,Foreground=owner.Foreground,Margin=new Thickness(0,8,0,0)};
  startup.Checked+=(_,_)=>owner.SetReconnectCastOnStartup(true);startup.Unchecked+=(_,_)=>owner.SetReconnectCastOnStartup(false);
  // Moves the actions into a footer together with the checkbox. The footer is inserted before the
  // list, so the list stays the last child and fills the remaining DockPanel space.
  root.Children.Remove(actions);var footer=new StackPanel();footer.Children.Add(actions);footer.Children.Add(startup);DockPanel.SetDock(footer,Dock.Bottom);root.Children.Insert(root.Children.Count-1,footer);
  // Only a release over an actual item container connects; releases on empty list space are
  // ignored.
  devices.MouseLeftButtonUp+=async(_,e)=>{if(e.OriginalSource is DependencyObject source&&ItemsControl.ContainerFromElement(devices,source)is ListBoxItem)await ConnectSelectedAsync();};
  devices.PreviewKeyDown+=async(_,e)=>{if(busy){e.Handled=true;return;}if(e.Key==Key.Enter){e.Handled=true;await ConnectSelectedAsync();}};
  // Disconnect does nothing until DiscoverAsync has set a bridge. The finally block refreshes the
  // row labels whether the call succeeded or failed.
  disconnect.Click+=async(_,_)=>{if(busy||bridge is null)return;busy=true;try{await owner.DisconnectCastAsync();status.Text="Disconnected. Local playback is available.";}catch{status.Text="Receiver did not respond. It may still be playing.";}finally{busy=false;UpdateCurrent();}};
  refresh.Click+=async(_,_)=>await DiscoverAsync(true);
  // First load reuses the bridge without a rescan; only Refresh calls StartAsync.
  Loaded+=async(_,_)=>await DiscoverAsync(false);
  // Closing is cancelled while busy so awaited work does not finish against a closed window.
  Closing+=(_,e)=>{if(busy)e.Cancel=true;};
  Closed+=(_,_)=>{closed=true;stateTimer.Stop();};
 }
 internal void TestDeviceClick(string name){
  // Returns unless the process was started with this exact argument.
  if(!Environment.GetCommandLineArgs().Contains("--test-control"))return;
  // SingleOrDefault throws if two rows share a name ignoring case. UpdateLayout generates the item
  // containers so that ContainerFromItem can find the row.
  var row=rows.SingleOrDefault(s=>s.Name.Equals(name,StringComparison.OrdinalIgnoreCase));devices.SelectedItem=row;devices.UpdateLayout();
  if(row is not null&&devices.ItemContainerGenerator.ContainerFromItem(row)is ListBoxItem item)devices.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Left){RoutedEvent=UIElement.MouseLeftButtonUpEvent,Source=item});
 }
 async Task DiscoverAsync(bool rescan){
  // A discovery request made while another operation runs is simply dropped.
  if(busy)return;busy=true;refresh.IsEnabled=false;status.Text="Finding compatible devices…";
  try{
   bridge=await owner.EnsureCastBridgeAsync();
   if(rescan)await bridge.StartAsync();
   if(closed)return;
   // The selected sink id is saved before the rows are rebuilt, so a refresh keeps the selection
   // while that device is still listed. The connected row takes priority over it.
   var selected=(devices.SelectedItem as DeviceRow)?.Sink.Id;
   // ItemsSource is set to null first because the same List instance is assigned again and raises
   // no change notifications, so a plain reassignment would not redraw the items.
   rows.Clear();rows.AddRange(bridge.Sinks.Select(s=>new DeviceRow(s)));devices.ItemsSource=null;devices.ItemsSource=rows;UpdateCurrent();
   devices.SelectedItem=rows.FirstOrDefault(IsCurrent)??rows.FirstOrDefault(r=>r.Sink.Id==selected);
   // The probe is not awaited, so the status line below appears at once.
   _=ProbeRowsAsync();
   status.Text=bridge.Connected?"Connected · "+bridge.Receiver:(bridge.Sinks.Count==0?"No receivers found. Check that your device is online on the same network.":"Click a device to move audio there. Your Airwave sign-in is used automatically.");
  }catch{if(!closed)status.Text="Could not find Cast devices. Check your network and choose Refresh devices.";}
  finally{busy=false;refresh.IsEnabled=true;}
 }
 async Task ConnectSelectedAsync(){
  // Returns quietly when busy, closed or nothing is selected.
  if(busy||closed||devices.SelectedItem is not DeviceRow row)return;
  // Choosing the device already cast to only refreshes the labels.
  if(IsCurrent(row)){UpdateCurrent();return;}
  var sink=row.Sink;busy=true;refresh.IsEnabled=false;row.Update("Connecting…","",false);status.Text="Connecting to "+sink.Name+"…";
  bool connected=false;
  // An InvalidOperationException's message is shown as is; any other failure gets a generic hint.
  try{await owner.ConnectCastAsync(sink);connected=true;}
  catch(InvalidOperationException ex){status.Text=ex.Message;}
  catch{status.Text="Could not connect. Check your receiver and try again.";}
  finally{busy=false;refresh.IsEnabled=true;if(!connected)row.Update("Not connected · click to retry","",false);}
  // Close runs after the finally block because busy must already be false, or the Closing handler
  // would cancel it.
  if(connected)Close();
 }
 sealed class DeviceRow:INotifyPropertyChanged {
  NativeCastBridge.Sink sink;
  /// <summary>
  /// New rows show "Checking status…" until a probe or UpdateCurrent replaces it.
  /// </summary>
  public DeviceRow(NativeCastBridge.Sink sink){this.sink=sink;State="Checking status…";Playing="";}
  public NativeCastBridge.Sink Sink=>sink;
  public string Name=>sink.Name;
  public string Model=>sink.Model;
  public string State{get;private set;}
  public string Playing{get;private set;}
  public bool Current{get;private set;}
  public event PropertyChangedEventHandler? PropertyChanged;
  public void Update(string state,string playing,bool current){
   // Unchanged values raise no event, so the two-second timer does not rebind every row.
   if(State==state&&Playing==playing&&Current==current)return;
   State=state;Playing=playing;Current=current;
   // A null property name tells WPF bindings that every property of the row may have changed.
   PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(null));
  }
 }}
