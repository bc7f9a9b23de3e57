/*
 * Hosts a WPF view inside its own child Win32 window and lets that window be rebuilt without
 * losing the view. LibrarySurface gives the view a software-rendered HwndSource, and LibraryDock
 * is a Grid that holds one surface at a time. Renew swaps in a new surface around the same view,
 * restoring the library's scroll offset while RecreatingSurface is raised.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using HtmlAgilityPack;
using Microsoft.Win32;
using WForms = System.Windows.Forms;

namespace ZalmeZa {
    internal sealed class LibrarySurface : HwndHost {
        private readonly FrameworkElement view;
        private HwndSource source;
        internal LibrarySurface(FrameworkElement view) { this.view = view; }
        protected override HandleRef BuildWindowCore(HandleRef parent) {
            HwndSourceParameters p = new HwndSourceParameters("ZalmeZa content") {
                ParentWindow = parent.Handle,
                WindowStyle = 0x40000000 | 0x10000000 | 0x04000000 | 0x02000000,
                Width = 1,
                Height = 1
            };
            source = new HwndSource(p);
            source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            source.RootVisual = view;
            return new HandleRef(this, source.Handle);
        }
        protected override void DestroyWindowCore(HandleRef child) {
            // Returns early once the source is gone, so a repeated destroy does nothing.
            if (source == null) return;
            // Detaching the view before disposal lets the next surface that Renew builds use the
            // same view as its root.
            source.RootVisual = null;
            source.Dispose();
            source = null;
        }
        protected override bool TabIntoCore(TraversalRequest request) { return view.MoveFocus(request); }
    }

    internal sealed class LibraryDock : System.Windows.Controls.Grid, IDisposable {
        private readonly Library library;
        private LibrarySurface surface;
        internal LibraryDock(Library library) {
            this.library = library;
            surface = new LibrarySurface(library);
            Children.Add(surface);
        }
        internal void Renew() {
            // A hidden dock keeps its current surface.
            if (!IsVisible) return;
            double offset = library.ScrollOffset;
            library.RecreatingSurface = true;
            // The flag is cleared in finally, so a failed swap does not leave it raised.
            try {
                Children.Remove(surface);
                surface.Dispose();
                surface = new LibrarySurface(library);
                Children.Add(surface);
                // Layout runs first so the new surface is sized before the saved offset is
                // applied.
                UpdateLayout();
                library.RestoreScroll(offset);
            }
            finally { library.RecreatingSurface = false; }
        }
        public void Dispose() { Children.Remove(surface); surface.Dispose(); }
    }
}
