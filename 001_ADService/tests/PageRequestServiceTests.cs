/*
 * Tests the page request job against a loopback HTTP listener. Serve opens the listener on a
 * random port, and a background thread answers each request. The first test writes a copy of the
 * shipped service config that points at that listener. It then starts the service in a separate
 * AppDomain and watches the log file for one line per configured page. The second test calls
 * HttpConnectToServer on a TimerTask directly.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ADService.Tests
{
    public class PageRequestServiceTests
    {
        // Serves GETs of /a/ and /b/ on loopback and answers 404 for anything else.
        static HttpListener Serve(out string root)
        {
            // The port falls between 20000 and 59999, since Random.Next excludes its upper bound.
            root = "http://127.0.0.1:" + new Random().Next(20000, 60000) + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            new Thread(() =>
            {
                // Disposing the listener at the end of a test's using block stops it. The pending
                // GetContext then throws, the catch swallows that, and IsListening ends the loop.
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        string path = context.Request.Url.AbsolutePath;
                        bool page = context.Request.HttpMethod == "GET" && (path == "/a/" || path == "/b/");
                        context.Response.StatusCode = page ? 200 : 404;
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// DoCallBack runs this inside the new domain, so the service there reads job.config as its
        /// configuration file.
        /// </summary>
        static void StartService()
        {
            new PageRequestService().ExecuteTimerTask();
        }

        [Fact]
        public void ExecuteTimerTaskGetsEveryConfiguredPage()
        {
            string root;
            using (Serve(out root))
            {
                // The service runs in a domain of its own, with the shipped config and the test's appSettings.
                string bin = Path.GetDirectoryName(typeof(PageRequestServiceTests).Assembly.Location), log = Path.Combine(bin, "PageRequestService.log");
                var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(bin, "PageRequestService.exe.config") }, ConfigurationUserLevel.None);
                // A start in minute 59 could let the 33-second wait below cross into the next
                // hour, where a later pass might visit the pages again.
                while (DateTime.Now.Minute == 59)
                    Thread.Sleep(1000);
                config.AppSettings.Settings["Interval"].Value = "1";
                // The list is separated by semicolons and holds a blank entry. Only the three real
                // URLs are expected in the log, and missing/ gets the listener's 404.
                config.AppSettings.Settings["PageUrls"].Value = root + "a/; ;" + root + "b/;" + root + "missing/";
                string configFile = Path.Combine(bin, "job.config");
                config.SaveAs(configFile);
                // The old log is deleted so lines from an earlier run cannot satisfy the poll.
                File.Delete(log);
                var domain = AppDomain.CreateDomain("job", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = configFile });
                domain.DoCallBack(StartService);

                string[] expected = { root + "a/:ok", root + "b/:ok", "请检查配置的页面" + root + "missing/的地址是否正确" };
                Func<string> read = () =>
                {
                    // ReadWrite sharing lets the file be read while the logger still holds it
                    // open. OpenOrCreate avoids an exception before the first line has been
                    // written.
                    using (var reader = new StreamReader(new FileStream(log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                        return reader.ReadToEnd();
                };
                string text = "";
                // Polls every 100 ms for at most 100 reads, about 10 seconds, and stops early once
                // every expected line is present.
                for (int i = 0; i < 100 && !expected.All(text.Contains); i++)
                {
                    Thread.Sleep(100);
                    text = read();
                }
                foreach (string e in expected)
                    Assert.Contains(e, text);
                // The next pass, about 31 seconds on, is still in the hour and visits nothing.
                Thread.Sleep(33000);
                // Exactly one a/ line shows that the later pass did not visit the page again.
                Assert.Single(Regex.Matches(read(), Regex.Escape(expected[0])));
            }
        }

        [Fact]
        public void HttpConnectToServerReturnsOkOrThrowsOnErrorStatus()
        {
            // TimerTask's constructor is non-public, so reflection creates it with a single null
            // argument.
            var task = (TimerTask)Activator.CreateInstance(typeof(TimerTask), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { null }, null);
            string root;
            using (Serve(out root))
            {
                Assert.Equal("ok", task.HttpConnectToServer(root + "a/"));
                var error = Assert.Throws<WebException>(() => task.HttpConnectToServer(root + "missing/"));
                // The 404 response stays attached to the WebException.
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
            }
        }
    }
}
