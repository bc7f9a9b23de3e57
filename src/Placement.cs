/*
 * Runs in Revit's API context as the handler of an external event, loading the family file named
 * by FilePath into the active project and starting interactive placement of its first type. Before
 * loading, the file's saved version is checked against the running Revit through BasicFileInfo, or
 * through the raw scan in ReadFormat when that fails. FilePath is the handoff from the pane: a
 * non-null value means a request is pending, and Execute clears it when it finishes. After the
 * placement prompt ends, Startup is signalled so it can refresh its pane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZalmeZa
{
    class Placement : IExternalEventHandler
    {
        internal string FilePath;

        public string GetName()
        {
            return "ZalmeZa placement";
        }

        /// <summary>
        /// Scans the file in 64 KB chunks for UTF-16 text of the form 'Format: 20xx' followed by
        /// 'Build:' and returns the year, or 0 when there is none. Each chunk is decoded at byte
        /// offsets 0 and 1 because the text may start at an odd offset, with the byte count rounded
        /// down to even.
        /// </summary>
        static int ReadFormat(string file)
        {
            byte[] buffer = new byte[64 * 1024 + 96];

            int length = 0;

            using (FileStream stream = File.OpenRead(file))

            {
                int read;
                while ((read = stream.Read(
                    buffer, length, 64 * 1024)) > 0)

                {
                    int end = length + read;

                    for (int start = 0; start < 2; start++)

                    {
                        Match match = Regex.Match(
                            Encoding.Unicode.GetString(

                                buffer, start, end - start & ~1),

                            @"Format: (20\d\d)\r?\nBuild:");

                        if (match.Success)
                            return int.Parse(

                                match.Groups[1].Value);
                    }

                    // The last 96 bytes, or fewer after a short read, move to the front so a match
                    // split across two reads is still found. For example, after a full first read
                    // end is 65536, bytes 65440 to 65535 become 0 to 95, and the next read fills
                    // from offset 96, which the buffer's extra 96 bytes allow.
                    length = Math.Min(96, end);

                    Buffer.BlockCopy(

                        buffer, end - length, buffer, 0, length);
                }
            }

            return 0;
        }

        public void Execute(UIApplication app)
        {
            string file = FilePath;

            try
            {
                UIDocument document = app.ActiveUIDocument;

                if (document == null ||
                    document.Document.IsFamilyDocument)
                {
                    TaskDialog.Show("ZalmeZa",
                        "ابتدا یک پروژه باز کنید.");
                    return;
                }

                try
                {
                    using (BasicFileInfo info =
                        BasicFileInfo.Extract(file))
                    {
                        if (info.IsSavedInLaterVersion)
                        {
                            TaskDialog.Show("ZalmeZa",

                                "نسخه این فمیلی از نسخه رویت شما بالاتر است." +
                                "\nنسخه فمیلی: " + info.Format +
                                "\nنسخه رویت شما: " +
                                app.Application.VersionNumber);

                            return;
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // When BasicFileInfo cannot read the file, the raw scan decides; a result of 0
                    // never exceeds the Revit version, so an unreadable format lets loading go
                    // ahead.
                    int format = ReadFormat(file);

                    if (format > int.Parse(
                        app.Application.VersionNumber))
                    {
                        TaskDialog.Show("ZalmeZa",
                            "نسخه این فمیلی از نسخه " +
                            "رویت شما بالاتر است. نسخه فمیلی: " +
                            format);
                        return;
                    }
                }



                Document project = document.Document;

                FamilySymbol picked;

                using (Transaction transaction = new Transaction(
                    project, "ZalmeZa"))
                {
                    transaction.Start();

                    Family family;

                    // LoadFamily returns false when it does not newly load the family, such as
                    // when it is already in the project, so the existing family is looked up by a
                    // case-insensitive match of its name against the file name.
                    if (!project.LoadFamily(file, out family) ||
                        family == null)

                    {
                        family = new FilteredElementCollector(project)

                            .OfClass(typeof(Family))

                            .Cast<Family>()

                            .FirstOrDefault(
                                delegate (Family item)
                                {
                                    return string.Equals(item.Name,

                                        Path.GetFileNameWithoutExtension(file),

                                        StringComparison.OrdinalIgnoreCase);
                                });

                        if (family == null)

                            throw new InvalidOperationException(

                                "رویت نتوانست این فمیلی را بارگذاری کند.");
                    }



                    List<FamilySymbol> types =

                        family.GetFamilySymbolIds()

                            .Select(delegate (ElementId id)
                            {
                                return (FamilySymbol)
                                    project.GetElement(id);
                            })

                            .OrderBy(delegate (FamilySymbol item)
                            {
                                return item.Name;
                            })

                            .ToList();

                    if (types.Count == 0)

                        throw new InvalidOperationException(

                            "این فمیلی تایپ قابل جانمایی ندارد.");



                    // Types are sorted by name and the first one is placed; it is activated inside
                    // the transaction because placement needs an active symbol.
                    picked = types[0];

                    if (!picked.IsActive)
                        picked.Activate();

                    if (transaction.Commit() !=
                        TransactionStatus.Committed)
                    {
                        throw new InvalidOperationException(

                            "بارگذاری فمیلی کامل نشد.");
                    }
                }



                try

                {
                    // Escape ends this placement prompt with OperationCanceledException, which the
                    // outer handler swallows silently, while the finally still signals Startup.
                    document.PromptForFamilyInstancePlacement(

                        picked);
                }

                finally
                {
                    Startup.PlacementEnded();
                }
            }

            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }

            catch (Exception problem)
            {
                TaskDialog.Show("ZalmeZa", problem.Message);
            }

            finally
            {
                FilePath = null;
            }
        }
    }
}
