/*
 * A modal dialog edits a draft list of categories. The left list shows each category by its path,
 * and the side panel edits a name and parent heading. Every change rebuilds the list and the
 * parent choices from Categories, and the caller receives the result only when the save button
 * sets DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace FendeVio;
public sealed class CategoryEditorWindow:Window{
 readonly ListBox list=new(){DisplayMemberPath="Label"};
 readonly TextBox name=new(){MaxLength=60,Margin=new(0,5,0,12)};
 readonly ComboBox parent=new(){DisplayMemberPath="Label",Margin=new(0,5,0,12)};
 readonly TextBlock message=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,0)};
 /// <summary>
 /// Set while Reload replaces the list items, so the SelectionChanged handler ignores that
 /// selection and leaves the edit fields alone.
 /// </summary>
 bool loading;
 public List<LibraryCategory> Categories{get;private set;}
 public CategoryEditorWindow(IEnumerable<LibraryCategory> categories){
  Categories=CategoryTree.Normalize(categories);
  Title="Organize Airwave categories";Width=680;Height=500;MinWidth=460;MinHeight=400;
  WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;SetResourceReference(BackgroundProperty,"SkinBackground");SetResourceReference(ForegroundProperty,"SkinText");
  var root=new DockPanel{Margin=new(20)};Content=root;
  var intro=new TextBlock{Text="Create your own headings and subheadings. Items can belong to more than one branch.",TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,16)};
  DockPanel.SetDock(intro,Dock.Top);root.Children.Add(intro);
  var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,16,0,0)};
  DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
  var cancel=new Button{Content="Cancel",IsCancel=true};
  var save=new Button{Content="Use categories",IsDefault=true};
  // The draft is normalized once more before DialogResult true closes the dialog; Cancel closes
  // through IsCancel and skips this step.
  save.Click+=(_,_)=>{Categories=CategoryTree.Normalize(Categories);DialogResult=true;};
  buttons.Children.Add(cancel);buttons.Children.Add(save);
  var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});root.Children.Add(grid);
  list.Margin=new(0,0,16,0);grid.Children.Add(list);
  var side=new StackPanel();Grid.SetColumn(side,1);grid.Children.Add(side);
  side.Children.Add(new TextBlock{Text="Category name"});side.Children.Add(name);side.Children.Add(new TextBlock{Text="Under heading"});side.Children.Add(parent);
  var actions=new WrapPanel();
  side.Children.Add(actions);
  // Each call creates a padded button, wires its handler and appends it to the actions panel in
  // call order.
  Button Button(string label,RoutedEventHandler handler){var b=new Button{Content=label,Padding=new(10,6,10,6)};b.Click+=handler;actions.Children.Add(b);return b;}
  Button("New",(_,_)=>{list.SelectedItem=null;name.Clear();RefreshParents();name.Focus();});
  Button("Add",(_,_)=>SaveName(false));
  Button("Apply edit",(_,_)=>SaveName(true));
  // Collects the ids of every category that InBranch places in the selected branch, then removes
  // them in one pass.
  Button("Remove branch",(_,_)=>{if(list.SelectedItem is not Option option)return;var removed=Categories.Where(c=>CategoryTree.InBranch(Categories,c.Id,option.Id)).Select(c=>c.Id).ToHashSet();Categories.RemoveAll(c=>removed.Contains(c.Id));Reload();message.Text="Branch removed from this draft.";});
  side.Children.Add(message);
  // A category whose ParentId is empty matches the Top level option.
  list.SelectionChanged+=(_,_)=>{if(loading)return;if(list.SelectedItem is Option option){var selected=Categories.Single(c=>c.Id==option.Id);name.Text=selected.Name;RefreshParents(selected.Id);parent.SelectedItem=parent.Items.OfType<Option>().First(c=>c.Id==selected.ParentId);}};
  // Merging the owner's resources lets the SkinBackground and SkinText references resolve against
  // the owner's skin.
  Loaded+=(_,_)=>{if(Owner!=null)Resources.MergedDictionaries.Add(Owner.Resources);};
  Reload();
 }
 /// <summary>
 /// When except is set, categories that InBranch places in that branch are left out; SaveName runs
 /// the same check on edits. The selection always resets to Top level, so callers restore it
 /// afterwards.
 /// </summary>
 void RefreshParents(string except=""){
  var all=new[]{new Option("","Top level")}.Concat(Categories.Where(c=>!CategoryTree.InBranch(Categories,c.Id,except)||except.Length==0).Select(c=>new Option(c.Id,CategoryTree.Path(Categories,c.Id)))).ToArray();parent.ItemsSource=all;parent.SelectedIndex=0;
 }
 void Reload(string selected=""){loading=true;list.ItemsSource=Categories.Select(c=>new Option(c.Id,CategoryTree.Path(Categories,c.Id))).ToArray();list.SelectedItem=list.Items.OfType<Option>().FirstOrDefault(c=>c.Id==selected);loading=false;if(selected.Length==0){name.Clear();RefreshParents();}}
 /// <summary>
 /// New ids are category- followed by 32 hex digits; an edit with nothing selected stops with a
 /// message.
 /// </summary>
 void SaveName(bool edit){var id=edit?(list.SelectedItem as Option)?.Id??"":"category-"+Guid.NewGuid().ToString("N");if(id.Length==0){message.Text="Select a heading to edit.";return;}var parentId=(parent.SelectedItem as Option)?.Id??"";
  // An edit replaces the item at its old index, keeping list order. Reload selects the item while
  // loading is set, so the name and parent are restored here by hand.
  if(!CategoryTree.CanName(Categories,name.Text,parentId,edit?id:""))message.Text="Use a unique name under this heading (up to 60 characters).";else if(edit&&CategoryTree.InBranch(Categories,parentId,id))message.Text="Choose a parent outside this branch.";else{var item=new LibraryCategory(id,name.Text.Trim(),parentId);if(edit)Categories[Categories.FindIndex(c=>c.Id==id)]=item;else Categories.Add(item);Reload(id);RefreshParents(id);parent.SelectedItem=parent.Items.OfType<Option>().First(c=>c.Id==parentId);name.Text=item.Name;message.Text="Changes apply when you choose Use categories.";}}
 sealed record Option(string Id,string Label);
}
