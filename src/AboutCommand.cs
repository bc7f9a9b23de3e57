/*
 * Shows a modal about dialog from a ribbon command: AboutCommand creates an AboutWindow, parents
 * it to the Revit main window and blocks until it closes. The window builds its whole visual tree
 * in code: a rounded card holding a scrolling stack of a title, an accent rule, a description
 * panel, three link cards and a close button. Each link card opens its address through the shell
 * when its button or any other part of the card is clicked, and reports failures in a message box.
 */
using System;

using System.IO;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Input;

using System.Windows.Media;

using System.Windows.Media.Imaging;

using Autodesk.Revit.Attributes;

using Autodesk.Revit.UI;

using WpfBrushes = System.Windows.Media.Brushes;

using WpfFont = System.Windows.Media.FontFamily;



namespace ZalmeZa

{

    /// <summary>
    /// ReadOnly suits a command that only shows UI and never changes the model.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]

    public class AboutCommand : IExternalCommand
    {
        public Result Execute(

                ExternalCommandData data,

                ref string message,

                Autodesk.Revit.DB.ElementSet elements)
        {
            AboutWindow window = new AboutWindow();

            // Setting the Win32 owner to Revit's main window keeps the dialog above Revit and
            // gives CenterOwner a window to center on.
            new System.Windows.Interop.WindowInteropHelper(window)
                .Owner = data.Application.MainWindowHandle;

            // ShowDialog blocks the command until the window closes; the dialog result is ignored
            // and the command always reports success.
            window.ShowDialog();

            return Result.Succeeded;
        }
    }



    sealed class AboutWindow : Window
    {
        public AboutWindow()
        {
            Theme.Apply(this);

            Icon = RibbonIcon.Create(
                32, "GarvizoBim.About.info.png");

            Title = "GARVIZO BIM";

            Width = 540;

            // Width is fixed while height follows the content, and the Max values cap both at the
            // work area, so a tall stack scrolls inside the ScrollViewer instead of running off
            // screen.
            SizeToContent = SizeToContent.Height;

            MaxWidth = SystemParameters.WorkArea.Width;

            MaxHeight = SystemParameters.WorkArea.Height;

            // A borderless, transparent window lets the rounded shell Border draw the visible
            // outline; WPF only allows AllowsTransparency together with WindowStyle.None, so these
            // two settings must stay together.
            WindowStyle = WindowStyle.None;

            AllowsTransparency = true;

            Background = WpfBrushes.Transparent;

            ResizeMode = ResizeMode.NoResize;

            ShowInTaskbar = false;

            WindowStartupLocation = WindowStartupLocation.CenterOwner;



            StackPanel stack = new StackPanel();

            // The 8-unit margin leaves transparent space around the card so its drop shadow is not
            // clipped at the window edge.
            Border shell = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(16),

                Margin = new Thickness(8),

                Padding = new Thickness(20),

                Background = Theme.Brush("#F8F8FF"),

                BorderThickness = new Thickness(1),
                BorderBrush = Theme.Brush("#DDD8FF")
            };

            shell.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 9,

                ShadowDepth = 2,

                Opacity = .16
            };

