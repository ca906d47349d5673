/*
 * Windows service whose start hands the work to a background thread running the TimerTask loop,
 * with SpaceTask as the daily job, so OnStart returns at once. SpaceTask only writes a log line,
 * leaving the configured page visits as the real work done each day. OnStop only logs.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Timers;
using log4net;
using System.Reflection;
using System.Threading;

namespace ADService
{
    public class UpdateCacheService : ServiceBase
    {

        #region 属性

        private System.ComponentModel.IContainer components = null;

        static ILog log4 = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region 服务启动、关闭方法
        public UpdateCacheService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Failures while starting the thread are logged rather than rethrown, so the service
            // still reports a successful start.
            try
            {
                log4.Info("服务已启动：");
                ExecuteTimerTask();
            }
            catch (Exception ex)
            {
                log4.Error("服务启动失败",ex);
            }
        }


        protected override void OnStop()
        {
            log4.Info("服务已停止");
        }
        #endregion
        /// <summary>
        /// 执行定时任务
        /// </summary>
        public void ExecuteTimerTask()
        {
            //开启执行定时任务的线程
            TimerTaskDelegate deleTimerTask = new TimerTaskDelegate(SpaceTask);
            Thread timertaskThread = TimerTask.CreateTimerTaskThread(deleTimerTask);
            // As a background thread, its endless loop does not keep the process alive once the
            // service stops.
            timertaskThread.IsBackground = true;
            timertaskThread.Start();
            log4.Info("定时任务已启动:");
        }

        public void SpaceTask()
        {
            log4.Info("执行空任务:");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            // 
            // UpdateCacheService
            // 
            this.ServiceName = "Service1";

        }
        #endregion

    }
}
