/*
 * Browses a remote catalogue inside a WPF control. It keeps a breadcrumb path of pages, fetches
 * the last page's HTML through Catalog.Client, parses it into items, and shows them as card tiles
 * grouped into folders and downloadable entries. RefreshPage resets the view, rebuilds navigation
 * and crumbs, and starts the fetch. Render filters the loaded items by search text and checked
 * categories without fetching again, and ResizeTiles fits the cards into columns. A single token
 * source in request is shared: each refresh cancels the one before it, and card image previews use
 * its token. Downloads and bulk actions are passed to the host as events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Forms.Integration;
using System.Threading.Tasks;
using System.Diagnostics;

namespace ZalmeZa
{
    // Embedded catalogue page.
    class Library:UserControl
    {
        /// <summary>
        /// Breadcrumb stack whose entry 0 is the home page; Go and OpenCategory only trim entries
        /// after index 0, so the list never becomes empty and path.Last() is always the page being
        /// shown.
        /// </summary>
        readonly List<Item> path=new List<Item>{new Item{Link=Catalog.Home,Title="همه دسته‌بندی‌ها",Folder=true}};
        readonly DockPanel main=new DockPanel(), body=new DockPanel();
        readonly StackPanel groups=new StackPanel(), links=new StackPanel();
        readonly Button compact=Theme.Button("دسته‌ها",false), home=Theme.Button("همه دسته‌بندی‌ها",false);
        /// <summary>
        /// Folders found on the home page; it is replaced only when the home page loads, and it
        /// drives both the side buttons and the compact category menu.
        /// </summary>
        List<Item> categories=new List<Item>();
        /// <summary>
        /// AbsoluteUri values of the categories ticked in the compact menu; an empty set means no
        /// filtering, and Render applies it only at the top level.
        /// </summary>
        readonly HashSet<string> categoryFilter=new HashSet<string>();
        readonly DockPanel side=new DockPanel{Width=176,Background=Theme.Brush("#EEEAFE")};
        readonly ScrollViewer scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
        readonly WrapPanel crumbs=new WrapPanel();
        const string SearchHint="جست جو";
        /// <summary>
        /// Raw search text; Render normalizes it on each pass rather than storing a normalized
        /// copy.
        /// </summary>
        string query="";
        readonly InlineSearch input=new InlineSearch(SearchHint);
        readonly Button clearSearch=Theme.Button("×",false);
        readonly TextBlock summary=Theme.Label("",14), current=Theme.Label("",14), title=Theme.Label("",22);
        readonly ProgressBar busy=new ProgressBar{Height=3,IsIndeterminate=true,Foreground=Theme.Brush("#6052FF")};
        readonly Button retry=Theme.Button("تلاش دوباره",false);
        /// <summary>
        /// Source for the latest RefreshPage; Stop cancels it, Card reads its token for previews,
        /// and the finally block compares against it to tell whether a finishing request is still
        /// current.
        /// </summary>
        CancellationTokenSource request;
        /// <summary>
        /// Cards cached per item so filtering moves existing tiles instead of rebuilding them;
        /// RefreshPage clears it, so the cache lasts for one page load only.
        /// </summary>
        readonly Dictionary<Item,Button> tiles=new Dictionary<Item,Button>();
        List<Item> items=new List<Item>();
        /// <summary>
        /// True only once the current page's items are parsed; until then SetQuery stores text
        /// without rendering, and the visibility handler uses it to load on first show.
        /// </summary>
        bool ready;

        public Library()
        {
            Theme.Apply(this); Content=main;

            DockPanel header=new DockPanel{Background=Theme.Gradient,MinHeight=94};
            DockPanel brand=new DockPanel();
            // Action widths adapt with the host pane. MinWidth would force stair-stepping.
            StackPanel actions=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(8,0,8,0)};
            Image chair=new Image{Source=RibbonIcon.Create(48,"ZalmeZa.LibraryIcon.png"),Width=48,Height=48,Margin=new Thickness(10)};
            Add(brand,chair,Dock.Left);
            Button refresh=Theme.CenteredButton("تازه‌سازی");
            actions.Children.Add(refresh);
            Button bulk=Theme.Button("دانلود کل مجموعه",false); actions.Children.Add(bulk);
            // The page is reloaded after the bulk event so cards are rebuilt and their labels are
            // computed again from Transfer.FindFolder.
            bulk.Click+=(s,e)=>{BulkRequested?.Invoke();RefreshPage();};
            StackPanel names=new StackPanel{Margin=new Thickness(4,8,4,8),VerticalAlignment=VerticalAlignment.Center};
            foreach(TextBlock caption in new[]{Theme.Label("کتابخانه فمیلی",22),Theme.Label("کاتالوگ نمونه",14)}){
                caption.TextWrapping=TextWrapping.Wrap; caption.TextTrimming=TextTrimming.CharacterEllipsis;
                caption.Foreground=Brushes.White; names.Children.Add(caption);
            }
            brand.Children.Add(names);
            Add(header,actions,Dock.Right);
            header.Children.Add(brand);
            Add(main,header,Dock.Top);

            DockPanel bottom=new DockPanel();
            Add(bottom,Theme.Label("CATALOG.EXAMPLE",14),Dock.Right);
            bottom.Children.Add(summary);
            Add(main,bottom,Dock.Bottom);

            Add(side,Theme.Label("کتابخانه",20),Dock.Top);
            Add(side,home,Dock.Top);
            side.Children.Add(new ScrollViewer{Content=links,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
            Add(main,side,Dock.Left);
            main.Children.Add(body); body.Margin=new Thickness(8);
            Add(body,compact,Dock.Top);
            compact.Click+=(sender,args)=>ShowCategoryMenu();
            // Match InlineSearch's height: adding border height to a forced 38px
            // control pushes the glyphs down instead of aligning the boxes exactly.
            DockPanel findRow=new DockPanel();
            clearSearch.ToolTip="پاک کردن جست‌وجو";
            clearSearch.Visibility=Visibility.Collapsed;
            clearSearch.Click+=(s,e)=>SetQuery("");
            Add(findRow,clearSearch,Dock.Left);
            // Removing the font mappings keeps this control's WPF font settings from being pushed
            // into the hosted WinForms search box, so it keeps its own font.
            WindowsFormsHost host=new WindowsFormsHost{Height=24,VerticalAlignment=VerticalAlignment.Center};
            host.PropertyMap.Remove("FontFamily"); host.PropertyMap.Remove("FontSize");
            host.PropertyMap.Remove("FontStyle"); host.PropertyMap.Remove("FontWeight");
            host.Child=input;
            Border box=new Border{CornerRadius=new CornerRadius(10),BorderThickness=new Thickness(1),
                BorderBrush=Theme.Brush("#7465FF"),Background=Brushes.White,Margin=new Thickness(3),
                Padding=new Thickness(10,4,10,4),MinHeight=38,Child=host};
            // The host is smaller than the rounded box, so clicks on the box padding are sent to
            // the input explicitly.
            box.MouseLeftButtonDown+=(s,e)=>input.Focus();
            // Typing and programmatic changes both arrive here; see SetQuery for how the two are
            // kept to one path.
            input.TextChanged+=(s,e)=>SetQuery(input.Text);
            findRow.Children.Add(box);
            Add(body,findRow,Dock.Top);
            Add(body,crumbs,Dock.Top); Add(body,title,Dock.Top);
            Add(body,busy,Dock.Top); Add(body,retry,Dock.Top);
            // Both stay hidden until a refresh starts; busy shows during a fetch and retry only
            // after a failed one.
            retry.Visibility=busy.Visibility=Visibility.Collapsed;
            scroll.Content=groups; body.Children.Add(scroll);
            // Two breakpoints: at 360 px or less the header shrinks its buttons, icon and title.
            // At 820 px or more the side pane replaces the compact category button. For example,
            // at 600 px the header is normal size, the side pane is collapsed and the compact
            // button is shown.
            SizeChanged+=(s,e)=>{
                bool compactHeader=ActualWidth<=360;
                actions.Margin=new Thickness(compactHeader?4:8,0,compactHeader?4:8,0);
                foreach(Button action in actions.Children){
                    action.FontSize=compactHeader?13:14;
                    action.Padding=new Thickness(compactHeader?6:10,6,compactHeader?6:10,6);
                }
                chair.Width=chair.Height=compactHeader?32:48; chair.Margin=new Thickness(compactHeader?5:10);
                ((TextBlock)names.Children[0]).FontSize=compactHeader?18:22;
                bool wide=ActualWidth>=820;
                side.Visibility=wide?Visibility.Visible:Visibility.Collapsed;
                compact.Visibility=wide?Visibility.Collapsed:Visibility.Visible;
            };
            // Tile widths depend on the scroll viewer's width, so every resize of it lays the
            // columns out again.
            scroll.SizeChanged+=(s,e)=>ResizeTiles();
            refresh.Click+=(s,e)=>RefreshPage(); retry.Click+=(s,e)=>RefreshPage();
            home.Click+=(s,e)=>Go(0);
            // Hiding cancels the in-flight fetch, and showing loads only if nothing is loaded yet.
            // Both are skipped while RecreatingSurface is set, so rebuilding the host keeps the
            // path, items and scroll position.
            IsVisibleChanged+=(s,e)=>{
                if(RecreatingSurface) return;
                if(!IsVisible) Stop(); else if(!ready) RefreshPage();
            };
        }

        /// <summary>
        /// Sets the dock edge before adding. DockPanel places children in the order they are added,
        /// so the order of the constructor's Add calls decides the layout, and the last plain child
        /// fills the rest.
        /// </summary>
        static void Add(DockPanel parent,UIElement child,Dock edge){DockPanel.SetDock(child,edge);parent.Children.Add(child);}
        void SetQuery(string value)
        {
            // When the box text differs, this only writes the box and returns. The box's
            // TextChanged handler then calls back with matching text, and that second call applies
            // the query, so the update logic runs once either way.
            if(input.Text!=value){input.Text=value;return;}
            query=value;clearSearch.Visibility=value.Length==0?Visibility.Collapsed:Visibility.Visible;
            // Before a page is loaded the query is only stored; RefreshPage's own Render applies
            // it later.
            if(ready) Render();
        }

        internal event Action BulkRequested;
        internal void SetStatus(string text){summary.Text=text;}
        /// <summary>Keep navigation and scroll position while rebuilding the interop host.</summary>
        internal bool RecreatingSurface{get;set;}
        internal double ScrollOffset{get{return scroll.VerticalOffset;}}
        /// <summary>
        /// Paired with ScrollOffset so the host can restore position after a rebuild. UpdateLayout
        /// runs first so the scroll extent is measured; otherwise the offset would be clamped to a
        /// stale or zero extent.
        /// </summary>
        internal void RestoreScroll(double offset)
        {
            UpdateLayout(); scroll.ScrollToVerticalOffset(offset);
        }
        /// <summary>
        /// Builds a new menu on every open from the current categories and categoryFilter, so the
        /// check marks always reflect the filter set.
        /// </summary>
        void ShowCategoryMenu()
        {
            ContextMenu menu=new ContextMenu{FontFamily=FontFamily,FontSize=14,FlowDirection=FlowDirection.RightToLeft,
                PlacementTarget=compact,Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom,MaxHeight=420,
                Background=Brushes.White,BorderBrush=Theme.Brush("#DCD7FA"),BorderThickness=new Thickness(1),Padding=new Thickness(6)};
            // Replaces the default menu chrome with a rounded border and a hidden scroll bar;
            // MaxHeight 420 makes long category lists scroll inside it.
            menu.Template=(ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ContextMenu'>"+
                "<Border Background='White' BorderBrush='#DCD7FA' BorderThickness='1' CornerRadius='12' Padding='6'>"+
                "<ScrollViewer VerticalScrollBarVisibility='Hidden' HorizontalScrollBarVisibility='Disabled' CanContentScroll='False'>"+
                "<ItemsPresenter/></ScrollViewer></Border></ControlTemplate>");
            // A real checkbox keeps the menu open while several categories are toggled.
            menu.Resources[typeof(MenuItem)]=XamlReader.Parse(
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='MenuItem'>"+
                "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='MenuItem'>"+
                "<Border x:Name='item' Background='Transparent' CornerRadius='8' Margin='2' Padding='{TemplateBinding Padding}'>"+
                "<Grid MinWidth='155' FlowDirection='LeftToRight'><Grid.ColumnDefinitions><ColumnDefinition Width='22'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>"+
                "<Border x:Name='square' Width='16' Height='16' BorderThickness='1' BorderBrush='#887EC4' Background='White' CornerRadius='3' VerticalAlignment='Center'>"+
                "<TextBlock x:Name='check' Text='✓' FontSize='12' Foreground='#6052FF' FontWeight='Bold' Visibility='Collapsed' HorizontalAlignment='Center' VerticalAlignment='Center'/>"+
                "</Border><ContentPresenter Grid.Column='1' FlowDirection='RightToLeft' HorizontalAlignment='Right' Margin='6,0' ContentSource='Header' VerticalAlignment='Center'/></Grid></Border>"+
                "<ControlTemplate.Triggers>"+
                "<Trigger Property='IsCheckable' Value='False'><Setter TargetName='square' Property='Visibility' Value='Hidden'/></Trigger>"+
                "<Trigger Property='IsChecked' Value='True'><Setter TargetName='check' Property='Visibility' Value='Visible'/><Setter TargetName='item' Property='Background' Value='#EEEAFE'/></Trigger>"+
                "<Trigger Property='IsHighlighted' Value='True'><Setter TargetName='item' Property='Background' Value='#E7E2FF'/></Trigger>"+
                "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
            MenuItem all=new MenuItem{Header="همه دسته‌بندی‌ها",FontWeight=FontWeights.SemiBold};
            // Clears every ticked category and returns home, which also reloads the home page.
            all.Click+=(s,e)=>{categoryFilter.Clear();Go(0);};
            menu.Items.Add(all);
            foreach(Item category in categories){
                MenuItem entry=new MenuItem{Header=ShortTitle(category),IsCheckable=true,
                    IsChecked=categoryFilter.Contains(category.Link.AbsoluteUri),StaysOpenOnClick=true,
                    Padding=new Thickness(10,5,10,5)};
                entry.Click+=(s,e)=>{
                    if(entry.IsChecked) categoryFilter.Add(category.Link.AbsoluteUri);
                    else categoryFilter.Remove(category.Link.AbsoluteUri);
                    // The filter applies only at the top level, so inside a folder a toggle jumps
                    // home to make it visible; at home a re-render is enough.
                    if(path.Count>1) Go(0); else Render();
                };
                menu.Items.Add(entry);
            }
            // The style is assigned to each item explicitly instead of relying on the implicit
            // resource lookup.
            foreach(object child in menu.Items) ((MenuItem)child).Style=(Style)menu.Resources[typeof(MenuItem)];
            menu.IsOpen=true;
        }

        /// <summary>
        /// Only cancels; the cancelled RefreshPage still reaches its finally block and hides the
        /// progress bar if no newer request has replaced it.
        /// </summary>
        public void Stop(){ if(request!=null)request.Cancel(); }
        void Go(int index)
        {
            // Keeps entries 0 through index. For example, with 4 entries, Go(1) removes 2 and
            // leaves home plus the first folder; then it clears the search and reloads.
            path.RemoveRange(index+1,path.Count-index-1);
            SetQuery("");
            RefreshPage();
        }
        static string ShortTitle(Item item)
        {
            // Shortens titles for the side buttons and menu; the final Trim removes spaces left
            // behind by the cuts.
            string label=item.Title.Trim();
            if(label.StartsWith("فمیلی ")) label=label.Substring(5);
            if(label.EndsWith(" رویت")) label=label.Substring(0,label.Length-5);
            return label.Trim();
        }
        /// <summary>
        /// Compares by Link against every entry after home, so a category stays highlighted while
        /// any of its subfolders is open.
        /// </summary>
        bool SelectedCategory(Item category){return path.Skip(1).Any(x=>x.Link==category.Link);}
        void OpenCategory(Item category)
        {
            // Sidebar jumps replace everything after home instead of nesting under the current
            // folder.
            path.RemoveRange(1,path.Count-1); path.Add(category); SetQuery(""); RefreshPage();
        }
        // The navigation pane receives one button per top-level category.
        void Navigation()
        {
            links.Children.Clear();
            // Home is highlighted only when no folder is open.
            home.Background=path.Count==1?Theme.Brush("#DDD7FF"):Brushes.White;
            foreach(Item category in categories){
                Button button=Theme.Button(ShortTitle(category),false);
                button.ToolTip=category.Title;
                button.Background=SelectedCategory(category)?Theme.Brush("#D8D1FF"):Brushes.Transparent;
                button.BorderThickness=new Thickness(0);
                button.Click+=(s,e)=>OpenCategory(category);
                links.Children.Add(button);
            }
        }
        /// <summary>
        /// Async void, so callers never wait. The UI is reset before the first await, so a new call
        /// always clears what an older, still-running call drew.
        /// </summary>
        public async void RefreshPage()
        {
            Navigation();
            // The previous request is cancelled before the new source becomes current; older calls
            // still finishing then fail the request==source check.
            Stop(); var source=new CancellationTokenSource(); request=source; var token=source.Token;
            ready=false;
            // Cached cards hold preview loads tied to the old token, so they are dropped and
            // Render creates new ones with the new token.
            tiles.Clear();
            groups.Children.Clear(); crumbs.Children.Clear(); scroll.ScrollToTop();
            retry.Visibility=Visibility.Collapsed; busy.Visibility=Visibility.Visible;
            for(int index=0;index<path.Count;index++){
                int n=index;
                Button button=Theme.Button(path[index].Title,false);
                // n copies the loop index because a lambda capturing index would see its final
                // value.
                button.Click+=(s,e)=>Go(n);
                // Crumbs are shown only below home; at the top level the loop builds buttons that
                // are never added.
                if(path.Count>1) crumbs.Children.Add(button);
            }
            if(path.Count>1){
                Button back=Theme.Button("بازگشت",false);
                // path.Count is read at click time, so Back goes to the parent of whatever page is
                // current then.
                back.Click+=(s,e)=>Go(path.Count-2);
                crumbs.Children.Add(back);
            }
            Item page=path.Last(); current.Text=page.Title;
            title.Text=path.Count==1?"دسته‌بندی‌ها":page.Title;
            summary.Text="در حال دریافت اطلاعات…";
            try
            {
                using(HttpResponseMessage response=await Catalog.Client.GetAsync(page.Link,token))
                {
                    response.EnsureSuccessStatusCode();
                    // The body read takes no token, so cancellation is checked again before the
                    // parsed items can overwrite the current list.
                    string html=await response.Content.ReadAsStringAsync(); token.ThrowIfCancellationRequested();
                    items=Catalog.Parse(html,page.Link);
                    // Each item records the title of the page it was listed on.
                    foreach(Item item in items) item.Category=page.Title;
                }
                // Only the home page defines the category list; Navigation runs again so the new
                // buttons appear.
                if(page.Link==Catalog.Home){categories=items.Where(x=>x.Folder).ToList();Navigation();}
                ready=true; Render();
            }
            catch(OperationCanceledException) when(token.IsCancellationRequested) {}
            catch(Exception error)
            {
                // Errors are reported only for a request that is still current; cancelled requests
                // end silently, and the full message is kept in the tooltip.
                if(!token.IsCancellationRequested){
                    summary.Text="خواندن صفحه ممکن نشد"; summary.ToolTip=error.Message;
                    retry.Visibility=Visibility.Visible;
                }
            }
            finally{ if(request==source) busy.Visibility=Visibility.Collapsed; }
        }
        /// <summary>
        /// Example: "Ab C" with a zero-width non-joiner inside becomes "abc"; both the query and
        /// titles pass through this, so matching ignores case, spacing and letter variants.
        /// </summary>
        internal static string Normalize(string value)
        {
            // Unify Arabic and Persian yeh/keheh; ignore whitespace and zero-width non-joiners.
            string unified=value.Replace('ي','ی').Replace('ك','ک');
            return new string(unified.Where(c=>!char.IsWhiteSpace(c)&&c!='\u200C').ToArray()).ToLowerInvariant();
        }
        void Render()
        {
            groups.Children.Clear();
            // An item must contain the normalized query. At the top level, when categories are
            // ticked, folders must also be in categoryFilter, while non-folder items are never
            // hidden by it.
            string filter=Normalize(query);
            // While one folder is open, the top navigation already names it.
            List<Item> visible=items.Where(x=>Normalize(x.Title).Contains(filter)
                && (path.Count>1 || categoryFilter.Count==0 || !x.Folder || categoryFilter.Contains(x.Link.AbsoluteUri))).ToList();
            // Distinguishes an empty page from a page where the filter matched nothing.
            summary.Text=visible.Count>0?visible.Count+" مورد":items.Count==0?"این صفحه هنوز موردی ندارد.":"موردی پیدا نشد";
            foreach(var group in visible.GroupBy(x=>x.Folder))
            {
                // Section headings appear only when both folders and non-folders are visible; a
                // single kind is shown without a heading.
                if(visible.Any(x=>x.Folder) && visible.Any(x=>!x.Folder)) groups.Children.Add(Theme.Label(group.Key?"زیردسته‌ها":"فمیلی‌ها",18));
                WrapPanel panel=new WrapPanel(); groups.Children.Add(panel);
                foreach(Item item in group){
                    Button tile;
                    // Cards are reused across renders of the same page, so their pictures and
                    // download state survive a filter change.
                    if(!tiles.TryGetValue(item,out tile)){
                        tile=Card(item);
                        tiles[item]=tile;
                    }
                    // A filter is only a view; it must not recreate nor drop pictures.
                    (tile.Parent as Panel)?.Children.Remove(tile);
                    // The tile is detached from its old panel first, because a WPF element can
                    // have only one parent.
                    panel.Children.Add(tile);
                }
            }
            ResizeTiles();
        }
        void ResizeTiles(){
            // Example: a viewer 700 px wide gives width 680 and 3 columns (680/225), so each tile
            // gets 680/3-8, about 218.7 px. Tiles filtered out of the view are resized too.
            double width=Math.Max(1,scroll.ActualWidth-20);
            int columns=Math.Max(1,(int)(width/225));
            foreach(Button tile in tiles.Values) tile.Width=Math.Max(1,width/columns-8);
        }
        /// <summary>
        /// Builds one tile: a picture area with a placeholder, the title, an action strip, and for
        /// non-folder items a button that opens the downloaded folder.
        /// </summary>
        Button Card(Item item)
        {
            Button card=Theme.Button("",false); card.HorizontalContentAlignment=HorizontalAlignment.Stretch;
            card.Padding=new Thickness(6);
            StackPanel stack=new StackPanel(); card.Content=stack;
            Grid photoBox=new Grid{Height=138,Background=Theme.Brush("#F6F7FB")};
            TextBlock placeholder=Theme.Label("تصویر در دسترس نیست",14);
            placeholder.HorizontalAlignment=HorizontalAlignment.Center; placeholder.VerticalAlignment=VerticalAlignment.Center;
            photoBox.Children.Add(placeholder);
            Image photo=new Image{Stretch=Stretch.Uniform}; photoBox.Children.Add(photo);
            stack.Children.Add(photoBox);
            // Not awaited; it uses the current request's token, so leaving the page cancels
            // pending picture loads.
            Preview(photo,placeholder,item.Photo,request.Token);
            TextBlock name=Theme.Label(item.Title,16); name.FontWeight=FontWeights.Bold; name.TextWrapping=TextWrapping.Wrap;
            name.TextTrimming=TextTrimming.CharacterEllipsis; name.TextAlignment=TextAlignment.Center; name.ToolTip=item.Title;
            stack.Children.Add(name);
            TextBlock label=Theme.Label(item.Folder?"مشاهده موارد":"دانلود و بارگذاری",14);
            label.Foreground=Brushes.White; label.TextAlignment=TextAlignment.Center;
            stack.Children.Add(new Border{Child=label,Background=Theme.Gradient,CornerRadius=new CornerRadius(10)});
            if(!item.Folder){
                Button folder=Theme.CenteredButton("نمایش در پوشه");
                folder.Margin=new Thickness(0,3,0,0); folder.Visibility=Visibility.Collapsed;
                stack.Children.Add(folder);
                // Download state is read from Transfer.FindFolder on card creation, after each
                // download click, and when the folder button finds nothing.
                Action update=()=>{bool downloaded=Transfer.FindFolder(item)!=null;
                    folder.Visibility=downloaded?Visibility.Visible:Visibility.Collapsed;
                    label.Text=downloaded?"جانمایی فمیلی":"دانلود و بارگذاری";};
                update();
                folder.Click+=(sender,args)=>{
                    // Marking the click handled stops it bubbling to the card's own Click, which
                    // would otherwise request a download.
                    args.Handled=true; string existing=Transfer.FindFolder(item);
                    // The folder has disappeared since the card was built, so the button and label
                    // are brought back in line.
                    if(existing==null){update();return;}
                    try{Process.Start(new ProcessStartInfo(existing){UseShellExecute=true});}
                    catch(Exception error){SetStatus(error.Message);}
                };
                // Non-folder cards return here, so the handler below is attached only to folder
                // cards.
                card.Click+=(sender,args)=>{DownloadRequested?.Invoke(item);update();};
                return card;
            }
            card.Click+=(s,e)=>{
                if(item.Folder){
                    // A folder already in the path is reached by trimming back to it instead of
                    // adding it twice.
                    int existing=path.FindIndex(x=>x.Link==item.Link);
                    if(existing>=0){Go(existing);return;}
                    path.Add(item); SetQuery(""); RefreshPage(); return;
                }
                DownloadRequested?.Invoke(item);
            };
            return card;
        }
        internal event Action<Item> DownloadRequested;
        /// <summary>
        /// Fetches a picture into an Image. Any failure is swallowed, which leaves the placeholder
        /// visible. DecodePixelWidth 400 limits memory per tile. With OnLoad the stream is read
        /// fully at EndInit, so disposing it afterwards is fine, and Freeze makes the bitmap
        /// read-only.
        /// </summary>
        internal static async Task Preview(Image image,TextBlock fallback,Uri uri,CancellationToken token)
        {
            try{
                if(uri==null) return;
                using(HttpResponseMessage response=await Catalog.Client.GetAsync(uri,token)){
                    response.EnsureSuccessStatusCode();
                    byte[] bytes=await response.Content.ReadAsByteArrayAsync();
                    using(MemoryStream stream=new MemoryStream(bytes))
                    {
                        // The byte read takes no token, so cancellation is checked before decoding
                        // and before a stale page's image is set.
                        token.ThrowIfCancellationRequested();
                        BitmapImage bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;
                        bitmap.DecodePixelWidth=400;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();
                        image.Source=bitmap;fallback.Visibility=Visibility.Collapsed;
                        return;
                    }
                }
            }
            catch(Exception){}
        }
    }
}
