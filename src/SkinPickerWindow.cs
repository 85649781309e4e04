using System.Windows;
using System.Windows.Controls;

namespace FendeVio;
/// <summary>Choose a skin and its options; each change is handed on at once through PreferencesChanged.</summary>
public sealed class SkinPickerWindow:Window{
 readonly ListBox skins=new(){DisplayMemberPath="Name",Margin=new(0,0,16,0)};
 readonly SkinArtwork preview=new(){Height=120,Margin=new(0,0,0,8)};
 readonly TextBlock description=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,12)};
 readonly TextBox accent=new(){MaxLength=7,Margin=new(0,5,0,12)};
 readonly ComboBox font=new(){ItemsSource=SkinPreferences.Fonts,Margin=new(0,5,0,12)};
 readonly ComboBox layout=new(){ItemsSource=SkinPreferences.Layouts,Margin=new(0,5,0,12)};
 readonly ComboBox density=new(){ItemsSource=new[]{"Compact","Comfortable"},Margin=new(0,5,0,12)};
 readonly Slider artwork=new(){Minimum=0,Maximum=1,Margin=new(0,5,0,12)};
 readonly string selectedAtStart;
 readonly Dictionary<string,SkinOptions> perSkin;
 bool loading;
 public event Action<SkinPreferences>? PreferencesChanged;
 public SkinPickerWindow(SkinPreferences preferences){
  // A copy, so edits made in this window never change the dictionary that was passed in.
  selectedAtStart=preferences.Selected;perSkin=new(preferences.PerSkin);
  Title="Airwave skins";Width=720;Height=560;MinWidth=520;MinHeight=440;
  WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;SetResourceReference(BackgroundProperty,"SkinBackground");SetResourceReference(ForegroundProperty,"SkinText");
  var root=new DockPanel{Margin=new(20)};Content=root;
  var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,16,0,0)};
  DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
  // Show refills the controls from sanitized empty options. Changed then stores those defaults
  // back under the same id, so the entry returns holding the theme defaults.
  var reset=new Button{Content="Theme defaults"};reset.Click+=(_,_)=>{if(skins.SelectedItem is PlayerSkin skin){perSkin.Remove(skin.Id);Show(skin);Changed();}};
  // Enter and Esc both close. Every change has already gone out through PreferencesChanged, so
  // closing undoes nothing.
  var done=new Button{Content="Done",IsDefault=true,IsCancel=true,Margin=new(8,0,0,0)};done.Click+=(_,_)=>Close();
  buttons.Children.Add(reset);buttons.Children.Add(done);
  var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=new(1.4,GridUnitType.Star)});root.Children.Add(grid);
  grid.Children.Add(skins);
  var side=new StackPanel();var scroll=new ScrollViewer{Content=side,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetColumn(scroll,1);grid.Children.Add(scroll);
  side.Children.Add(preview);side.Children.Add(description);
  side.Children.Add(new TextBlock{Text="Accent colour (#RRGGBB, empty for the theme's)"});side.Children.Add(accent);
  side.Children.Add(new TextBlock{Text="Font"});side.Children.Add(font);
  side.Children.Add(new TextBlock{Text="Layout"});side.Children.Add(layout);
  side.Children.Add(new TextBlock{Text="Row density"});side.Children.Add(density);
  side.Children.Add(new TextBlock{Text="Artwork strength"});side.Children.Add(artwork);
  skins.ItemsSource=PlayerSkin.All;
  skins.SelectionChanged+=(_,_)=>{if(skins.SelectedItem is PlayerSkin skin){Show(skin);Changed();}};
  // Partial hex typed mid-edit is ignored. An empty box means the theme's own accent.
  accent.TextChanged+=(_,_)=>{if(accent.Text.Length==0||SkinPreferences.IsAccent(accent.Text))Changed();};
  font.SelectionChanged+=(_,_)=>Changed();layout.SelectionChanged+=(_,_)=>Changed();density.SelectionChanged+=(_,_)=>Changed();artwork.ValueChanged+=(_,_)=>Changed();
  // Merges the owner's resources so the SkinBackground and SkinText references follow the live
  // skin.
  Loaded+=(_,_)=>{if(Owner!=null)Resources.MergedDictionaries.Add(Owner.Resources);};
  // Both the selection and Show run with loading set, so opening the window never raises
  // PreferencesChanged.
  loading=true;skins.SelectedItem=PlayerSkin.Find(selectedAtStart);Show(PlayerSkin.Find(selectedAtStart));loading=false;
 }
 SkinOptions Options(PlayerSkin skin)=>SkinPreferences.Sanitize(perSkin.GetValueOrDefault(skin.Id)??new SkinOptions());
 void Show(PlayerSkin skin){
  // Setting the controls below fires their change events. Holding loading true stops Changed from
  // reading half-updated values, and restoring the previous value keeps the constructor's flag
  // intact.
  var was=loading;loading=true;var o=Options(skin);
  preview.Skin=skin;preview.AccentColor=o.Accent.Length>0?SkinResources.ColorOf(o.Accent):null;description.Text=skin.Category+" · "+skin.Description;
  accent.Text=o.Accent;font.SelectedItem=o.Font.Length>0?o.Font:"Theme default";layout.SelectedItem=o.Layout.Length>0?o.Layout:"Theme default";density.SelectedItem=o.Density;artwork.Value=o.Artwork;
  loading=was;
 }
 void Changed(){
  if(loading||skins.SelectedItem is not PlayerSkin skin)return;
  var o=SkinPreferences.Sanitize(new SkinOptions(accent.Text.Trim(),font.SelectedItem as string??"",layout.SelectedItem as string??"",density.SelectedItem as string??"Compact",artwork.Value));
  perSkin[skin.Id]=o;preview.AccentColor=o.Accent.Length>0?SkinResources.ColorOf(o.Accent):null;
  // A fresh dictionary on every change, so a listener's copy is not altered by later edits.
  PreferencesChanged?.Invoke(new SkinPreferences{Selected=skin.Id,PerSkin=new(perSkin)});
 }
}
