/*
 * Turns an HTML listing page into catalog Items using HtmlAgilityPack. Parse scans the page twice:
 * first for folder cards that link to sub-pages under Home, then for file cards that link to zip
 * archives. Each link is resolved with Address, and duplicates are dropped across both passes.
 * Client is a shared HttpClient limited to TLS 1.2 with a three-minute timeout.
 */
using System;

using System.Collections.Generic;

using System.IO;


using System.Net;

using System.Net.Http;

using System.Security.Authentication;



using HtmlAgilityPack;



namespace ZalmeZa

{
    /// <summary>
    /// One catalog entry: Folder is true for a sub-page link and false for a zip download, and
    /// Photo is null when the card has no usable image.
    /// </summary>
    class Item

    {
        public bool Folder;

        public string Title;

        public string Category;

        public Uri Link;

        public Uri Photo;
    }



    static class Catalog

    {
        internal static readonly Uri Home = new Uri(

            "https://www.garvizo-bim.example/" +
            "دانلود-فمیلی-رویت");



        internal static readonly HttpClient Client = new HttpClient(

            new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls12
            })
        {
            Timeout = TimeSpan.FromMinutes(3)
        };



        /// <summary>
        /// Returns null for blank values and for anything that does not resolve to an http or https
        /// address. HTML entities are decoded first and relative values resolve against page, so
        /// '../a.zip' becomes an absolute link beside the page's folder.
        /// </summary>
        static Uri Address(Uri page, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            Uri result;

            value = WebUtility.HtmlDecode(value);

            return Uri.TryCreate(page, value, out result) &&
                (result.Scheme == "https" ||
                    result.Scheme == "http")
                ? result : null;
        }



        public static List<Item> Parse(string html, Uri page)

        {
            HtmlDocument document = new HtmlDocument();

            document.LoadHtml(html);

            List<Item> result = new List<Item>();

            // Shared by both passes, so a link already taken as a folder is not added again as a
            // file.
            HashSet<Uri> links = new HashSet<Uri>();

            foreach (bool folder in new[] { true, false })
            {
                // The file selector matches zalmeza-card only as a whole class token, not as part
                // of a longer class name.
                HtmlNodeCollection cards =
                    document.DocumentNode.SelectNodes(folder

                        ? "//article[.//div[contains(@class," +
                          "'article__image')]]"

                        : "//*[contains(concat(' ',normalize-space(@class),' '),' zalmeza-card ')]");

                if (cards == null)
                    continue;

                foreach (HtmlNode card in cards)
                {
                    HtmlNode photo = card.SelectSingleNode(

                        ".//img[@src]");



                    HtmlNode link = card.SelectSingleNode(

                        folder
                            ? ".//div[contains(@class," +
                              "'article__image')]//a[@href]"
                            : ".//a[@href]");

                    if (link == null)
                        continue;

                    Uri target = Address(page,
                        link.GetAttributeValue("href", ""));

                    // Links that point back to the page itself are skipped.
                    if (target == null || target == page)
                        continue;

                    // Folder links must be on Home's host and strictly below Home's path; the
                    // trailing slash rejects Home itself and sibling paths that merely share its
                    // prefix.
                    if (folder && (
                            target.Host != Home.Host ||
                            !target.LocalPath.StartsWith(
                                Home.LocalPath + "/")))
                        continue;

                    if (!folder && !target.AbsolutePath.EndsWith(
                            ".zip",
                            StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!links.Add(target))
                        continue;



                    // Folder titles use the image's alt text, falling back to the link text when
                    // there is no image or no alt. File titles come from the file name, so a link
                    // ending in Door_Single.zip becomes 'Door Single', with a fixed tag removed.
                    string title = folder

                        ? WebUtility.HtmlDecode(

                            photo?.GetAttributeValue(
                                "alt", link.InnerText) ??

                            link.InnerText)

                        : Uri.UnescapeDataString(

                            Path.GetFileNameWithoutExtension(
                                target.LocalPath))

                            .Replace("(ISATISBIM)", "")

                            .Replace("_", " ");



                    result.Add(new Item
                    {
                        Folder = folder,
                        Title = title,
                        Link = target,
                        Photo = Address(page,
                            photo?.GetAttributeValue(
                                "src", ""))
                    });
                }
            }

            return result;
        }
    }

}
