/*
 * Sends a one-time first-open report, containing the machine name and the Revit version, to a
 * remote endpoint on a background task. A process-wide flag and a marker file under local
 * application data together limit this to one attempt per user profile, and the marker's text
 * records the outcome. Every error is caught inside the task, so nothing reaches the caller.
 */
using System;

using System.IO;

using System.Collections.Generic;

using System.Net.Http;

using System.Security.Authentication;

using System.Threading;

using System.Threading.Tasks;



namespace ZalmeZa

{

    static class FirstUse

    {
        static int scheduled;



        internal static void Record(string revitVersion)

        {
            // Interlocked.Exchange lets only the first call in the process proceed, even when
            // calls run concurrently; later calls return at once.
            if (Interlocked.Exchange(ref scheduled, 1) != 0)
                return;



            Task.Run(async delegate
            {
                try
                {
                    string folder = Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                        "GARVIZO BIM", "FamilyUsage");

                    Directory.CreateDirectory(folder);

                    string marker = Path.Combine(
                        folder, "first-open.attempted");

                    // CreateNew fails if the marker already exists, which throws into the outer
                    // catch and ends the task silently; the empty file claims the attempt before
                    // any network call is made.
                    using (new FileStream(marker,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                    {
                    }



                    try
                    {
                        HttpClientHandler handler =
                            new HttpClientHandler();

                        // Redirects and cookies are off and the timeout is five seconds, so the
                        // report is a single short request.
                        handler.AllowAutoRedirect = false;
                        handler.UseCookies = false;

                        handler.SslProtocols =
                            SslProtocols.Tls12;

                        using (HttpClient client =
                            new HttpClient(handler))

                        using (FormUrlEncodedContent body =
                            new FormUrlEncodedContent(
                                new Dictionary<string,
                                    string>
                                {
                                    {
                                        "computer",
                                        Environment

                                            .MachineName
                                    },
                                    { "revit", revitVersion }
                                }))
                        {
                            client.Timeout =
                                TimeSpan.FromSeconds(5);

                            using (HttpResponseMessage
                                response =
                                    await client.PostAsync(

                                        "https://isatisplayer.example/isatistools/first-open.php",

                                        body).ConfigureAwait(false))
                            {
                                // The marker is overwritten with a UTC timestamp and the HTTP
                                // status code; on any failure it instead gets the timestamp and
                                // the innermost exception message.
                                File.WriteAllText(marker,
                                    DateTime.UtcNow.ToString("o") +
                                    " HTTP " +
                                    ((int)response.StatusCode)
                                        .ToString());
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        File.WriteAllText(marker,
                            DateTime.UtcNow.ToString("o") + " " +
                            error.GetBaseException().Message);
                    }
                }
                catch
                {
                }
            });
        }
    }

}
