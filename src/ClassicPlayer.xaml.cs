/*
 * Converts a zero-based index into a numbered label.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace FendeVio;
public sealed class ClassicNumber:IValueConverter{
 /// <summary>
 /// 0 becomes "1." and 4 becomes "5."; ConvertBack changes nothing.
 /// </summary>
 public object Convert(object value,Type type,object parameter,CultureInfo culture)=>(System.Convert.ToInt32(value)+1)+".";
 public object ConvertBack(object value,Type type,object parameter,CultureInfo culture)=>Binding.DoNothing;
}
public partial class ClassicPlayer:UserControl{public ClassicPlayer()=>InitializeComponent();}
