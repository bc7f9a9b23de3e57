/*
 * A WPF dialog that downloads a family ZIP archive, extracts its .rfa files into a cache under the
 * base folder and hands back the path of the file to load. In bulk mode it instead crawls the
 * catalog and prepares every package it finds. The Loaded handler starts Run or RunBatch. Each
 * item is first looked up with Cached and FindFolder. On a miss, Prepare streams the archive into
 * a per-run staging folder, extracts it and then publishes it under a named mutex. The shared stop
 * token and the running flag tie window closing to cancellation of the worker.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalmeZa
{
    internal class Transfer : Window
    {
        /// <summary>
        /// Root of the cache. ZIP holds the published archives, Unzipped holds the extracted files
        /// per category, and .partial holds the staging folders, which are deleted after each
        /// attempt.
        /// </summary>
        const string Base = @"C:\ZalmeZa";
        /// <summary>
        /// The package being prepared. In bulk mode it is reassigned for each package, and Prepare
        /// reads it from the worker thread.
        /// </summary>
        Item item;
        readonly bool bulk;
        readonly TextBlock stage, detail, fileLabel, collectionCount, category, family, footnote;
        readonly ProgressBar bar, collectionBar;
        readonly TextBlock[] steps;
        readonly Border[] badges;
        readonly StackPanel filePanel;
        readonly ListBox options;
        readonly Button accept, cancel;
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly Expander error;
        /// <summary>
        /// While true, closing the window is refused and turned into a cancellation request. Every
        /// path that ends the work clears it before calling Close.
        /// </summary>
        bool running = true;
        /// <summary>
        /// Absolute path of the chosen .rfa file. It is meaningful only when DialogResult is true.
        /// </summary>
        public string Selected;

        /// <summary>
        /// Label is what the list displays through DisplayMemberPath. Path is relative to the
        /// staging folder inside Prepare and is made absolute after publishing.
        /// </summary>
        class Choice { public string Label { get; set; } public string Path { get; set; } }

        static Border Card(UIElement content)
        {
            return new Border {
                Child = content,
                Background = Brushes.White,
                BorderBrush = Theme.Brush("#E3E2F1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10)
            };
        }

        /// <summary>
        /// A null model selects bulk mode. The whole layout is built up front, and the work starts
        /// only from the Loaded handler, so the window is already visible while it runs.
        /// </summary>
        public Transfer(Item model)
        {
            stage = Theme.Label("", 22);
            detail = Theme.Label("", 14);
            fileLabel = Theme.Label("", 14);
            bar = new ProgressBar { Height = 8, Foreground = Theme.Brush("#6052FF") };
            steps = new[] { "دانلود", "استخراج", "آماده بارگذاری" }.Select(x => Theme.Label(x, 14)).ToArray();
            collectionCount = Theme.Label("", 14);
            category = Theme.Label("", 14);
            family = Theme.Label("", 18);
            footnote = Theme.Label("", 14);
            collectionBar = new ProgressBar { Height = 9, Foreground = Theme.Brush("#6052FF"), IsIndeterminate = true };
            filePanel = new StackPanel();
            badges = new Border[steps.Length];
            options = new ListBox { Visibility = Visibility.Collapsed, MaxHeight = 190, DisplayMemberPath = "Label",
                FlowDirection = FlowDirection.LeftToRight };
            accept = Theme.Button("بارگذاری در رویت", true);
            cancel = Theme.Button("لغو", false);
            error = new Expander { Header = "جزئیات", Visibility = Visibility.Collapsed };
            item = model;
            bulk = model == null;
            Theme.Apply(this);
            Icon = RibbonIcon.Create(32, "ZalmeZa.LibraryIcon.png");
            Title = "ZalmeZa";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new StackPanel { Margin = new Thickness(18) };
            Content = root;
            var title = Theme.Label(bulk ? "دانلود کل مجموعه" : "آماده‌سازی فمیلی", 22);
            title.FontWeight = FontWeights.Bold;
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            header.Children.Add(new Image { Source = RibbonIcon.Create(32, "ZalmeZa.LibraryIcon.png"), Width = 28, Height = 28,
                Margin = new Thickness(4) });
            header.Children.Add(title);
            root.Children.Add(header);

            if (bulk)
            {
                var progress = new StackPanel();
                progress.Children.Add(Theme.Label("پیشرفت کل مجموعه", 16));
                progress.Children.Add(collectionCount);
                progress.Children.Add(collectionBar);
                root.Children.Add(Card(progress));
                collectionCount.Text = "در حال خواندن فهرست دسته‌ها…";
            }

            var familyRow = new DockPanel();
            var familyText = new StackPanel();
            familyText.Children.Add(category);
            familyText.Children.Add(family);
            // The preview image is fetched only for a family that is not yet cached. FindFolder
            // runs synchronously here on the UI thread.
            if (model != null && model.Photo != null && FindFolder(model) == null)
            {
                var preview = new System.Windows.Controls.Image { Width = 68, Height = 52,
                    Stretch = Stretch.UniformToFill, Margin = new Thickness(4) };
                familyRow.Children.Add(preview);
                Library.Preview(preview, new TextBlock(), model.Photo, stop.Token);
            }
            familyRow.Children.Add(familyText);
            filePanel.Children.Add(familyRow);
            family.FlowDirection = FlowDirection.LeftToRight;
            family.TextAlignment = TextAlignment.Right;
            var stepRow = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1,
                Margin = new Thickness(0, 8, 0, 8) };
            for (int i = 0; i < steps.Length; i++)
            {
                steps[i].TextAlignment = TextAlignment.Center;
                badges[i] = new Border { Child = steps[i], CornerRadius = new CornerRadius(7), Margin = new Thickness(2) };
                stepRow.Children.Add(badges[i]);
            }
            filePanel.Children.Add(stepRow);
            stage.FontSize = 15;
            detail.FlowDirection = FlowDirection.LeftToRight;
            foreach (var control in new UIElement[] { stage, fileLabel, bar, detail }) filePanel.Children.Add(control);
            var panel = Card(filePanel);
            root.Children.Add(panel);
            filePanel.Visibility = bulk ? Visibility.Collapsed : Visibility.Visible;
            // The card's visibility follows filePanel, so collapsing filePanel in bulk mode also
            // hides the card border.
            panel.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = filePanel });
            if (model != null) ShowItem(model);

            root.Children.Add(error);
            root.Children.Add(options);
            var buttons = new DockPanel();
            root.Children.Add(buttons);
            cancel.Content = bulk ? "توقف دانلود مجموعه" : "لغو";
            DockPanel.SetDock(cancel, Dock.Left);
            buttons.Children.Add(cancel);
            buttons.Children.Add(accept);
            footnote.Text = bulk ? "فمیلی‌های آماده‌شده حفظ می‌شوند." : "";
            footnote.FontSize = 12;
            footnote.VerticalAlignment = VerticalAlignment.Center;
            buttons.Children.Add(footnote);
            // The accept button stays hidden until several extracted files need a choice. It stays
            // disabled until one is selected.
            accept.Visibility = Visibility.Collapsed;
            accept.IsEnabled = false;
            // While work is running, the close is cancelled and only the token is tripped. The
            // worker then observes the cancellation, clears running and calls Close again, which
            // this time goes through.
            Closing += (s, e) => { if (running) { e.Cancel = true; stage.Text = "در حال لغو…"; if (bulk) footnote.Text = "در حال توقف…"; stop.Cancel(); cancel.IsEnabled = false; } };
            Closed += (s, e) => stop.Cancel();
            options.SelectionChanged += (s, e) => accept.IsEnabled = options.SelectedItem != null;
            accept.Click += (s, e) => { Selected = ((Choice)options.SelectedItem).Path; DialogResult = true; };
            cancel.Click += (s, e) => Close();
            // Bulk mode crawls the whole catalog; otherwise only the single model is prepared.
            Loaded += async (s, e) => { if (bulk) await RunBatch(); else await Run(); };
        }

        /// <summary>
        /// Resets the per-file labels so that a new package in bulk mode does not show the previous
        /// package's file name or byte counts.
        /// </summary>
        void ShowItem(Item entry)
        {
            filePanel.Visibility = Visibility.Visible;
            category.Text = entry.Category;
            family.Text = entry.Title;
            fileLabel.Text = "";
            detail.Text = "";
        }

        /// <summary>
        /// n is the index of the current step. Steps below n get a tick and turn green, step n is
        /// highlighted, and later steps stay grey. For example, Phase(1, ...) ticks the download
        /// step and highlights extraction.
        /// </summary>
        void Phase(int n, string text)
        {
            stage.Text = text;
            string[] names = { "دانلود", "استخراج", bulk ? "آماده استفاده" : "آماده بارگذاری" };
            for (int i = 0; i < steps.Length; i++)
            {
                steps[i].Text = (i < n ? "✓  " : "") + names[i];
                steps[i].Foreground = Theme.Brush(i < n ? "#177E60" : i == n ? "#5041CC" : "#727891");
                badges[i].Background = Theme.Brush(i < n ? "#E6F5EF" : i == n ? "#EEEAFE" : "#F6F7FB");
            }
        }
        /// <summary>
        /// An unknown total (zero or less) switches the bar to indeterminate and shows only the
        /// bytes done. For example, done 5242880 and total 10485760 give 50% with "5.0 MiB / 10.0
        /// MiB   50%".
        /// </summary>
        void Progress(long done, long total)
        {
            bar.IsIndeterminate = total <= 0;
            if (total > 0) bar.Value = 100.0 * done / total;
            detail.Text = (done / 1048576.0).ToString("0.0") + " MiB" +
                (total > 0 ? " / " + (total / 1048576.0).ToString("0.0") + " MiB   " + bar.Value.ToString("0") + "%" : "");
        }

        /// <summary>
        /// previous lets several copies report against one combined total, as extraction does
        /// across ZIP entries. The copy runs off the UI thread because of ConfigureAwait(false), so
        /// UI updates go through Dispatcher.Invoke.
        /// </summary>
        async System.Threading.Tasks.Task Copy(Stream input, Stream output, long previous, long total)
        {
            var buffer = new byte[81920];
            long done = previous;
            var timer = Stopwatch.StartNew();
            int n;
            while ((n = await input.ReadAsync(buffer, 0, buffer.Length, stop.Token).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer, 0, n, stop.Token).ConfigureAwait(false);
                done += n;
                // Updates are throttled to about one every 80 ms so the dispatcher is not flooded
                // on fast streams. The call after the loop always reports the final count.
                if (timer.ElapsedMilliseconds > 80)
                {
                    Dispatcher.Invoke(() => Progress(done, total));
                    timer.Restart();
                }
            }
            Dispatcher.Invoke(() => Progress(done, total));
        }

        /// <summary>
        /// Keeps only the last path segment, so "a/b/Door.rfa" becomes "Door.rfa". It throws rather
        /// than sanitising on a blank name, invalid characters, a trailing dot or space, or a
        /// reserved device name such as "NUL.txt".
        /// </summary>
        static string SafeName(string name)
        {
            name = Path.GetFileName(name);
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                name.EndsWith(".") || name.EndsWith(" ") ||
                Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase))
                throw new InvalidDataException("نام فایل نامعتبر است.");
            return name;
        }

        /// <summary>
        /// Maps the item's category to its folder under Unzipped. A known leading and trailing word
        /// are removed, invalid characters become underscores, and an empty result falls back to
        /// the default category name.
        /// </summary>
        static string CategoryRoot(Item model)
        {
            string text = (model.Category ?? "سایر").Trim();
            if (text.StartsWith("فمیلی ")) text = text.Substring(5);
            if (text.EndsWith(" رویت")) text = text.Substring(0, text.Length - 5);
            text = new string(text.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            if (text.Length == 0) text = "سایر";
            return Path.Combine(Base, "Unzipped", SafeName(text));
        }

        /// <summary>
        /// The list is all-or-nothing. A single manifest line that resolves outside dir, is not an
        /// .rfa file, or points to a missing or empty file makes the whole result empty, and
        /// callers treat an empty result as "not cached". Without a .files manifest, the folder is
        /// scanned recursively and paths are made relative by cutting off dir plus one separator.
        /// </summary>
        static List<Choice> FilesIn(string dir)
        {
            var names = File.Exists(Path.Combine(dir, ".files")) ? File.ReadAllLines(Path.Combine(dir, ".files"))
                : Directory.GetFiles(dir, "*.rfa", SearchOption.AllDirectories).Select(x => x.Substring(dir.Length + 1)).ToArray();
            var result = new List<Choice>();
            foreach (string name in names)
            {
                string path = Path.GetFullPath(Path.Combine(dir, name));
                if (!path.StartsWith(dir + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase) ||
                    !path.EndsWith(".rfa", System.StringComparison.OrdinalIgnoreCase) || !File.Exists(path) || new FileInfo(path).Length == 0)
                    return new List<Choice>();
                result.Add(new Choice { Path = path, Label = name });
            }
            return result;
        }

        /// <summary>
        /// The category folder is searched first, then the Unzipped root, and the first folder that
        /// both matches and passes validation is returned. A .source marker must hold exactly the
        /// item's URI. Without a marker, a folder matches if its archive sits in ZIP under the
        /// folder's name, or if it sits in the category folder under the family's name and contains
        /// that family's .rfa file. I/O and access errors count as "not found".
        /// </summary>
        internal static string FindFolder(Item model)
        {
            try
            {
                string category = CategoryRoot(model);
                string file = Path.GetFileName(model.Link.LocalPath);
                string family = Path.GetFileNameWithoutExtension(file);
                foreach (string root in new[] { category, Path.Combine(Base, "Unzipped") })
                {
                    if (!Directory.Exists(root)) continue;
                    foreach (string dir in Directory.EnumerateDirectories(root))
                    {
                        string markerPath = Path.Combine(dir, ".source");
                        string name = Path.GetFileName(dir);
                        bool match = File.Exists(markerPath) ? File.ReadAllText(markerPath) == model.Link.AbsoluteUri
                            : File.Exists(Path.Combine(Base, "ZIP", name, file)) ||
                              (root == category && name == family && File.Exists(Path.Combine(dir, family + ".rfa")));
                        if (!match) continue;
                        var files = FilesIn(dir);
                        if (files.Count == 0) continue;
                        // Folders without a manifest are verified further. If their archive
                        // exists, the sorted "name|length" lists of the archive's .rfa entries and
                        // of the files on disk must be equal. Otherwise the folder must hold
                        // exactly one file named after the family.
                        if (!File.Exists(Path.Combine(dir, ".files")))
                        {
                            // Marker downloads are immutable complete cache entries. Older folders
                            // without a marker must identify the requested archive.
                            string archive = Path.Combine(Base, "ZIP", name, file);
                            if (File.Exists(archive))
                            {
                                using (var stream = File.OpenRead(archive))
                                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                                {
                                    var expected = zip.Entries.Where(e => e.Name.EndsWith(".rfa", System.StringComparison.OrdinalIgnoreCase))
                                        .Select(e => e.Name + "|" + e.Length).OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase);
                                    var actual = files.Select(f => new FileInfo(f.Path)).Select(f => f.Name + "|" + f.Length)
                                        .OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase);
                                    if (!expected.SequenceEqual(actual, System.StringComparer.OrdinalIgnoreCase)) continue;
                                }
                            }
                            else if (files.Count != 1 || !string.Equals(Path.GetFileNameWithoutExtension(files[0].Path), family,
                                System.StringComparison.OrdinalIgnoreCase)) continue;
                        }
                        return dir;
                    }
                }
            }
            catch (IOException) { }
            catch (System.UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>
        /// A hit found outside the item's category folder is moved into it. If a folder with the
        /// same name already exists there, the hit is left where it is and used in place.
        /// </summary>
        static List<Choice> Cached(Item model)
        {
            string folder = FindFolder(model);
            if (folder == null) return null;
            string category = CategoryRoot(model);
            if (Path.GetDirectoryName(folder) != category)
            {
                Directory.CreateDirectory(category);
                string target = Path.Combine(category, Path.GetFileName(folder));
                if (!Directory.Exists(target)) { Directory.Move(folder, target); folder = target; }
            }
            return FilesIn(folder);
        }

        /// <summary>
        /// Throws on HTTP failure, on a ZIP with no .rfa entries, on an invalid name or on an
        /// unsupported image type. The caller deletes the staging folder afterwards, whatever
        /// remains in it.
        /// </summary>
        async System.Threading.Tasks.Task<List<Choice>> Prepare(string staging, string key)
        {
            var token = stop.Token;
            Directory.CreateDirectory(staging);
            // The URL's file name is unescaped and then checked by SafeName, so a name containing
            // path characters is rejected rather than written outside staging.
            string archiveName = SafeName(System.Uri.UnescapeDataString(Path.GetFileName(item.Link.LocalPath)));
            string zip = Path.Combine(staging, archiveName);

            // Reading starts at the headers so the body is streamed. A missing Content-Length
            // becomes 0, which shows indeterminate progress.
            using (var response = await Catalog.Client.GetAsync(item.Link, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                using (var input = await response.Content.ReadAsStreamAsync())
                using (var output = File.Create(zip))
                    await Copy(input, output, 0, response.Content.Headers.ContentLength ?? 0);
            }
            Dispatcher.Invoke(() => Phase(1, "در حال استخراج فمیلی‌ها"));
            string extracted = Path.Combine(staging, "files");
            Directory.CreateDirectory(extracted);
            var results = new List<Choice>();
            using (var stream = File.OpenRead(zip)) using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // Only entry.Name is used, so folder structure inside the archive is flattened.
                // total is the sum of uncompressed lengths, which drives one bar across all
                // entries.
                var entries = archive.Entries.Where(x => x.Name.EndsWith(".rfa", System.StringComparison.OrdinalIgnoreCase)).ToList();
                if (entries.Count == 0) throw new FileNotFoundException("داخل ZIP فایل RFA وجود ندارد.");
                long total = entries.Sum(x => x.Length), done = 0;
                foreach (var entry in entries)
                {
                    token.ThrowIfCancellationRequested();
                    string name = SafeName(entry.Name), relative = name;
                    // A duplicate file name goes into a numbered subfolder. For example, a second
                    // "Door.rfa" met when three files are already extracted is written to
                    // "4\Door.rfa".
                    if (File.Exists(Path.Combine(extracted, relative)))
                    {
                        relative = Path.Combine((results.Count + 1).ToString(), name);
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(extracted, relative)));
                    }
                    Dispatcher.Invoke(() => fileLabel.Text = (results.Count + 1) + " / " + entries.Count + "    " + name);
                    using (var input = entry.Open())
                    using (var dest = File.Create(Path.Combine(extracted, relative)))
                        await Copy(input, dest, done, total);
                    results.Add(new Choice { Label = relative, Path = relative });
                    done += entry.Length;
                }
            }
            // The same image bytes are written next to every extracted file, under the file's base
            // name with the photo's extension. For example, "4\Door.rfa" gets "4\Door.png".
            if (item.Photo != null)
            {
                Dispatcher.Invoke(() => { Phase(1, "ذخیره تصویر فمیلی…"); bar.IsIndeterminate = true; detail.Text = ""; fileLabel.Text = ""; });
                using (var response = await Catalog.Client.GetAsync(item.Photo, token))
                {
                    response.EnsureSuccessStatusCode();
                    var image = await response.Content.ReadAsByteArrayAsync();
                    string extension = Path.GetExtension(item.Photo.LocalPath).ToLowerInvariant();
                    if (!new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp" }.Contains(extension))
                        throw new InvalidDataException("قالب تصویر پشتیبانی نمی‌شود.");
                    foreach (var choice in results)
                    {
                        token.ThrowIfCancellationRequested();
                        File.WriteAllBytes(Path.ChangeExtension(Path.Combine(extracted, choice.Path), extension), image);
                    }
                }
            }
            token.ThrowIfCancellationRequested();
            // A single file names the published folder after itself; several files use the
            // archive's name.
            string baseName = results.Count == 1 ? Path.GetFileNameWithoutExtension(results[0].Path) : Path.GetFileNameWithoutExtension(archiveName);
            string zipParent, parent, zipName;
            // A session-local named mutex serializes publishing, so concurrent workers cannot pick
            // the same folder name or publish the same family twice. An abandoned mutex is still
            // owned after WaitOne, so it is released normally.
            using (var mutex = new Mutex(false, @"Local\ZalmeZaPublish"))
            {
                try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
                try
                {
                    // Another worker may have published this family while
                    // this one was downloading. Re-check under the process mutex.
                    token.ThrowIfCancellationRequested();
                    // The first free name is taken in both ZIP and the category folder. For
                    // example, if "Door" exists in either place, the sequence tries "Door (2)",
                    // then "Door (3)".
                    string candidate = baseName;
                    int number = 1;
                    while (Directory.Exists(Path.Combine(Base, "ZIP", candidate)) ||
                           Directory.Exists(Path.Combine(CategoryRoot(item), candidate)))
                        candidate = baseName + " (" + ++number + ")";
                    zipName = candidate;
                    zipParent = Path.Combine(Base, "ZIP", zipName);
                    parent = Path.Combine(CategoryRoot(item), zipName);
                    Directory.CreateDirectory(Path.GetDirectoryName(parent));
                    // If another worker already published this family, its files are returned, and
                    // this download is discarded with the staging folder.
                    var published = Cached(item);
                    if (published != null) return published;
                    // The manifest and source marker are written before the move, so a published
                    // folder is complete as soon as it appears and FindFolder can match it by URI.
                    File.WriteAllLines(Path.Combine(extracted, ".files"), results.Select(x => x.Path));
                    File.WriteAllText(Path.Combine(extracted, ".source"), item.Link.AbsoluteUri);
                    Directory.CreateDirectory(zipParent);
                    try
                    {
                        File.Move(zip, Path.Combine(zipParent, archiveName));
                        Directory.Move(extracted, parent);
                    }
                    catch
                    {
                        if (File.Exists(Path.Combine(zipParent, archiveName))) File.Delete(Path.Combine(zipParent, archiveName));
                        Directory.Delete(zipParent);
                        throw;
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }
            // Paths become absolute only now, because the files have moved from staging to the
            // published folder.
            foreach (var choice in results) choice.Path = Path.Combine(parent, choice.Path);
            return results;
        }

        /// <summary>
        /// Runs on the UI thread, and only the cache lookup and the download are sent to workers.
        /// The first phase crawls catalog pages breadth-first and collects packages. The second
        /// phase prepares the packages one after another. A failure in one page or package is
        /// recorded and the crawl or batch continues. Cancellation ends the whole batch.
        /// </summary>
        async System.Threading.Tasks.Task RunBatch()
        {
            var queue = new Queue<Item>();
            queue.Enqueue(new Item { Link = Catalog.Home, Title = "کتابخانه" });
            var visited = new HashSet<System.Uri>();
            var processed = new HashSet<System.Uri>();
            var errors = new List<string>();
            int local = 0, downloaded = 0;
            try
            {
                var packages = new List<Item>();
                while (queue.Count > 0)
                {
                    stop.Token.ThrowIfCancellationRequested();
                    var page = queue.Dequeue();
                    // visited prevents revisiting a page that several folders link to. processed
                    // keeps a package listed under two pages from being prepared twice.
                    if (!visited.Add(page.Link)) continue;
                    collectionCount.Text = "بررسی " + page.Title + " · " + packages.Count + " بسته پیدا شد";
                    try
                    {
                        using (var response = await Catalog.Client.GetAsync(page.Link, stop.Token))
                        {
                            response.EnsureSuccessStatusCode();
                            foreach (var entry in Catalog.Parse(await response.Content.ReadAsStringAsync(), page.Link))
                            {
                                if (entry.Folder) queue.Enqueue(entry);
                                else if (processed.Add(entry.Link)) { entry.Category = page.Title; packages.Add(entry); }
                            }
                        }
                    }
                    catch (System.Exception exception) when (!stop.IsCancellationRequested)
                    { errors.Add(page.Title + " — " + exception.Message); }
                }

                collectionBar.IsIndeterminate = false;
                // At least 1, so an empty catalog still gives a valid bar range.
                collectionBar.Maximum = System.Math.Max(1, packages.Count);
                System.Action updateCount = () =>
                {
                    int complete = local + downloaded;
                    collectionBar.Value = complete;
                    collectionCount.Text = complete + " از " + packages.Count + " بسته آماده است";
                };
                updateCount();
                foreach (var entry in packages)
                {
                    stop.Token.ThrowIfCancellationRequested();
                    item = entry;
                    ShowItem(item);
                    Phase(0, "بررسی فایل محلی");
                    Progress(0, 0);
                    // Each package gets its own staging folder, which the finally block below
                    // deletes whether the package was cached, downloaded or failed.
                    string key = System.Guid.NewGuid().ToString("N");
                    string staging = Path.Combine(Base, ".partial", key);
                    try
                    {
                        if (await System.Threading.Tasks.Task.Run(() => Cached(item)) != null) local++;
                        else
                        {
                            Phase(0, "در حال دانلود");
                            // Task.Run unwraps the Task returned by Prepare, so this await
                            // completes only when the download has finished and the files have
                            // been published.
                            await System.Threading.Tasks.Task.Run(() => Prepare(staging, key));
                            downloaded++;
                        }
                    }
                    catch (System.Exception exception) when (!stop.IsCancellationRequested)
                    { errors.Add(item.Title + " — " + exception.Message); }
                    finally { try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch (IOException) { } }
                    updateCount();
                }
                // Clearing running lets the cancel button, now labelled as a close button, close
                // the window.
                running = false;
                filePanel.Visibility = Visibility.Collapsed;
                footnote.Text = "دانلود جدید: " + downloaded + "   موجود: " + local + "   خطا: " + errors.Count;
                cancel.Content = "بستن";
                if (errors.Count > 0)
                {
                    error.Content = new TextBox { Text = string.Join(System.Environment.NewLine, errors),
                        IsReadOnly = true, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                    error.Visibility = Visibility.Visible;
                }
            }
            catch (System.Exception exception)
            {
                running = false;
                // A cancellation lands here through ThrowIfCancellationRequested. running is
                // cleared first so that Close is not intercepted again.
                if (stop.IsCancellationRequested) { Close(); return; }
                collectionBar.IsIndeterminate = false;
                collectionCount.Text = "دریافت کامل نشد";
                footnote.Text = exception.Message;
                cancel.Content = "بستن";
            }
        }

        // The window is shown before work starts. HTTP, ZIP and image I/O
        // run on a worker so the shared Revit UI thread never blocks.
        async System.Threading.Tasks.Task Run()
        {
            // The cache lookup and Prepare both run on a worker. Only a miss in Cached leads to a
            // download. The staging folder is removed in the finally block on every exit.
            string key = System.Guid.NewGuid().ToString("N");
            string staging = Path.Combine(Base, ".partial", key);
            try
            {
                Phase(0, "در حال دانلود");
                Progress(0, 0);
                var results = await System.Threading.Tasks.Task.Run(async () =>
                {
                    return Cached(item) ?? await Prepare(staging, key);
                });
                running = false;
                // If the user asked to close while the worker was finishing, the result is dropped
                // and the window closes.
                if (stop.IsCancellationRequested) { Close(); return; }
                Phase(2, "آماده بارگذاری");
                fileLabel.Text = "";
                bar.IsIndeterminate = false;
                bar.Value = 100;
                // A single file is selected automatically. Setting DialogResult closes the dialog
                // as accepted.
                if (results.Count == 1)
                {
                    Selected = results[0].Path;
                    DialogResult = true;
                    return;
                }
                stage.Text = "انتخاب فمیلی";
                detail.FlowDirection = FlowDirection.RightToLeft;
                detail.Text = "فمیلی موردنظر را برای بارگذاری انتخاب کنید.";
                // With several files the user picks one, and the accept handler copies the chosen
                // Path into Selected.
                options.ItemsSource = results;
                options.Visibility = accept.Visibility = Visibility.Visible;
                cancel.Content = "انصراف";
                return;
            }
            catch (System.OperationCanceledException) when (stop.IsCancellationRequested)
            {
                running = false;
                Close();
                return;
            }
            catch (System.Exception exception)
            {
                running = false;
                stage.Text = "آماده‌سازی کامل نشد";
                stage.Foreground = Theme.Brush("#D94B64");
                detail.FlowDirection = FlowDirection.RightToLeft;
                // Known failure types get a short message, and the full exception text goes into
                // the collapsed details area.
                detail.Text = exception is HttpRequestException ? "ارتباط با سرور برقرار نشد."
                    : exception is InvalidDataException ? "فایل ZIP یا تصویر نامعتبر است."
                    : exception is System.UnauthorizedAccessException ? "اجازه نوشتن در پوشه کتابخانه وجود ندارد."
                    : exception.Message;
                error.Content = new TextBox { Text = exception.ToString(), IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
                error.Visibility = Visibility.Visible;
                bar.IsIndeterminate = false;
                cancel.IsEnabled = true;
                cancel.Content = "بستن";
                return;
            }
            finally
            {
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
                catch (IOException) { } catch (System.UnauthorizedAccessException) { }
            }
        }
    }
}
