/*
 * Tests the cache update job against a loopback HTTP listener that records every request it
 * receives. The first test sets the job's Hour and Minute to the current time and points its page
 * list at the listener. It then runs the service in a separate AppDomain and waits for one log
 * line per page. Finally it checks that each page got exactly one POST during that minute. The
 * second test calls HttpConnectToServer on a TimerTask directly and checks its return value and
 * its exception.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace ADService.Tests
{
    public class UpdateCacheServiceTests
    {
        // Serves /a/ and /b/ on loopback, each replying with its own body, and answers 404 for any
        // other page. Every request is recorded as "METHOD path body".
        static HttpListener Serve(out string root, ConcurrentBag<string> requests)
        {
            root = "http://127.0.0.1:" + new Random().Next(20000, 60000) + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        string path = context.Request.Url.AbsolutePath;
                        // The body is read before replying so POST data is captured. A request
                        // with no body is recorded with an empty tail.
                        using (var body = new StreamReader(context.Request.InputStream))
                            requests.Add(context.Request.HttpMethod + " " + path + " " + body.ReadToEnd());
                        if (path == "/a/" || path == "/b/")
                        {
                            // The reply is the fixed prefix plus the path without slashes, so
                            // "/a/" gives the prefix followed by "a".
                            byte[] reply = Encoding.UTF8.GetBytes("已更新" + path.Trim('/'));
                            context.Response.OutputStream.Write(reply, 0, reply.Length);
                        }
                        else
                            context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void StartService()
        {
            // DoCallBack runs this inside the new domain, so the service there reads job.config.
            new UpdateCacheService().ExecuteTimerTask();
        }

        [Fact]
        public void ExecuteTimerTaskPostsToEveryConfiguredPage()
        {
            string root;
            var requests = new ConcurrentBag<string>();
            using (Serve(out root, requests))
            {
                // The service runs in a domain of its own, with the shipped config and the test's appSettings.
                string bin = Path.GetDirectoryName(typeof(UpdateCacheServiceTests).Assembly.Location), log = Path.Combine(bin, "UpdateCacheService.log");
                var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(bin, "UpdateCacheService.exe.config") }, ConfigurationUserLevel.None);
                // Starting at second 45 or earlier keeps the pass about 11 seconds later inside
                // the minute set below.
                while (DateTime.Now.Second > 45)
                    Thread.Sleep(1000);
                // The schedule is set to the current hour and minute so the job's first pass falls
                // due now.
                config.AppSettings.Settings["Hour"].Value = DateTime.Now.Hour.ToString();
                config.AppSettings.Settings["Minute"].Value = DateTime.Now.Minute.ToString();
                // The blank entry between the semicolons should produce no request; only a/ and b/
                // are expected.
                config.AppSettings.Settings["UpdateApplicationPage"].Value = root + "a/; ;" + root + "b/";
                string configFile = Path.Combine(bin, "job.config");
                config.SaveAs(configFile);
                // The old log is deleted so lines from an earlier run cannot satisfy the poll.
                File.Delete(log);
                var domain = AppDomain.CreateDomain("job", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = configFile });
                domain.DoCallBack(StartService);

                // Each log line is the page URL, a colon, then that page's reply body.
                string[] expected = { root + "a/:已更新a", root + "b/:已更新b" };
                string text = "";
                // Polls every 100 ms for at most 100 reads, about 10 seconds. ReadWrite sharing
                // allows reading while the logger holds the file.
                for (int i = 0; i < 100 && !expected.All(text.Contains); i++)
                {
                    Thread.Sleep(100);
                    using (var reader = new StreamReader(new FileStream(log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                        text = reader.ReadToEnd();
                }
                foreach (string e in expected)
                    Assert.Contains(e, text);
                // The next pass, about 11 seconds on, is still in the minute and posts nothing.
                Thread.Sleep(13000);
                // One POST per page with body data=test shows that the second pass within the
                // minute posted nothing.
                Assert.Single(requests, r => r == "POST /a/ data=test");
                Assert.Single(requests, r => r == "POST /b/ data=test");
            }
        }

        [Fact]
        public void HttpConnectToServerReturnsReplyOrThrowsOnErrorStatus()
        {
            // TimerTask's constructor is non-public, so reflection creates it with a single null
            // argument.
            var task = (TimerTask)Activator.CreateInstance(typeof(TimerTask), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { null }, null);
            string root;
            using (Serve(out root, new ConcurrentBag<string>()))
            {
                // On success the call returns the reply body as text.
                Assert.Equal("已更新a", task.HttpConnectToServer(root + "a/"));
                var error = Assert.Throws<WebException>(() => task.HttpConnectToServer(root + "missing/"));
                // The 404 response stays attached to the thrown WebException.
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
            }
        }
    }
}
