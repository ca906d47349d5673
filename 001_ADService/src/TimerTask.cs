/*
 * Runs an endless loop that checks the clock about once a second. At the first pass in any hour
 * divisible by the Interval setting, it invokes the supplied delegate and then requests each URL
 * in the PageUrls setting. Instances are created only through CreateTimerTaskThread, which wraps
 * Start in an unstarted thread.
 */
using System;
using System.Threading;
using System.Configuration;
using log4net;
using System.Reflection;
using System.Net;

namespace ADService
{
    public class TimerTask
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Counts loop passes, and only the pass where it reaches 30 logs the liveness message.
        /// </summary>
        private int nCount = 0;
        /// <summary>
        /// Starts at MinValue so that the first matching hour always runs.
        /// </summary>
        private DateTime lastVisitHour = DateTime.MinValue;
        private TimerTaskDelegate deleTimerTask = null;

        private TimerTask(TimerTaskDelegate _deleTimerTask)
        {
            deleTimerTask = _deleTimerTask;
        }

        /// <summary>
        /// 配置文件的interval每至少要大于2。
        /// </summary>
        public void Start()
        {
            //在小时为Interval的倍数的时候执行访问页面
            while (true)
            {
                int interval = Convert.ToInt32(ConfigurationManager.AppSettings["Interval"]);
                DateTime now = DateTime.Now;
                int currentHour=now.Hour;
                // Each matching hour runs once: lastVisitHour holds the hour of the last run.
                DateTime thisHour = now.Date.AddHours(currentHour);
                // With an Interval of 3, any time from 15:00 to 15:59 matches. The first pass sets
                // lastVisitHour to today 15:00, so later passes in that hour skip. Hour 0 matches
                // for any Interval.
                if (currentHour%interval==0 && thisHour != lastVisitHour){
                    lastVisitHour = thisHour;
                    log4.Info("\r\n");
                    log4.Info("准备执行定时任务");
                    // A null delegate also skips the page visits, but lastVisitHour is still
                    // updated.
                    if (deleTimerTask != null)
                    {
                        deleTimerTask();
                        VisitPages();
                    }
                    Thread.Sleep(30*1000);//睡眠半分钟，不然的话will visit the pages more than once
                }
                Thread.Sleep(1000);

                nCount = nCount + 1;
                if (nCount == 30)//30秒之后输出一条hello信息，表示这个线程活着
                {
                    log4.Info("In TimeTask!");
                }
            }
        }

        /// <summary>
        /// Returns the thread unstarted, and the caller sets its options and calls Start.
        /// </summary>
        public static Thread CreateTimerTaskThread(TimerTaskDelegate _deleTimerTask)
        {
            TimerTask timerTask = new TimerTask(_deleTimerTask);
            Thread thrTimerTask = new Thread(new ThreadStart(timerTask.Start));
           
            return thrTimerTask;
        }

     

        private void VisitPages()
        {
            String pageUrls = ConfigurationManager.AppSettings["PageUrls"];
            if (!string.IsNullOrEmpty(pageUrls))
            {
                // Blank entries are skipped, and a failure on one URL is logged without stopping
                // the rest.
                foreach (string pageUrl in pageUrls.Split(';'))
                {
                    string url = pageUrl.Trim();
                    if (!string.IsNullOrEmpty(url))
                    {
                        try
                        {
                            string result = HttpConnectToServer(url);
                            log4.Info(url + ":" + result + "\r\n");
                        }
                        catch (Exception ex)
                        {
                            log4.Error("访问页面出错，请检查配置的页面" + url + "的地址是否正确\r\n");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 通过HttpWebResquest方式访问服务器
        /// </summary>
        /// <param name="ServerPage">页面地址</param>
        public string HttpConnectToServer(string ServerPage)
        {
            // Only whether a response arrives matters: the response is disposed unread and "ok" is
            // returned. Connection failures and HTTP error statuses surface as exceptions to
            // VisitPages.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerPage);
            try
            {
                 using (request.GetResponse())  //正确连接到服务器
                 {
                 }
                             
                 return "ok";
            }
            catch (Exception e)
            {
                throw (e);
            }

        }
      

    }
}
