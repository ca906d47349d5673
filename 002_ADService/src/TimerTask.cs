/*
 * Runs a daily job on a dedicated thread. A polling loop checks once a second whether the local
 * clock matches the configured Hour and Minute. On a match it calls the supplied delegate and then
 * posts to every page listed in UpdateApplicationPage. Instances are made only through
 * CreateTimerTaskThread, which returns an unstarted thread that the caller must start. A failure
 * on one page is logged and does not stop the remaining pages or the loop.
 */
using System;
using System.Text;
using System.Threading;
using System.Configuration;
using System.Net;
using System.IO;
using log4net;
using System.Reflection;

namespace ADService
{
    //定义定时任务委托
    public delegate void TimerTaskDelegate();

    public class TimerTask
    {
        static ILog log4 = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private TimerTaskDelegate deleTimerTask;
        /// <summary>
        /// Counts loop passes; reaching 30, about thirty seconds after start, logs a single
        /// heartbeat line, since the counter keeps rising past 30 afterwards.
        /// </summary>
        int nCount = 0;

        //创建此类的私有构造函数
        private TimerTask(TimerTaskDelegate _deleTimerTask)
        {
            this.deleTimerTask = _deleTimerTask;
        }

        //对外公开的启动方法
        public void Start()
        {
            while (true)
            {
                DateTime presentTime = DateTime.Now;
                // A missing key reaches Convert.ToInt32 as null and becomes 0, so an absent Hour
                // or Minute means hour or minute 0.
                bool isTriggerUpdate = (presentTime.Hour == Convert.ToInt32(ConfigurationManager.AppSettings.Get("Hour")))
                    && (presentTime.Minute == Convert.ToInt32(ConfigurationManager.AppSettings.Get("Minute")));
                if (isTriggerUpdate)
                {
                    log4.Info("\r\n");
                    log4.Info("准备执行定时任务");
                    // With no delegate, neither the delegate nor the page visits run, but the
                    // minute-long sleep below still happens.
                    if (deleTimerTask != null)
                    {
                        deleTimerTask();
                        VisitPages();
                    }
                    // Sleeping a whole minute leaves the matching minute, so the task fires once.
                    Thread.Sleep(60000);
                }
                Thread.Sleep(1000);//等待1秒钟
                nCount++;
                if (nCount == 30)
                {
                    log4.Info("In TimeTask!");
                }
            }
        }

        //对外公开的创建定时任务线程方法
        public static Thread CreateTimerTaskThread(TimerTaskDelegate _deleTimerTask)
        {
            TimerTask timerTask = new TimerTask(_deleTimerTask);//创建执行定时任务的实例

            //创建执行线程
            Thread tmpThread = new Thread(new ThreadStart(timerTask.Start));
            return tmpThread;
        }

        private void VisitPages()
        {
            // Pages are a semicolon-separated list; entries are trimmed and blanks skipped, so "a;
            // ;b" visits a and b.
            string rootUrl = ConfigurationManager.AppSettings["UpdateApplicationPage"];
            if (!string.IsNullOrEmpty(rootUrl))
            {
                string[] subPages = rootUrl.Split(';');
                for (int iSub = 0; iSub < subPages.Length; iSub++)
                {
                    string url = subPages[iSub].Trim();
                    if (!string.IsNullOrEmpty(url))
                    {
                        try
                        {
                            string str = HttpConnectToServer(url);
                            log4.Info(url + ":" + str + "\r\n");
                        }
                        catch (Exception)
                        {
                            log4.Error("访问页面出错，请检查配置的页面" + url + "的地址是否正确\r\n");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the response body. Throws when the request stream or the response cannot be
        /// obtained.
        /// </summary>
        public string HttpConnectToServer(string ServerPage)
        {
            // Sends a fixed form body; its length must be set before the request stream is opened
            // and written.
            byte[] PostData = Encoding.Default.GetBytes("data=test");
            HttpWebRequest httpConn = (HttpWebRequest)WebRequest.Create(ServerPage);
            httpConn.Method = "POST";
            httpConn.ContentLength = PostData.Length;
            httpConn.ContentType = "application/x-www-form-urlencoded";
            Stream newStream = null;

            try
            {
                newStream = httpConn.GetRequestStream();
            }
            catch (Exception)
            {
                throw;
            }

            newStream.Write(PostData, 0, PostData.Length);
            newStream.Close();

            string sResult = string.Empty;
            try
            {
                using (HttpWebResponse myResponse = (HttpWebResponse)httpConn.GetResponse())
                using (StreamReader reader = new StreamReader(myResponse.GetResponseStream(), Encoding.UTF8))
                {
                    sResult = reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                // Non-success status codes make GetResponse throw, so they also reach the caller.
                throw;
            }

            return sResult;

        }
    }
}
