using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZalmeZa.Tests
{
    public class CatalogTests
    {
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

            Assert.Equal(2, items.Count);
            Assert.True(items[0].Folder);
            Assert.Equal("فمیلی درب", items[0].Title);
            Assert.Equal(new Uri("https://www.garvizo-bim.example/دانلود-فمیلی-رویت/doors"), items[0].Link);
            Assert.Equal(new Uri("https://www.garvizo-bim.example/images/doors.jpg"), items[0].Photo);
            Assert.False(items[1].Folder);
            Assert.Equal("Door Single Panel", items[1].Title);
            Assert.Equal(new Uri("https://www.garvizo-bim.example/files/Door_Single%20Panel.zip"), items[1].Link);
            Assert.Equal(new Uri("https://www.garvizo-bim.example/images/door.png"), items[1].Photo);
        }
    }
}
