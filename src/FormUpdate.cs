/*
 * Updates a desktop app from a server and maintains its desktop shortcut. At load, the form stays
 * hidden, opens a download page in the browser on Windows 8 or later, creates the shortcut and
 * exits. The update path runs through CheckVersion, which compares the version field of the
 * server's package.json with the local one, then starts a background thread that runs
 * UpdateSpecific with either the full or the small archive. UpdateSpecific downloads into a
 * freshly emptied temp folder, unzips, copies the tree over the install, restarts the app and
 * exits. downloadFile and Decompress share progressBar1 and label1 for progress, and the folders
 * used are derived from currPath by walking up parents.
 */
using IWshRuntimeLibrary;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ElectronUpdate
{
    public partial class FormUpdate : Form
    {
        /// <summary>
        /// Only the "version" field of this JSON is read, by GetVersion.
        /// </summary>
        string Version_Url = "http://update-server.example/Electron/out/daldavik-win32-x64/webapp/resources/app/package.json";


        /// <summary>
        /// Full archive, chosen when the first version part differs; UpdateSpecific copies its
        /// top-level webapp folder to three levels above the base directory.
        /// </summary>
        string All_Url = "http://update-server.example/Electron/out/daldavik-win32-x64/zipfile_package/webapp.zip";
        /// <summary>
        /// Small archive, chosen when only the second or third version part differs; its top-level
        /// app folder is copied to the parent of the base directory.
        /// </summary>
        string Small_Url = "http://update-server.example/Electron/out/daldavik-win32-x64/zipfile_package/app.zip";
        //线程：检查更新
        Thread thMain = null;
        //当前路径
        string currPath = System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        public FormUpdate()
        {
            StartPosition = FormStartPosition.CenterScreen;   //窗体居中 
            InitializeComponent();
        }

        /// <summary>
        /// Load handler wired in the designer; the process ends here, so Application.Run in Program
        /// never returns normally.
        /// </summary>
        private void FormUpdate_Load(object sender, EventArgs e)
        {
            // Keeps the window out of sight; CheckVersion calls Show only after an update thread
            // has started.
            this.Hide();
            // Lets the background update thread write progressBar1 and label1 directly without
            // Invoke; with the check on (by default when a debugger is attached), those writes
            // would throw InvalidOperationException.
            Control.CheckForIllegalCrossThreadCalls = false;
            
            // 检查系统版本，Windows 8 及以上版本打开下载网页
            if (IsWindows8OrLater())
            {
                // If the shell launch fails, OpenNewUrl falls back to cmd start and then to a
                // console message.
                OpenNewUrl("https://download-portal.example/static/Download/BBT/pages/index.html");
            }
            
            // 创建桌面快捷方式
            CreateShortcuts();
            
            // Exit code 0 ends the process at once, including any background threads.
            Environment.Exit(0);
        }
        /// <summary>
        /// 检查更新
        /// ①获取线上版本号 服务器package.json 
        /// ②获取本地配置的版本文件
        /// ③下载线上文件 服务器文件 压缩包
        /// ④解压缩，包括文件复制
        /// </summary>
        private void CheckVersion()
        {
            ///获取服务器版本号
            string urlResult = GetVersion(this.Version_Url);
            // GetVersion returns "" on any network, status or parse failure, so an unreachable
            // server means no update.
            if (urlResult != "")//表示待更新
            {
                DirectoryInfo thisinfo = new DirectoryInfo(currPath);
                string package_json_file_path = thisinfo.Parent.FullName + "\\package.json";
                // "" when the file is missing, unreadable or lacks a version field; the check
                // below then skips the update.
                string localResult = GetVersionLocal(package_json_file_path);

                LogHelper.Instance.CustomLog("log", "【当前路径】" + currPath);
                LogHelper.Instance.CustomLog("log", "【配置文件路径】" + package_json_file_path);
                LogHelper.Instance.CustomLog("log", "【本地版本号】" + localResult + "【服务器版本号】" + urlResult);
                if (localResult != "")//存在本地版本文件 若不存在，显示联系管理员
                {
                    if (localResult != urlResult)//如果版本号不相等更新
                    { 
                       
                        // Both versions need at least three numeric dot-separated parts for the
                        // compares below, e.g. "2.0" has no index 2.
                        string[] Array_Url = urlResult.Split('.');
                        string[] Array_Local = localResult.Split('.');
                        //相关规则     1.大版本1.小版本2.小版本3 全量更新
                        if (Convert.ToInt32(Array_Local[0]) != Convert.ToInt32(Array_Url[0]))
                        {
                            // Example: local 1.4.2, server 2.0.0: first parts differ, so the full
                            // archive with type 1.
                            thMain = new Thread(new ThreadStart(()=> UpdateSpecific(All_Url, 1)));
                            // A background thread does not hold the process open; on success
                            // UpdateSpecific ends the process itself.
                            thMain.IsBackground = true;
                            thMain.Start();
                        }
                        else if (Convert.ToInt32(Array_Local[1]) != Convert.ToInt32(Array_Url[1]) ||
                            Convert.ToInt32(Array_Local[2]) != Convert.ToInt32(Array_Url[2]))
                        { 
                            // Example: local 1.4.2, server 1.5.0 or 1.4.3: same first part, so the
                            // small archive with type 2.
                            thMain = new Thread(new ThreadStart(() => UpdateSpecific(Small_Url, 2)));
                            thMain.IsBackground = true;
                            thMain.Start();
                        }
                        // The running app is killed so its files can be overwritten, but only when a
                        // rule above started the download thread: versions that differ only in a
                        // fourth part or in leading zeros leave the app running. This runs right
                        // after the download thread starts and does not wait for it.
                        if (thMain == null) { return; }
                        // Shows the progress window now that a download is running.
                        this.Show();
                        try
                        {
                            string processName = "daldavik";
                            // The name is given without ".exe"; an exception on any process stops
                            // the loop and is only logged.
                            Process[] mProcess = Process.GetProcessesByName(processName);
                            foreach (Process mP in mProcess)
                            {
                                // A process can still exit between this check and Kill; the
                                // resulting exception lands in the catch.
                                if (!mP.HasExited)
                                {
                                    mP.Kill();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Instance.CustomLog("error", "【关闭运行程序】" + ex.Message);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 更新指定文件
        /// </summary>
        /// <param name="downloadPath"></param>
        private void UpdateSpecific(String downloadPath, int type)
        {
            //创建升级下载的目录
            string tempPath = GetSavePath(currPath + "temp\\");//更新升级zip临时路径
            //根据下载路径拆分文件名字
            string downloadName = "";
            // The file name is the last URL segment, e.g. ".../zipfile_package/app.zip" gives
            // "app.zip".
            string[] arrayName = downloadPath.Split('/');
            if (arrayName.Length != 0)
            {
                downloadName = arrayName[arrayName.Length - 1];
            }

            // The archive is saved inside the temp folder, which is also the extraction root for
            // Decompress.
            string zipFileName = tempPath + downloadName;
            //开始下载
            bool isSuccessDownload = downloadFile(downloadPath, zipFileName);
            LogHelper.Instance.CustomLog("log", "下载压缩包完成");

            // On a download or unzip failure the method just returns: no restart, no exit, and the
            // temp folder keeps what was written.
            if (isSuccessDownload)
            {
                bool isSuccessDecompress = Decompress(zipFileName, tempPath);
                LogHelper.Instance.CustomLog("log", "解压压缩包完成");

                if (isSuccessDecompress)
                {
                    // The bar is reset to a two-step scale: 1 after unzipping, 2 after a
                    // successful copy.
                    ProgressBar processBarTotal = this.progressBar1;
                    processBarTotal.Maximum = 2;
                    processBarTotal.Value = 1;
                    label1.Text = "正在安装...";
                    string pathCopy = "";//需要复制替换的路径 
                    DirectoryInfo thisinfo = new DirectoryInfo(currPath); 
                    if (type == 1)//表示全量更新压缩包 webapp.zip
                    {
                        tempPath = tempPath + "webapp\\"; 
                        //绿色版路径 D:\package_green\电子书包app_win32-x64\webapp\update 父父父
                        pathCopy = thisinfo.Parent.Parent.Parent.FullName + "\\";
                        LogHelper.Instance.CustomLog("log", "【pathCopy路径全部】" + pathCopy);
                    }
                    else if (type == 2)
                    {
                        tempPath = tempPath + "app\\";
                        //文件路径 D:\package_green\电子书包app_win32-x64\webapp\resources\app\ElectronUpdate.exe
                        pathCopy = thisinfo.Parent.FullName + "\\";
                        LogHelper.Instance.CustomLog("log", "【pathCopy路径】" + pathCopy);
                    }
                    // The copy result only moves the bar; the app is restarted and the process
                    // exits either way.
                    bool isSuccessCopy = CopyToFiles(tempPath, pathCopy);
                    if (isSuccessCopy)
                    {
                        processBarTotal.Value = 2;
                    }

                    LogHelper.Instance.CustomLog("log", "Copy文件完成");
                    // The app executable is started from three levels above the base directory,
                    // the same folder the full archive is copied into.
                    string ExePath = thisinfo.Parent.Parent.Parent.FullName + @"\daldavik.exe";
                    Process.Start(ExePath);
                    LogHelper.Instance.CustomLog("log", "启动运行程序" + ExePath);
                    // 创建桌面快捷方式
                    CreateShortcuts();
                    // Ends the process from the worker thread, taking the hidden form with it.
                    Environment.Exit(0);
                }
            }
        }
        //获取保存更新路径
        private string GetSavePath(string path)
        {
            // Always returns an empty directory: existing contents are deleted recursively first,
            // so leftovers from an earlier run don't mix into the new archive.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            else { 
                Directory.Delete(path, true);
                Directory.CreateDirectory(path);
            }
             
            return path;
        }
        //下载
        public bool downloadFile(string URL, string path)
        {
            float percent = 0;

            ProgressBar processBarTotal = this.progressBar1;
            try
            {
                HttpWebRequest Myrq = (HttpWebRequest)System.Net.WebRequest.Create(URL);
                // The response and both streams are closed even when a read, write or progress
                // update throws, so the file is not left locked.
                using (HttpWebResponse myrp = (HttpWebResponse)Myrq.GetResponse())
                {
                    // A response without a length gives -1, which the Maximum setter rejects, so
                    // the download is reported as failed.
                    long totalBytes = myrp.ContentLength;
                    if (processBarTotal != null)
                    {
                   
                        processBarTotal.Maximum = (int)totalBytes;
                    }
                    using (Stream st = myrp.GetResponseStream())
                    using (Stream so = new FileStream(path, FileMode.Create))
                    {
                        long totalDownloadedByte = 0;
                        byte[] by = new byte[1024];
                        // Read-ahead loop: the first chunk is read here and the next at the end of
                        // each pass, so a 0 return means end of stream.
                        int osize = st.Read(by, 0, by.Length);
                        while (osize > 0)
                        {
                            totalDownloadedByte = osize + totalDownloadedByte;
                            Application.DoEvents();
                            so.Write(by, 0, osize);
                            if (processBarTotal != null)
                            {
                                processBarTotal.Value = (int)totalDownloadedByte;
                            }
                            osize = st.Read(by, 0, by.Length);

                            // Example: 512000 of 1024000 bytes gives 50, shown as "50%".
                            percent = (float)totalDownloadedByte / totalBytes * 100;

                            label1.Text = "正在下载安装包..." + Convert.ToInt32(percent).ToString() + "%";
                 
                            Application.DoEvents();
                        }
                        so.Close();
                        st.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure returns false; a partly written file stays in the temp folder until
                // GetSavePath empties it on the next run.
                LogHelper.Instance.CustomLog("error", "【从服务器上下载文件】" + ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// 解压
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="targetPath"></param>
        /// <returns></returns>
        public bool Decompress(String sourceFile, String targetPath)
        {
            float percent = 0;
            try
            {
                ProgressBar processBarTotal = this.progressBar1;
                // The archive is read twice: this pass counts file entries to size the bar, and
                // the second pass extracts. Entries whose names end in a separator have an empty
                // file name and are not counted, e.g. "app/", "app/a.js", "app/lib/b.js" count 2.
                using (ZipInputStream s = new ZipInputStream(File.OpenRead(sourceFile)))
                {
                    int fileTotal = 0;
                    ZipEntry theEntry;
                    while ((theEntry = s.GetNextEntry()) != null)
                    {
                        string fileNameNew = Path.GetFileName(theEntry.Name);
                        // 判断文件路径是否是文件夹   
                        if (fileNameNew == String.Empty)
                        {
                            continue;
                        }
                        fileTotal = fileTotal + 1;
                    }

                    if (processBarTotal != null)
                    {
                        processBarTotal.Maximum = fileTotal;
                    }
                }

                using (ZipInputStream a = new ZipInputStream(File.OpenRead(sourceFile)))
                {
                    ZipEntry entry; 
                    long count = 0;
                    while ((entry = a.GetNextEntry()) != null)
                    {
                        // Entry paths are joined to targetPath as they stand, so "app/lib/b.js"
                        // lands in targetPath's app\lib folder, which is created before the file.
                        string directoryName = Path.Combine(targetPath, Path.GetDirectoryName(entry.Name));
                        string fileName = Path.Combine(directoryName, Path.GetFileName(entry.Name));
                        string fileNameNew = Path.GetFileName(entry.Name);
                        // 创建文件目录   
                        if (directoryName.Length > 0)
                        {
                            Directory.CreateDirectory(directoryName);
                        }
                        if (fileNameNew != String.Empty)
                        {
                            // File.Create overwrites a file already at this path.
                            using (FileStream fileWriter = File.Create(fileName))
                            {
                                int size = 4096;
                                byte[] data = new byte[4096];
                                while (true)
                                {
                                    // Read returns 0 at the end of the current entry, not of the
                                    // whole archive.
                                    size = a.Read(data, 0, data.Length);
                                    if (size > 0)
                                    {
                                        fileWriter.Write(data, 0, size);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                count++;

                                Application.DoEvents();
                                if (processBarTotal != null)
                                {
                                    processBarTotal.Value = (int)count;
                                }
                                //计算解压进度 
                                percent = (float)count / processBarTotal.Maximum * 100;

                                label1.Text = "正在解析安装包..." + Convert.ToInt32(percent).ToString() + "%";

                                Application.DoEvents();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.CustomLog("error", "【解压文件】" + ex.Message);
                // Any error, including a corrupt archive, yields false; files extracted so far
                // stay on disk.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Recursively copies the srcDir tree into destDir, overwriting existing files. Both paths
        /// must end with a backslash because names are joined by plain concatenation, e.g. "C:\x\"
        /// + "a.js".
        /// </summary>
        public bool CopyToFiles(string srcDir, string destDir)
        {
            LogHelper.Instance.CustomLog("运行拷贝文件", "【srcDir】:" + srcDir + "\n【destDir】:" + destDir);

            try
            {
                if (!System.IO.Directory.Exists(destDir))
                {
                    System.IO.Directory.CreateDirectory(destDir);
                }
                string destSubDir;
                string destFile;
                string[] files = System.IO.Directory.GetFiles(srcDir);
                foreach (string file in files)
                {
                    // Any file whose full path contains this text is not copied; the match is
                    // case-sensitive.
                    if (file.Contains("ElectronUpdate.exe")) { continue; }
                    //获得旧文件  
                    System.IO.FileInfo oldFile = new System.IO.FileInfo(file);
                    //使用旧文件名创建新文件  
                    destFile = destDir + oldFile.Name;
                    LogHelper.Instance.CustomLog("拷贝文件1", "【旧路径】" + file + "\n【新路径】" + destFile);

                    //拷贝到新的位置  
                    System.IO.File.Copy(file, destFile, true);
                }
                string[] directories = System.IO.Directory.GetDirectories(srcDir);
                foreach (string dir in directories)
                {
                    // The same text test applies to folders, so a folder whose path contains it is
                    // skipped along with everything inside it.
                    if (dir.Contains("ElectronUpdate.exe")) { continue; }
                    //获得目录来命名新文件夹
                    //获取文件夹  
                    System.IO.DirectoryInfo oldDir = new System.IO.DirectoryInfo(dir);
                    //使用旧文件夹名字创建新文件夹  
                    destSubDir = destDir + oldDir.Name;

                    LogHelper.Instance.CustomLog("拷贝文件2", "【旧路径】" + dir + "\n【新路径】" + destSubDir);

                    // The trailing backslashes keep the concatenation rule for the next level. A
                    // failure in a subfolder makes the whole copy fail.
                    if (!CopyToFiles(dir + "\\", destSubDir + "\\")) { return false; } //递归拷贝子目录
                }
            }
            catch (Exception ex)
            {
                // The first failing file or folder stops the copy; anything already copied stays
                // in place.
                LogHelper.Instance.CustomLog("error", "【拷贝文件】" + ex.Message);
                return false;
            }
            return true;
        }
        private string GetVersion(string url)
        {
            string version = "";
            try
            {
                string retString = string.Empty;
                HttpWebRequest myHttpWebRequest = (System.Net.WebRequest.Create(url) as HttpWebRequest);
                myHttpWebRequest.KeepAlive = false;
                // Redirects are not followed: a 3xx response leaves retString empty, JObject.Parse
                // then throws, and the result is "".
                myHttpWebRequest.AllowAutoRedirect = false;
                myHttpWebRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 2.0.50727)";
                // The timeout is in milliseconds: 10 seconds.
                myHttpWebRequest.Timeout = 10000;
                myHttpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=utf-8";

                using (HttpWebResponse myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse())
                {
                    // A body is read only on 200 or 206; any other status leads to the same parse
                    // failure and "".
                    if (myHttpWebResponse.StatusCode == HttpStatusCode.OK || myHttpWebResponse.StatusCode == HttpStatusCode.PartialContent)
                    {
                        Stream myResponseStream = myHttpWebResponse.GetResponseStream();
                        StreamReader myStreamReader = new StreamReader(myResponseStream);
                        retString = myStreamReader.ReadToEnd();
                    }
                }
                JObject o = JObject.Parse(retString);
                // A missing "version" key yields null here, and the resulting exception is caught,
                // so the result is "".
                version = o["version"].ToString();

            }
            catch (Exception ex)
            {
                 // Sets the label from the calling thread, then sleeps three seconds before
                 // returning "".
                 label1.Text = "网络异常";
                LogHelper.Instance.CustomLog("error", "【从服务器上获取版本号】" + ex.Message);
                Thread.Sleep(3000);
            }
            return version;
        }
        private string GetVersionLocal(string path)
        {
            string version = "";
            try
            {
                string retString = "";
                // Read as UTF-8; a missing file or bad JSON is logged and gives "".
                using (StreamReader file = new StreamReader(path, Encoding.UTF8))
                {
                    retString = file.ReadToEnd();
                }
                JObject o = JObject.Parse(retString);
                version = o["version"].ToString();
            }
            catch (Exception ex)
            {
                LogHelper.Instance.CustomLog("error", "【获取本地版本号】" + ex.Message);
            }
            return version;
        }
        /// <summary>
        /// 打开新网址
        /// </summary>
        /// <param name="url"></param>
        private void OpenNewUrl(string url)
        {
            try
            {
                // On .NET Framework, Process.Start with a URL uses shell execute, which opens the
                // default browser.
                Process.Start(url);
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is System.InvalidOperationException || ex is System.ObjectDisposedException)
            {
                // 备选方案：使用cmd启动
                try
                {
                    // The fallback passes the URL to cmd's start command; UseShellExecute false
                    // together with CreateNoWindow keeps a console window from appearing.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd",
                        Arguments = "/c start " + url,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                }
                catch 
                {
                    // Last resort: only writes to the console; nothing is shown in the form.
                    Console.WriteLine("无法自动打开浏览器。请手动访问: " + url);
                }
            }
        }

        /// <summary>
        /// 创建桌面快捷方式
        /// </summary>
        private void CreateShortcuts()
        {
            try
            {
                DirectoryInfo thisinfo = new DirectoryInfo(currPath);
                string appName = "学习平台";

                // 桌面快捷方式路径
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                // 双击快捷方式的完整路径
                string shortcutPath = System.IO.Path.Combine(desktopPath, appName + ".lnk");

                // 检查是否已经存在快捷方式，如果存在则跳过创建
                if (System.IO.File.Exists(shortcutPath))
                {
                    // An existing shortcut with this name is left as is, even if it points
                    // elsewhere.
                    return;
                }

                // 创建快捷方式
                WshShell wsh = new WshShell();
                // Uses the Windows Script Host COM object; the .lnk file is written only when Save
                // is called.
                IWshShortcut shortcut = (IWshShortcut)wsh.CreateShortcut(shortcutPath);
                // The target is the same daldavik.exe that UpdateSpecific restarts, three levels
                // above the base directory.
                shortcut.TargetPath = System.IO.Path.Combine(thisinfo.Parent.Parent.Parent.FullName, "daldavik.exe");
                shortcut.Arguments = "";
                shortcut.Description = appName;
                // The working directory is the base directory, not the target's folder.
                shortcut.WorkingDirectory = currPath;
                // The icon is taken from images\favicon.ico under the base directory.
                shortcut.IconLocation = System.IO.Path.Combine(currPath, "images", "favicon.ico");
                // Window style 1 opens the target in a normal window.
                shortcut.WindowStyle = 1;
                // 保存快捷方式
                shortcut.Save();
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller continues.
                LogHelper.Instance.Error("生成桌面快捷方式出错", ex);
            }
        }

        /// <summary>
        /// 检查是否运行在 Windows 8 或更高版本上
        /// </summary>
        private static bool IsWindows8OrLater()
        {
            Version osVersion = Environment.OSVersion.Version;
            // Windows 8 is version 6.2: 6.1 gives false, 6.2 and 10.0 give true. Apps without a
            // compatibility manifest see 6.2 on later releases, which still passes.
            return osVersion.Major > 6 || (osVersion.Major == 6 && osVersion.Minor >= 2);
        }
    }
}
