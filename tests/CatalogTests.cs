/*
 * Tests Catalog.Parse on small HTML fragments: which anchors become folder or package items, how
 * their titles and photos are made, and which links are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZalmeZa.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Wraps the fragment in a full page and resolves relative links against Catalog.Home.
        /// </summary>
        static List<Item> Parse(string html)
        {
            return Catalog.Parse("<html><body>" + html + "</body></html>", Catalog.Home);
        }

        [Fact]
        public void Parse_gives_the_folders_first_then_the_packages_with_titles_and_absolute_links()
        {
            List<Item> items = Parse(
                "<div class='zalmeza-card'><img src='/images/door.png'><a href='files/Door_Single%20Panel.zip'>دانلود</a></div>" +
                "<article><div class='article__image'><a href='/دانلود-فمیلی-رویت/doors'>" +
                "<img src='/images/doors.jpg' alt='فمیلی درب'></a></div></article>");

            // The package card comes first in the markup but second here, so folders are placed
            // ahead of packages.
            Assert.Equal(2, items.Count);
            Assert.True(items[0].Folder);
            Assert.Equal("فمیلی درب", items[0].Title);
            Assert.Equal(new Uri("https://www.garvizo-bim.example/دانلود-فمیلی-رویت/doors"), items[0].Link);
            Assert.Equal(new Uri("https://www.garvizo-bim.example/images/doors.jpg"), items[0].Photo);
            Assert.False(items[1].Folder);
            // "Door_Single%20Panel.zip" is percent-decoded, loses its extension and has its
            // underscores turned into spaces to give this title, while the link stays encoded.
            Assert.Equal("Door Single Panel", items[1].Title);
            Assert.Equal(new Uri("https://www.garvizo-bim.example/files/Door_Single%20Panel.zip"), items[1].Link);
            Assert.Equal(new Uri("https://www.garvizo-bim.example/images/door.png"), items[1].Photo);
        }

        [Fact]
        public void Parse_drops_folders_off_the_catalogue_packages_that_are_not_zip_and_links_listed_twice()
        {
            List<Item> items = Parse(
                "<article><div class='article__image'><a href='https://other.example/دانلود-فمیلی-رویت/doors'>x</a></div></article>" +
                "<article><div class='article__image'><a href='/blog/doors'>x</a></div></article>" +
                "<div class='zalmeza-card'><a href='files/Door.pdf'>x</a></div>" +
                "<div class='zalmeza-card-wide'><a href='files/Table.zip'>x</a></div>" +
                "<div class='zalmeza-card'><a href='files/Chair.zip'>x</a></div>" +
                "<div class='zalmeza-card'><a href='files/Chair.zip'>x</a></div>");

            // Only Chair survives: the off-host and off-catalogue folders, the PDF, the
            // zalmeza-card-wide card and the repeated Chair link are all dropped.
            Assert.Equal(new[] { "https://www.garvizo-bim.example/files/Chair.zip" },
                items.Select(item => item.Link.AbsoluteUri));
        }

        [Fact]
        public void Parse_decodes_links_and_makes_titles_from_link_text_and_file_names()
        {
            List<Item> items = Parse(
                "<article><div class='article__image'><a href='/دانلود-فمیلی-رویت/doors?page=2&amp;sort=new'>" +
                "<img src='doors.jpg'>درب</a></div></article>" +
                "<div class='zalmeza-card'><a href='Lamp_Wall(ISATISBIM).zip'>x</a></div>");

            // The image has no alt, so the folder title comes from the anchor's text.
            Assert.Equal("درب", items[0].Title);
            // The &amp; entity is decoded, leaving a plain ampersand in the query.
            Assert.Equal("?page=2&sort=new", items[0].Link.Query);
            // The bracketed part of the file name is dropped along with the extension.
            Assert.Equal("Lamp Wall", items[1].Title);
        }
    }
}
