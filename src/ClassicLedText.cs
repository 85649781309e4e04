/*
 * Draws text like an LED display: the string is rendered once into a small lime Consolas bitmap
 * and then stretched with nearest-neighbour scaling. When the scaled image is wider than the
 * element, a timer scrolls it as a looping marquee.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FendeVio;
public sealed class ClassicLedText:FrameworkElement{
 public static readonly DependencyProperty TextProperty=DependencyProperty.Register(nameof(Text),typeof(string),typeof(ClassicLedText),new FrameworkPropertyMetadata("",FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender));
 public static readonly DependencyProperty FontSizeProperty=DependencyProperty.Register(nameof(FontSize),typeof(double),typeof(ClassicLedText),new FrameworkPropertyMetadata(14.0,FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender));
 public string Text{get=>(string)GetValue(TextProperty);set=>SetValue(TextProperty,value);}
 public double FontSize{get=>(double)GetValue(FontSizeProperty);set=>SetValue(FontSizeProperty,value);}
 public TextTrimming TextTrimming{get;set;}
 /// <summary>
 /// Without a width limit the element asks for 200 wide.
 /// </summary>
 protected override Size MeasureOverride(Size available)=>new(double.IsInfinity(available.Width)?200:available.Width,FontSize*1.4);
 readonly DispatcherTimer scroll=new(){Interval=TimeSpan.FromMilliseconds(160)};
 BitmapSource? pixels;
 string rendered="";
 double offset;
 /// <summary>
 /// Every 160 ms the offset grows by 2, but only while the element is loaded, visible and
 /// overflowing.
 /// </summary>
 public ClassicLedText(){RenderOptions.SetBitmapScalingMode(this,BitmapScalingMode.NearestNeighbor);Loaded+=(_,_)=>scroll.Start();Unloaded+=(_,_)=>scroll.Stop();scroll.Tick+=(_,_)=>{if(IsVisible&&pixels is not null&&pixels.Width*(FontSize/11)>ActualWidth){offset+=2;InvalidateVisual();}};}
 protected override void OnRender(DrawingContext dc){
  var text=Text??"";
  // Re-rendered only when the text changes, which also resets scrolling; empty text draws a space.
  if(pixels is null||rendered!=text){rendered=text;offset=0;var formatted=new FormattedText(text.Length==0?" ":text,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Consolas"),11,Brushes.Lime,1);var visual=new DrawingVisual();using(var draw=visual.RenderOpen())draw.DrawText(formatted,new(0,0));var width=Math.Min(8192,Math.Max(1,(int)Math.Ceiling(formatted.WidthIncludingTrailingWhitespace)));var bitmap=new RenderTargetBitmap(width,15,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);pixels=bitmap;}
  // At FontSize 22 the scale is 2, so a 150-wide bitmap draws 300 wide; with offset 350, x = -(350
  // % 340) = -10.
  double scale=FontSize/11;double total=pixels.Width*scale;double x=total>ActualWidth?-(offset%(total+40)):0;
  // A second copy 40 units behind the first lets the loop wrap without a blank stretch.
  dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));dc.DrawImage(pixels,new Rect(x,0,total,15*scale));if(total>ActualWidth)dc.DrawImage(pixels,new Rect(x+total+40,0,total,15*scale));dc.Pop();
 }
}
