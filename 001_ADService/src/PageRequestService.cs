/*
 * Windows service that, when started, spins up a TimerTask thread which calls SpaceTask at
 * matching hours and then requests the configured pages. Start failures are logged rather than
 * rethrown, and stopping only writes a log entry.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using log4net;
using System.Reflection;

namespace ADService
{
    public partial class PageRequestService : ServiceBase
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public PageRequestService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                log4.Info("服务已启动：");
                ExecuteTimerTask();
            }
            catch (Exception ex)
            {
                log4.Error("服务启动失败", ex);
            }
        }

        protected override void OnStop()
        {
            log4.Info("服务已停止");
        }

        /// <summary>
        /// 启动定时服务
        /// </summary>
        public void ExecuteTimerTask()
        {
            TimerTaskDelegate deleTimerTask = new TimerTaskDelegate(SpaceTask);
            Thread thrTimerTask = TimerTask.CreateTimerTaskThread(deleTimerTask);
            // Marked background because the timer loop has no exit, so the thread must not keep
            // the process alive after the service stops.
            thrTimerTask.IsBackground = true;
            thrTimerTask.Start();

            log4.Info("定时任务已启动:");
        }

        /// <summary>
        /// Passed as the timed task, and it only writes a log line.
        /// </summary>
        public void SpaceTask()
        {
            log4.Info("执行空任务:");
        }
    }
}
