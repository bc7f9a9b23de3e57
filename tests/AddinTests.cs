/*
 * Checks the add-in's packaging: the manifest beside the test binaries must name an application
 * type that exists in the built assembly and implements IExternalApplication, and every icon the
 * code loads must be embedded.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace ZalmeZa.Tests
{
    public class AddinTests
    {
        [Fact]
        public void The_manifest_loads_the_application_from_ZalmeZa_dll()
        {
            XElement addin = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ZalmeZa.addin")).Root.Element("AddIn");

            Assert.Equal("Application", (string)addin.Attribute("Type"));
            // Only the file name is compared, so the manifest's Assembly entry must hold a bare
            // file name rather than a path.
            Assert.Equal(Path.GetFileName(typeof(Startup).Assembly.Location), (string)addin.Element("Assembly"));
            Type application = typeof(Startup).Assembly.GetType((string)addin.Element("FullClassName"));
            Assert.True(typeof(IExternalApplication).IsAssignableFrom(application));
        }

        [Theory]
        [InlineData("ZalmeZa.LibraryIcon.png")]
        [InlineData("GarvizoBim.About.info.png")]
        [InlineData("GarvizoBim.About.web.png")]
        [InlineData("GarvizoBim.About.telegram.png")]
        [InlineData("GarvizoBim.About.insta.png")]
        public void The_icons_that_src_reads_are_embedded(string resource)
        {
            // GetManifestResourceStream returns null for a name that is not embedded, which fails
            // this assertion.
            Assert.NotNull(typeof(Startup).Assembly.GetManifestResourceStream(resource));
        }
    }
}
