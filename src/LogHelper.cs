using System;
using System.IO;

namespace ElectronUpdate
{
    /// <summary>
    /// 日志：每种类型一个文件，写在程序目录的 log 文件夹下，每行带时间
    /// FormUpdate calls it from the UI thread and from the update thread, so each write is locked.
    /// </summary>
    public class LogHelper
    {
        public static readonly LogHelper Instance = new LogHelper();
        private readonly object locker = new object();

        public void CustomLog(string type, string message)
        {
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            lock (locker)
            {
                Directory.CreateDirectory(logPath);
                File.AppendAllText(Path.Combine(logPath, type + ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }

        public void Error(string message, Exception ex)
        {
            CustomLog("error", message + "：" + ex);
        }
    }
}
