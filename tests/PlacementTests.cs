/*
 * Runs Placement.Execute against the stub API with family files built on the fly, then checks the
 * loaded families, the captured output and Startup's refresh flag. The version tests put a later
 * format year at offsets that test odd byte alignment and a 64 KiB boundary.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ZalmeZa.Tests
{
    /// <summary>
    /// Runs Placement as Revit runs the external event, on the stand-in of Revit's API, and reads
    /// what the stand-in's dialogs and placement prompt write to standard output.
    /// </summary>
    public class PlacementTests : IDisposable
    {
        /// <summary>
        /// The dialog line expected for a family whose format year is later than Revit's version;
        /// 2099 is the year these tests write into the file.
        /// </summary>
        const string LaterVersion = "ZalmeZa: نسخه این فمیلی از نسخه رویت شما بالاتر است. نسخه فمیلی: 2099";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose removes.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("zalmeza").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A family file whose raw bytes hold Revit's UTF-16 "Format: ... Build:" text at the given
        /// offset.
        /// </summary>
        string FamilyFile(string name, string format, int offset)
        {
            byte[] text = Encoding.Unicode.GetBytes("Format: " + format + "\r\nBuild: 20200101_1515(x64)");
            // Zero bytes fill the offset before the text and 64 bytes after it, so only the chosen
            // offset decides where the version appears.
            byte[] bytes = new byte[offset + text.Length + 64];
            Buffer.BlockCopy(text, 0, bytes, offset, text.Length);
            string path = Path.Combine(folder, name + ".rfa");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        static string Execute(UIApplication app, string file)
        {
            Placement placement = new Placement { FilePath = file };
            TextWriter console = Console.Out;
            StringWriter said = new StringWriter();
            Console.SetOut(said);
            // Output is restored in finally, so a throwing Execute does not leave the console
            // captured.
            try { placement.Execute(app); }
            finally { Console.SetOut(console); }
            // Every run, whether it succeeds or refuses, must clear FilePath.
            Assert.Null(placement.FilePath);
            return said.ToString();
        }

        static Family[] Families(UIApplication app)
        {
            return new FilteredElementCollector(app.ActiveUIDocument.Document)
                .OfClass(typeof(Family)).Cast<Family>().ToArray();
        }

        /// <summary>
        /// A private static flag of Startup, reached by reflection; the first test clears it
        /// beforehand, so a true value afterwards shows that Execute set it.
        /// </summary>
        static readonly FieldInfo Refresh = typeof(Startup).GetField("refreshAfterPlacement", BindingFlags.NonPublic | BindingFlags.Static);

        [Fact]
        public void Execute_loads_the_family_activates_its_type_and_offers_it_for_placement()
        {
            UIApplication app = new UIApplication("2024", true);
            Refresh.SetValue(null, false);

            // Offset 101 is odd, so the UTF-16 text does not start on a two-byte boundary.
            string said = Execute(app, FamilyFile("Door", "2020", 101));

            Family family = Assert.Single(Families(app));
            Assert.Equal("Door", family.Name);
            FamilySymbol type = (FamilySymbol)app.ActiveUIDocument.Document.GetElement(family.GetFamilySymbolIds().Single());
            Assert.True(type.IsActive);
            Assert.Equal("Place an instance of Door" + Environment.NewLine, said);
            Assert.True((bool)Refresh.GetValue(null));
        }

        [Fact]
        public void Execute_refuses_a_family_of_a_later_version_even_when_its_format_spans_two_reads()
        {
            UIApplication app = new UIApplication("2024", true);

            Assert.Equal(LaterVersion + Environment.NewLine, Execute(app, FamilyFile("Door", "2099", 100)));
            // 64 × 1024 − 21 = 65515: "Format: " fills bytes 65515–65530 and "2099" fills bytes
            // 65531–65538, so the year straddles the 65536 boundary and also starts on an odd
            // byte.
            Assert.Equal(LaterVersion + Environment.NewLine, Execute(app, FamilyFile("Window", "2099", 64 * 1024 - 21)));
            // Neither refused file adds a family.
            Assert.Empty(Families(app));
        }

        [Fact]
        public void Execute_offers_an_already_loaded_family_again()
        {
            UIApplication app = new UIApplication("2024", true);
            string file = FamilyFile("Door", "2020", 100);

            Execute(app, file);

            // The second run prompts again, yet no second Family appears.
            Assert.Equal("Place an instance of Door" + Environment.NewLine, Execute(app, file));
            Assert.Single(Families(app));
        }

        [Fact]
        public void Execute_without_an_open_project_asks_for_one()
        {
            // Only the dialog is written, and no placement prompt follows.
            Assert.Equal("ZalmeZa: ابتدا یک پروژه باز کنید." + Environment.NewLine,
                Execute(new UIApplication("2024", false), FamilyFile("Door", "2020", 100)));
        }
    }
}