            // Horizontal scrolling is disabled so children are measured to the available width,
            // which lets long link text trim with an ellipsis instead of widening the card.
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility =
                    ScrollBarVisibility.Disabled,
                Content = stack
            };

            shell.Child = scroll;
            Content = shell;

            TextBlock title = Theme.Label("GARVIZO BIM", 40);

            title.FlowDirection = FlowDirection.LeftToRight;

            title.FontFamily = new WpfFont("Segoe UI");

            title.TextAlignment = TextAlignment.Center;

            title.FontWeight = FontWeights.Bold;

            stack.Children.Add(title);

            Border rule = new Border
            {
                Width = 118,

                Height = 3,

                CornerRadius = new System.Windows.CornerRadius(2),

                Background = Theme.Gradient,

                Margin = new Thickness(0, 4, 0, 14)
            };

            stack.Children.Add(rule);

            TextBlock description = Theme.Label(
                "مجموعه ابزارهای حرفه\u200cای رویت " +
                "برای افزایش سرعت، دقت و بهره\u200cوری " +
                "در مدل\u200cسازی BIM", 16);

            description.TextAlignment = TextAlignment.Center;

            stack.Children.Add(new Border
            {
                CornerRadius = new System.Windows.CornerRadius(10),
                Background = Theme.Brush("#EFEBFF"),

                Padding = new Thickness(10, 6, 10, 6),

                Margin = new Thickness(0, 0, 0, 12),
                Child = description
            });

            // Each LinkCard call passes an icon key that selects an embedded PNG, then the display
            // title, the address to open and the button caption.
            stack.Children.Add(LinkCard(
                "web", "ورود به سایت misavio بیم",

                "https://www.garvizo-bim.example/", "ورود به سایت"));

            stack.Children.Add(LinkCard(
                "telegram", "کانال تلگرام آرمان نیکو",

                "https://t.me/garvizo_channel/", "مشاهده کانال"));

            stack.Children.Add(LinkCard(
                "insta", "پیج اینستاگرام misavio بیم",

                "https://www.instagram.com/garvizo_page", "مشاهده پیج"));

            Button close = Theme.Button("بستن", true);

            close.Width = 106;

            // IsCancel makes the Escape key trigger this button, so Escape closes the dialog the
            // same way a click does.
            close.IsCancel = true;

            close.HorizontalAlignment = System.Windows
                .HorizontalAlignment.Left;

            close.Margin = new Thickness(0, 12, 0, 0);

            close.Click += delegate { Close(); };

            stack.Children.Add(close);
        }



        /// <summary>
        /// Builds one clickable card: a four-column grid of action button, divider, title and
        /// address text, and icon, wrapped in a rounded Border.
        /// </summary>
        Border LinkCard(string icon, string title,

                        string url, string action)
        {
            // The grid's flow is pinned left to right so the column order below holds whatever the
            // window's flow direction: 114 for the button, 1 for the divider line, the remaining
            // width for text and 50 for the 46-unit icon.
            Grid shape = new Grid
            {
                FlowDirection = FlowDirection.LeftToRight
            };

            foreach (GridLength width in new[]
                {
                    new GridLength(114),
                    new GridLength(1),
                    new GridLength(1, GridUnitType.Star),
                    new GridLength(50)
                })
                shape.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = width });
            Button button = Theme.CenteredButton(action);
            button.Foreground = Theme.Brush("#5548F5");
            button.BorderBrush = Theme.Brush("#9B8EFF");
            button.FlowDirection = FlowDirection.RightToLeft;
            button.Cursor = Cursors.Hand;
            button.VerticalAlignment = System.Windows
                .VerticalAlignment.Center;

            Border card = new Border
            {
                Child = shape,

                CornerRadius = new System.Windows.CornerRadius(12),
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(8),
                Background = WpfBrushes.White,

                BorderThickness = new Thickness(1),
                BorderBrush = Theme.Brush("#DDD8FF"),

                Cursor = Cursors.Hand
            };

            // Shared by the button and the card so both routes open the same address; with
            // UseShellExecute the default handler for the URL is launched, and any exception is
            // shown as an information box owned by this window rather than propagating from the
            // event handler.
            Action open = delegate
            {
                try
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(url)
                        { UseShellExecute = true });
                }
                catch (Exception exception)
                {
                    MessageBox.Show(this, exception.Message,
                        "باز کردن لینک",

                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            };

            button.Click += delegate (object s, RoutedEventArgs e)
            {
                e.Handled = true;
                open();
            };

            card.MouseLeftButtonUp += delegate (object s,
                MouseButtonEventArgs e)
            {
                // The card also receives mouse-up from clicks on its button; skipping it while the
                // pointer is over the button keeps one click from opening the address twice.
                if (!button.IsMouseOver)
                {
                    e.Handled = true;
                    open();
                }
            };

            shape.Children.Add(button);

            Border divider = new Border
            {
                Background = Theme.Brush("#DDD8FF"),
                Margin = new Thickness(0, 9, 0, 9)
            };

            Grid.SetColumn(divider, 1);

            shape.Children.Add(divider);

            StackPanel text = new StackPanel
            {
                VerticalAlignment = System.Windows
                    .VerticalAlignment.Center
            };

            Grid.SetColumn(text, 2);

            shape.Children.Add(text);

            TextBlock name = Theme.Label(title, 15);

            name.FlowDirection = FlowDirection.RightToLeft;

            name.HorizontalAlignment = System.Windows
                .HorizontalAlignment.Right;

            name.TextAlignment = TextAlignment.Right;

            name.FontWeight = FontWeights.SemiBold;

            text.Children.Add(name);

            // The address stays on one line and is trimmed with an ellipsis when too long, with
            // the full text available in the tooltip.
            TextBlock link = Theme.Label(url, 12);

            link.FlowDirection = FlowDirection.LeftToRight;

            link.TextAlignment = TextAlignment.Right;

            link.TextWrapping = TextWrapping.NoWrap;

            link.TextTrimming = TextTrimming.CharacterEllipsis;

            link.ToolTip = url;

            text.Children.Add(link);

            // The icon comes from an embedded resource whose name is built from the icon key, so
            // every key passed in needs a matching PNG resource.
            using (Stream stream = typeof(AboutWindow).Assembly

                .GetManifestResourceStream(
                    "GarvizoBim.About." + icon + ".png"))
            {
                BitmapImage image = new BitmapImage();

                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed at
                // the end of the using block; Freeze then makes the bitmap immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();

                Image picture = new Image
                {
                    Source = image,

                    Width = 46,
                    Height = 46,
                    Stretch = Stretch.Uniform
                };

                Grid.SetColumn(picture, 3);

                shape.Children.Add(picture);
            }

            return card;
        }



        void Close(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
