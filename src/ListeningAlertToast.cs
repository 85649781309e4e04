using System.Windows; using System.Windows.Controls; using System.Windows.Threading;
namespace FendeVio;
/// <summary>The pop-up for an alert that fires while the window is not active: bottom right of the screen, closes by itself.</summary>
public sealed class ListeningAlertToast:Window{readonly DispatcherTimer expiry=new(){Interval=TimeSpan.FromSeconds(20)};
 /// <summary>
 /// Topmost with ShowActivated false keeps the toast visible without taking focus from the window
 /// in use.
 /// </summary>
 public ListeningAlertToast(Window owner,ListeningAlert alert,Action listen){Title="Airwave alert";Width=360;SizeToContent=SizeToContent.Height;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;Topmost=true;ShowInTaskbar=false;ShowActivated=false;
  BorderThickness=new Thickness(1);
  Resources.MergedDictionaries.Add(owner.Resources);SetResourceReference(BackgroundProperty,"SkinSurface");SetResourceReference(ForegroundProperty,"SkinText");SetResourceReference(BorderBrushProperty,"SkinEdge");SetResourceReference(FontFamilyProperty,"SkinBodyFont");
  var root=new StackPanel{Margin=new Thickness(16)};Content=root;
  root.Children.Add(new TextBlock{Text=alert.Title,FontSize=15,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});
  root.Children.Add(new TextBlock{Text=alert.Detail,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,12)});
  var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};root.Children.Add(buttons);
  var dismiss=new Button{Content="Dismiss",Padding=new Thickness(10,5,10,5)};dismiss.Click+=(_,_)=>Close();buttons.Children.Add(dismiss);
  // Listen is offered only when the alert's channel id is a GUID.
  if(Guid.TryParse(alert.ChannelId,out _)){var play=new Button{Content="Listen",Padding=new Thickness(10,5,10,5),Margin=new Thickness(8,0,0,0)};play.Click+=(_,_)=>{Close();owner.Activate();listen();};buttons.Children.Add(play);}
  // Placed on Loaded, once SizeToContent has produced the real height, 16 pixels inside the work
  // area, which excludes the taskbar. The 20-second expiry starts here.
  Loaded+=(_,_)=>{var area=SystemParameters.WorkArea;Left=area.Right-ActualWidth-16;Top=area.Bottom-ActualHeight-16;expiry.Start();};
  // The timer stops on close so it does not tick after the toast is gone.
  expiry.Tick+=(_,_)=>Close();Closed+=(_,_)=>expiry.Stop();
 }
}
