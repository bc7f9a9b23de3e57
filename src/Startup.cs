/*
 * Wires the add-in into Revit at startup: it creates the placement handler with its external event
 * and the library pane with its dock host, registers the dockable pane, hooks Idling and builds
 * two ribbon panels. A download request from the pane opens a Transfer dialog and, on success,
 * hands the chosen file to Placement through the external event. After placement, PlacementEnded
 * sets a flag that the next Idling pass consumes to renew the dock host. OpenLibrary is the ribbon
 * command that shows the pane.
 */
using System;

using System.Windows;

using System.Windows.Interop;

using Autodesk.Revit.Attributes;

using Autodesk.Revit.UI;

using Autodesk.Revit.UI.Events;



namespace ZalmeZa

{

    public class Startup : IExternalApplication, IDockablePaneProvider

    {
        internal static readonly DockablePaneId Id =

            new DockablePaneId(new Guid("ccb05f1b-9648-4d2e-8fa8-f0a3f45dc931"));



        /// <summary>
        /// Set by the placement handler and cleared by the next Idling callback, so the dock host
        /// is renewed at most once per placement.
        /// </summary>
        static bool refreshAfterPlacement;

        static LibraryDock DockHost;

        internal static IntPtr Owner;

        internal static Placement Handler;

        internal static ExternalEvent Event;

        internal static Library Pane;



        public void SetupDockablePane(

            DockablePaneProviderData data)

        {
            // DockHost must already exist when this runs; OnStartup creates it before
            // RegisterDockablePane.
            data.FrameworkElement = DockHost;
            data.VisibleByDefault = false;

            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right,

                MinimumWidth = 300
            };
        }



        static void Download(Item item)

        {
            // A non-null FilePath means an earlier placement request has not run yet, so a second
            // download is refused with a status message.
            if (Handler.FilePath != null)
            {
                Pane.SetStatus(

                    "درخواست جانمایی در انتظار رویت است.");

                return;
            }



            Transfer window = new Transfer(item);

            new WindowInteropHelper(window).Owner = Owner;



            if (window.ShowDialog() == true)
            {
                Handler.FilePath = window.Selected;

                // If Revit does not accept the request, FilePath is cleared so later downloads are
                // not blocked.
                if (Event.Raise() != ExternalEventRequest.Accepted)
                {
                    Handler.FilePath = null;

                    Pane.SetStatus(

                        "رویت آماده بارگذاری نیست. دوباره تلاش کنید.");
                }
            }
        }



        internal static void PlacementEnded()
        {
            // Ask Revit Idling for one later safe pass.
            refreshAfterPlacement = true;
        }



        static void RefreshPlacementSurface(
            object sender, IdlingEventArgs args)
        {
            if (!refreshAfterPlacement)
                return;

            refreshAfterPlacement = false;

            DockHost.Renew();
        }



        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                // Creating a tab that already exists throws ArgumentException, which is ignored so
                // startup continues with the existing tab.
                app.CreateRibbonTab("GARVIZO Tools");
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }

            Owner = app.MainWindowHandle;

            Handler = new Placement();

            Event = ExternalEvent.Create(Handler);

            Pane = new Library();

            DockHost = new LibraryDock(Pane);

            Pane.DownloadRequested += Download;

            // Bulk requests open Transfer with no item and ignore its result; nothing is placed
            // afterwards.
            Pane.BulkRequested += delegate

            {
                Transfer window = new Transfer(null);

                new WindowInteropHelper(window).Owner = Owner;

                window.ShowDialog();
            };



            app.RegisterDockablePane(
                Id, "ZalmeZa", this);

            app.Idling += RefreshPlacementSurface;



            RibbonPanel panel = app.CreateRibbonPanel(

                "GARVIZO Tools", "Family Library");

            PushButtonData button = new PushButtonData(

                "GarvizoLibrary", "ZalmeZa",

                typeof(Startup).Assembly.Location,

                typeof(OpenLibrary).FullName);

            button.Image = RibbonIcon.Create(
                16, "ZalmeZa.LibraryIcon.png");

            button.LargeImage = RibbonIcon.Create(
                32, "ZalmeZa.LibraryIcon.png");

            panel.AddItem(button);

            RibbonPanel aboutPanel = app.CreateRibbonPanel(

                "GARVIZO Tools", "About");

            PushButtonData aboutButton = new PushButtonData(

                "GarvizoBimAbout", "GARVIZO BIM",

                typeof(Startup).Assembly.Location,

                typeof(AboutCommand).FullName);

            aboutButton.Image = RibbonIcon.Create(
                16, "GarvizoBim.About.info.png");

            aboutButton.LargeImage = RibbonIcon.Create(
                32, "GarvizoBim.About.info.png");

            aboutButton.ToolTip =
                "درباره مجموعه ابزارهای misavio بیم";

            aboutPanel.AddItem(aboutButton);
            return Result.Succeeded;
        }



        /// <summary>
        /// Idling is unhooked first so no refresh runs while the pane, dock host and event are
        /// being released.
        /// </summary>
        public Result OnShutdown(UIControlledApplication app)
        {
            app.Idling -= RefreshPlacementSurface;
            Pane.Stop();
            DockHost.Dispose();
            Event.Dispose();
            return Result.Succeeded;
        }
    }



    [Transaction(TransactionMode.Manual)]
    public class OpenLibrary : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData data,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            UIApplication app = data.Application;

            if (app.ActiveUIDocument == null ||
                app.ActiveUIDocument.Document.IsFamilyDocument)
            {
                TaskDialog.Show("ZalmeZa",
                    "ابتدا یک پروژه باز کنید.");
                return Result.Cancelled;
            }



            // The pane is shown, the first-use report is attempted (it returns at once after its
            // first call), and the page is refreshed.
            app.GetDockablePane(Startup.Id).Show();
            FirstUse.Record(app.Application.VersionNumber);
            Startup.Pane.RefreshPage();

            return Result.Succeeded;
        }
    }
}
