/*
 * Runs a Windows Forms update dialog that reads gateway settings from Config.ini, downloads an XML
 * file list from that gateway into a temp folder and compares each listed file's last-write minute
 * against the server date. When bRunrunasDownloadStart is set, ChkFileList downloads every
 * differing file and certificate. Otherwise CheckDonwloadFileYON only checks: it may start a
 * background download of a newer installer, or it sets bRunrunasRestart when anything differs. The
 * installer thread reports through static fields under a lock, and a UI timer polls them and
 * closes the form. CloseStartProcess runs once per process and launches either the installer or
 * the configured start program.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AIODVFileList
{
    public class ProgramUpdate : Form
    {
        /// <summary>
        /// Used by AESDecrypt as UTF-8 bytes, so the key must encode to 32 bytes for a 256-bit AES
        /// key and the IV to 16 bytes to match the 128-bit block size.
        /// </summary>
        public static readonly string key = "REPLACE_WITH_32_BYTE_SECRET_KEY!";
        public static readonly string iv = "REPLACE_16B_IV!!";

        /// <summary>
        /// Set by the check pass at the first missing or differing file or certificate; if it is
        /// still true after the user's answer, CloseStartProcess is skipped so the start program is
        /// not launched.
        /// </summary>
        public  bool bRunrunasRestart = false;
        /// <summary>
        /// Chooses the completion handler in ProgramUpdate_Load: true kills the viewer processes
        /// and performs the full update in ChkFileList, false only checks in CheckDonwloadFileYON.
        /// </summary>
        public  bool bRunrunasDownloadStart = false; //강제다운로드 요청
        /// <summary>
        /// Selects which executable CloseStartProcess launches: false starts m_strStartProgram
        /// normally, true starts m_strStartCmdSvrProgram with a hidden window.
        /// </summary>
        public bool bRunCmdSvr = false;
        /// <summary>
        /// Becomes true only when Config.ini beside the executable has OPTION/RUNCURRENTPATH equal
        /// to "true" in any letter case; it then skips the VirtualStore config lookup, the
        /// installer version check and killing the command server, and makes CloseStartProcess
        /// check the package first.
        /// </summary>
        public  bool m_bRUNCURRENTPATH = false;

        /// <summary>
        /// Folder of the entry assembly; Config.ini, AIOVER.ini and the VirtualStore paths are all
        /// built from it.
        /// </summary>
        private static string m_strCurrentDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        /// <summary>
        /// Filled in by ProgramUpdate_Load; for a current folder C:\App the value is
        /// LocalApplicationData\VirtualStore\App\logs, because Substring(3) drops the drive prefix.
        /// </summary>
        private static string m_strVirtualLogsStorePath = "";   
        /// <summary>
        /// Path segment placed between host:port and the file name in every download URL, for both
        /// the list and each file.
        /// </summary>
        private static string m_strDownloadSeverURL = "/updatefile_37/";

        private static string HostIP;
        private static string WebPort;
        private static string m_strGW_Protocol = "http://";

        // 다운로드 폴더 및 파일
         private static string m_strDownloadFileFolder = Path.GetPathRoot(Path.GetTempPath()) + "Temp\\";
         /// <summary>
         /// The list is fetched under this name from the server and saved under the same name in
         /// m_strDownloadFileFolder, which is the temp path's drive root plus "Temp\"; every exit
         /// path deletes the local copy.
         /// </summary>
         private static string m_strDownloadFileListName = "aiodvfilelist.xml";

        /// <summary>
        /// CloseStartProcess starts it only when bRunCmdSvr is false and the file exists.
        /// </summary>
        public string m_strStartProgram;               // 파일다운로드 완료후 시작 프로그램
        /// <summary>
        /// Used instead of m_strStartProgram when bRunCmdSvr is true, and launched with a hidden
        /// window.
        /// </summary>
        public string m_strStartCmdSvrProgram;               // 파일다운로드 완료후 시작 프로그램  cmdsvr.exe 2014.05.16

        /// <summary>
        /// Image name passed to taskkill before an update, but only when m_bRUNCURRENTPATH is
        /// false.
        /// </summary>
        public string m_strCmdSvrProgramName;               // 파일다운로드 완료후 시작 프로그램  cmdsvr.exe 2014.05.16

        /// <summary>
        /// Reused by the check pass, first for the "count" entries and then for "certcount".
        /// </summary>
        private static int FileCount = 0;
       
        /// <summary>
        /// INI file whose INSTALL/VERSION value is the locally installed version, compared with the
        /// server's "installversion".
        /// </summary>
        private static string m_strInstallVersionFile = m_strCurrentDir + "\\AIOVER.ini";

        // Install 파일 저장 경로 : TEMP. Setup file save path : TEMP
        private static string m_strInstallFileFullPathName = "";
        /// <summary>
        /// Installer name taken from the XML "install" entry; it must be set before the download
        /// thread starts, because that thread reads it.
        /// </summary>
        private static string m_strInstallFileName = "";
        /// <summary>
        /// Base folder for update files, certificates, the configed.exe and AddCertification.exe
        /// probes, the redistributable installer and taskkill's working directory.
        /// </summary>
        public string m_strAppStartupPath;
        public string m_strCurrentUICulture="ko-KR"; //다국어 지원
        /// <summary>
        /// Status text handed from the download callbacks to timer_installFiledownload_Tick; the
        /// FR0010012 resource string doubles as the "download finished" marker that the timer waits
        /// for.
        /// </summary>
        private static string m_strlabel1Text = "";
        private static readonly object m_objLabel1TextLock = new object(); // 진행 이벤트와 완료 이벤트가 다른 스레드에서 호출됨
        
        /// <summary>
        /// Runs FileInstallAsyncThread so the installer download starts off the UI thread, which
        /// leaves its WebClient events to arrive outside the UI thread.
        /// </summary>
        private System.Threading.Thread      m_InstallFileDownloadThread;

        /// <summary>
        /// Last progress percentage from FileInstallProgressChanged; the timer copies it into
        /// progressBar1 once per tick.
        /// </summary>
        private static int m_nInstallDownloadPercentage = 0;
        /// <summary>
        /// Set only when the installer download completes without error; CloseStartProcess then
        /// runs the installer instead of the start program.
        /// </summary>
        private static bool m_bInstallDownloadSucess = false;
        /// <summary>
        /// Once-only guard for CloseStartProcess, which is reached from several exit paths and
        /// again from FormClosing.
        /// </summary>
        private static bool m_bClose = false;
        /// <summary>
        /// Set in ProgramUpdate_Load before the first WriteLog call; WriteLog opens this path on
        /// every call.
        /// </summary>
        private string m_strLogFilePath;

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Timer FormcloseTimer;
        private System.Windows.Forms.Timer timer_installFiledownload;
        /// <summary>
        /// Static so that Preferences can load and save the downloaded list; ProgramUpdate_Load
        /// sets it before any download starts.
        /// </summary>
        public static string m_strXMLFilePath;

        public ProgramUpdate()
        {
            // Applying the current culture to the UI thread before InitializeComponent makes the
            // Properties.Resources strings load in the user's language.
            m_strCurrentUICulture = System.Globalization.CultureInfo.CurrentCulture.Name;
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(m_strCurrentUICulture);
            InitializeComponent();

            //------------------------------------
            System.Net.ServicePointManager.Expect100Continue = true;
            // Accepts a server certificate only when the TLS handshake reports no policy errors,
            // so an untrusted or mismatched gateway certificate fails the https download.
            ServicePointManager.ServerCertificateValidationCallback =
                                   new System.Net.Security.RemoteCertificateValidationCallback(
                                        (senders, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);
            // Lets every WebClient in this process negotiate any of the listed protocol versions
            // with the gateway.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
           //------------------------------------
        }

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key,
           string val, string filePath);

        /// <summary>
        /// Copies the INI value into retVal, capped by size, or copies def when the section or key
        /// is missing; the callers pass "" as def, so a missing key reads as an empty string.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key,
           string def, StringBuilder retVal, int size, string filePath);


        /// <summary>
        /// Read/write view of the downloaded list; each XPath is resolved under the root element
        /// named _xmlType, so with "file" a call GetValue("count", 0) selects "file/count".
        /// </summary>
        public class Preferences
        {
            private string _xmlType = "aiodvfilelist";

            private XmlDocument xmlDocument = new XmlDocument();

            public Preferences(string xmlType)
            {
                _xmlType = xmlType;
                LoadXmlFile();
            }

            public Preferences()
            {
                LoadXmlFile();
            }

            #region Private Methods

            private void LoadXmlFile()
            {
                // With no resolver, loading does not fetch external DTDs or entities referenced by
                // the list file.
                xmlDocument.XmlResolver = null;
                try
                {
                    xmlDocument.Load(ProgramUpdate.m_strXMLFilePath);
                }
                catch
                {
                    // Any load failure, such as a missing or malformed list, leaves an empty root
                    // element, so every lookup returns its default and the counts read as 0.
                    xmlDocument.LoadXml("<" + _xmlType + "></" + _xmlType + ">");
                }
            }

            #endregion

            #region Public Methods

            public int GetValue(string XPath, int Default)
            {
                // The default goes through the string overload and back; node text that is not an
                // integer makes Convert.ToInt32 throw, and the callers do not catch that.
                return Convert.ToInt32(GetValue(XPath, Convert.ToString(Default)));
            }

            public void SetValue(string XPath, int Value)
            {
                SetValue(XPath, Convert.ToString(Value));
            }

            public string GetValue(string XPath, string Default)
            {
                XmlNode node = xmlDocument.SelectSingleNode(_xmlType + "/" + XPath);

                // A missing node yields Default, while an existing but empty node yields "".
                return node == null ? Default : node.InnerText;
            }

            public void SetValue(string XPath, string Value)
            {
                // A value is written into an existing node when there is one; otherwise the node
                // chain is created first.
                XmlNode node = xmlDocument.SelectSingleNode(_xmlType + "/" + XPath);

                if (node == null)
                {
                    node = CreateNode(_xmlType + "/" + XPath);
                }

                node.InnerText = Value;
                // Every call rewrites the whole document to m_strXMLFilePath.
                xmlDocument.Save(ProgramUpdate.m_strXMLFilePath);
            }

            #endregion

            #region Private Methods

            /// <summary>
            /// Walks the path one segment at a time: for "file/a/b" it tests "file", then "file/a",
            /// then "file/a/b". Each missing element is added by appending empty-element markup to
            /// its parent's InnerXml, and the method returns the last node it selected.
            /// </summary>
            private XmlNode CreateNode(string XPath)
            {
                string[] nodeNames = XPath.Split('/');

                XmlNode parent = xmlDocument.SelectSingleNode(_xmlType);
                string xpathTemp = "";

                foreach (string nodeName in nodeNames)
                {
                    xpathTemp += nodeName;
                    if (xmlDocument.SelectSingleNode(xpathTemp) == null)
                    {
                        XmlNode temp = parent;
                        temp.InnerXml = temp.InnerXml + "<" + nodeName + "></" + nodeName + ">";
                    }
                    parent = xmlDocument.SelectSingleNode(xpathTemp);
                    xpathTemp += "/";
                }

                return parent;
            }

            #endregion
        }
        /// <summary>
        /// Reverses Base64 plus AES-CBC with PKCS7 padding, using the shared key and IV, into UTF-8
        /// text. Any exception, such as bad Base64, bad padding or a key of the wrong length,
        /// returns string.Empty, which ProgramUpdate_Load treats as a missing host.
        /// </summary>
        public static string AESDecrypt(
    int KeyType,
    string input)
        {
            try
            {
                RijndaelManaged aes = new RijndaelManaged();

                // KeyType 128 picks a 128-bit size; any other value, including 0, picks 256.
                if (KeyType == 128)
                {
                    aes.KeySize = 128;
                }
                else
                {
                    aes.KeySize = 256;
                }

                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = Encoding.UTF8.GetBytes(iv);

                // Convert string to byte array
                byte[] src = Convert.FromBase64String(input);

                // decryption
                using (ICryptoTransform decrypt = aes.CreateDecryptor())
                {
                    byte[] dest = decrypt.TransformFinalBlock(src, 0, src.Length);
                    // Convert byte array to string
                    return Encoding.UTF8.GetString(dest);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Appends one line stamped "yyyy/MM/dd HH:mm:ss" and opens and closes the file on each
        /// call; if m_strLogFilePath is not set yet, the FileStream constructor throws.
        /// </summary>
        public void WriteLog(string strLog)
        {
            // System.out.println(String str) 대체 함수
            string strLogDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            FileStream fileStream = new FileStream(m_strLogFilePath, FileMode.Append, FileAccess.Write);

            StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.UTF8);

            streamWriter.WriteLine(strLogDate+" "+strLog);
            streamWriter.Flush();
            streamWriter.Close();
            fileStream.Close();
        }

        /// <summary>
        /// Keeps one generation of log history: once the log grows past 3,000,000 bytes it is
        /// renamed to AIODownloadOld.log, replacing any previous old file. ProgramUpdate_Load calls
        /// this once, before its first WriteLog.
        /// </summary>
        public void DeleteLogs()
        {
            string strLogOldFile = m_strVirtualLogsStorePath + "\\AIODownloadOld.log";

            if (!File.Exists(m_strLogFilePath)) return;

            FileInfo fileInfo = new FileInfo(m_strLogFilePath);

            if (fileInfo.Length > 3000000)
            {
                if (File.Exists(strLogOldFile))
                    File.Delete(strLogOldFile);
                File.Move(m_strLogFilePath, strLogOldFile);
            }
        }

        /// <summary>
        /// Returns the opened HKLM subkey object, or null when the subkey is missing or opening it
        /// throws. The key is closed before it is returned, so callers only test it against null.
        /// </summary>
        public static object OpenRegKey(string KeyString)
        {
            object _Return = null;
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KeyString);

                _Return = key;

                if (key != null) key.Close();
            }
            catch
            {
                return _Return;
            }

            return _Return;
        }


        private void ProgramUpdate_Load(object sender, EventArgs e)
        {
            // Must run before any download or any Preferences use, because the list's local path
            // depends on it.
            m_strXMLFilePath = m_strDownloadFileFolder + m_strDownloadFileListName;
            label1.Text = AIODVFileList.Properties.Resources.FR0010011;  //@ 접속을 대기 중입니다.

             string strLocalAppData = "";
             // Normalises the folder to end in a backslash so that Substring(3) below yields a
             // relative path ending in a separator, before "logs" is appended.
             if (m_strCurrentDir.EndsWith("\\"))
                 strLocalAppData = m_strCurrentDir;
             else
                 strLocalAppData = m_strCurrentDir + "\\";

             m_strVirtualLogsStorePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\VirtualStore\\" + strLocalAppData.Substring(3) + "logs";
             if (!Directory.Exists(m_strVirtualLogsStorePath))
                 Directory.CreateDirectory(m_strVirtualLogsStorePath);

             m_strLogFilePath = m_strVirtualLogsStorePath + "\\AIODownload.log";
             // Rotates an oversized log before this run writes to it.
             DeleteLogs();

             StringBuilder sbBuff = new StringBuilder(255);
             string strConfigFile = "";
             // The existence of configed.exe in the startup folder decides below whether the
             // GATEWAY values are read as encrypted or as plain text.
             string strBuff = m_strAppStartupPath + "\\configed.exe";

             strConfigFile = m_strCurrentDir + "\\Config.ini";
            // The local Config.ini is read first only for the RUNCURRENTPATH flag; the file used
            // for gateway values is chosen afterwards.
            if (File.Exists(strConfigFile))
            {
                GetPrivateProfileString("OPTION", "RUNCURRENTPATH", "", sbBuff, 255, strConfigFile);
                if (sbBuff.ToString().ToLower() == "true") //RUNCURRENTPATH
                {
                    m_bRUNCURRENTPATH = true;
                    WriteLog("RUNCURRENT true");
                }
                sbBuff.Clear();
            }

            if (!m_bRUNCURRENTPATH)
            {
              // Application.startupPath  지원언어 변경으로 출력 오류 가능성 -> 
                strConfigFile  = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\VirtualStore\\" + m_strCurrentDir.Substring(3) + "\\Config.ini";
               
                // Without RUNCURRENTPATH the VirtualStore copy is preferred, with the
                // install-folder Config.ini as fallback; when neither exists, the handler logs,
                // launches the start program and lets the close timer end the process.
                if (!File.Exists(strConfigFile))
                {
                    strConfigFile = m_strCurrentDir + "\\Config.ini";

                    if (!File.Exists(strConfigFile))
                    {
                        HostIP = "";
                        WebPort = "";
                        WriteLog("Fail : not exist configfile:" + strConfigFile);
                        CloseStartProcess();
                        FormcloseTimer.Start();
                        // Returning from Load leaves the form alive until FormcloseTimer fires 500
                        // ms later and exits the application.
                        return;
                    }
                }
            }

            // When configed.exe exists, IP and PORT are Base64 AES ciphertext and pass through
            // AESDecrypt with a 256-bit key; a failed decryption leaves HostIP empty and stops the
            // update below.
            if (File.Exists(strBuff))
            {
                GetPrivateProfileString("GATEWAY", "IP", "", sbBuff, 255, strConfigFile);
                HostIP = AESDecrypt(256, sbBuff.ToString());
                sbBuff.Clear();
                GetPrivateProfileString("GATEWAY", "PORT", "", sbBuff, 255, strConfigFile);
                WebPort = AESDecrypt(256, sbBuff.ToString());
            }
            else
            {
                GetPrivateProfileString("GATEWAY", "IP", "", sbBuff, 255, strConfigFile);
                HostIP = sbBuff.ToString();
                sbBuff.Clear();
                GetPrivateProfileString("GATEWAY", "PORT", "", sbBuff, 255, strConfigFile);
                WebPort = sbBuff.ToString();
            }

            // sbBuff still holds PORT or IP text from above, but GetPrivateProfileString replaces
            // the buffer contents, so only the SSL value is compared.
            GetPrivateProfileString("OPTION", "SSL", "", sbBuff, 255, strConfigFile);
            
            if (sbBuff.ToString() == "true")
            {
                m_strGW_Protocol ="https://";
            }
            else
            {
                m_strGW_Protocol = "http://";
            }
       
              // Only an empty host stops the run here; an empty port is not checked and surfaces
              // later as a failed download.
              if (HostIP == "")
                {
                    MessageBox.Show(this, AIODVFileList.Properties.Resources.FR0010002, "VDI Download",MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    WriteLog("Connection failed(config) : " + HostIP + ":" + WebPort);
                    CloseStartProcess();
                    FormcloseTimer.Start();
                    return;
                }
        
              // The list and any installer are saved here, so the folder has to exist before
              // DownloadFileAsync starts.
              if (!Directory.Exists(m_strDownloadFileFolder))
              {
                  Directory.CreateDirectory(m_strDownloadFileFolder);
                  WriteLog("==> CreateDiretory :" + m_strDownloadFileFolder);
              }
        
            WebClient webClient = new WebClient();

            //강제 다운로드 설정시  running(current) .exe 파일 Kill 
            if (bRunrunasDownloadStart)
            {
                // The forced path ends the viewer and server processes first, so update files they
                // hold open can be overwritten; taskkill runs asynchronously, hence the one-second
                // sleep.
                WriteLog("Download Request (Administrator Privileges) =====>");
                KillProcess("aio-rdp.exe");
                KillProcess("remote-viewer.exe");

                if (!m_bRUNCURRENTPATH) //_V4.0 VMEXE 폴더 실행
                {
                    KillProcess(m_strCmdSvrProgramName);
                }
                KillProcess("aiodv-viewer.exe");

                WriteLog("End process before update");
                //delay
                System.Threading.Thread.Sleep(1000);

                // A single WebClient gets exactly one completion handler: the full update for a
                // forced run, or the check-only pass otherwise.
                webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(ChkFileList);
            }
            else
            {
                WriteLog("Download List Check =====>");

                // The check pass runs with the window hidden; it only shows message boxes or, for
                // an installer download, the progress bar.
                this.Hide();
                webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(CheckDonwloadFileYON);
            }

            string strFileListURL = m_strGW_Protocol + HostIP + ":" + WebPort + m_strDownloadSeverURL + m_strDownloadFileListName;
            // Started from the UI thread, so WebClient raises DownloadFileCompleted back on it,
            // and the handlers can touch label1 and progressBar1 directly.
            webClient.DownloadFileAsync(new Uri(strFileListURL), m_strXMLFilePath);
        }

        // Install File 다운로드 중 진행 상태 처리.
        private void FileInstallProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Displays the operation identifier, and the transfer progress.
            Console.WriteLine("{0} downloaded {1} of {2} bytes. {3}% complete...",
                e.UserState,
                e.BytesReceived,
                e.TotalBytesToReceive,
                e.ProgressPercentage);

            // Built here and stored in the shared text field under the lock, because this event
            // arrives outside the UI thread and the timer reads it from the UI thread.
            string strTextInstallLabel1 = String.Format("{0}% complete...", e.ProgressPercentage);

             m_nInstallDownloadPercentage = e.ProgressPercentage;
             lock (m_objLabel1TextLock)
             {
                 // Never overwrites the completion marker, so a late progress event cannot hide
                 // the finished state from the timer.
                 if (m_strlabel1Text != AIODVFileList.Properties.Resources.FR0010012) //@
                    m_strlabel1Text = strTextInstallLabel1;
             }

        }

         /// <summary>
         /// Forcibly ends every process with the given image name, through taskkill with no visible
         /// window. Quotes are stripped and null becomes "", so the argument stays a single quoted
         /// token; the call does not wait for taskkill to finish.
         /// </summary>
         private void KillProcess(string strProcessName)
         {
             string strValue = string.Format("/F /IM \"{0}\"", (strProcessName ?? "").Replace("\"", ""));
        
             System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
             {
                 CreateNoWindow = true,
                 UseShellExecute = false,
                 FileName = "taskkill.exe",
                 WorkingDirectory = m_strAppStartupPath,
                 WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                 Arguments = strValue,
             });
         }

         /// <summary>
         /// True only for non-empty text that IPAddress.TryParse accepts, IPv4 or IPv6.
         /// </summary>
         public static bool IsValidIp(string addr)
         {
             System.Net.IPAddress ip;
             return !String.IsNullOrEmpty(addr) && System.Net.IPAddress.TryParse(addr, out ip);
         }

         /// <summary>
         /// Keeps list entries from writing outside the target folder. For folder C:\App,
         /// "sub\a.dll" resolves to C:\App\sub\a.dll and passes, "..\a.dll" resolves to C:\a.dll
         /// and fails, and "" resolves to the folder itself, fails the length test and is rejected;
         /// a path that GetFullPath rejects also returns false.
         /// </summary>
         private static bool IsInsideFolder(string strFolder, string strFileName)
         {
             try
             {
                 string strBase = Path.GetFullPath(strFolder + "/");
                 string strFull = Path.GetFullPath(strFolder + "/" + strFileName);
                 return strFull.Length > strBase.Length && strFull.StartsWith(strBase, StringComparison.OrdinalIgnoreCase);
             }
             catch (Exception)
             {
                 return false;
             }
         }

         private void ChkFileList(object sender, AsyncCompletedEventArgs e)
         {
             // catch Exception while opening XML file like that.
             // Otherwise it will crash
             if (e.Error != null)
             {
                 // A failed list download still launches the start program, then removes any
                 // partial list and exits.
                 label1.Text = AIODVFileList.Properties.Resources.FR0010013; //@접속실패!
                 WriteLog("Connection failed : " + HostIP + ":" + WebPort);
                 CloseStartProcess();
                 if (File.Exists(m_strXMLFilePath))
                     File.Delete(m_strXMLFilePath);
                 Dispose();
                 Application.Exit();
             }
             else
             {
                 string strValue = "";
                 string FileName = "";
                 string FileDate = "";
                 string[] getSplit;

                 Preferences settings = new Preferences("file");
                 
                 int nFailFileDownloadCnt = 0;
                 int nFailCertInstallCnt = 0;


                 //Directory Make-------------------------
                 nFailFileDownloadCnt = 0;
                 // The directory entries are read as directory1..directoryN, and each non-blank
                 // value is created as written, without the IsInsideFolder check the file entries
                 // get.
                 int Count = settings.GetValue("directorycount", 0);
                 if (Count > 0)
                 {
                     label1.Text = AIODVFileList.Properties.Resources.FR0010014 + Count.ToString();  //@ 디렉토리 : 
                     WriteLog("CreateDiretoryCnt :" + Count.ToString());
                     progressBar1.Value = 0;
                     progressBar1.Maximum = Count;
                     progressBar1.Update();
                     nFailFileDownloadCnt = 0;
                     for (int i = 1; i <= Count; i++)
                     {
                         strValue =  settings.GetValue("directory" + i.ToString(), "");
        
                         if (strValue.Trim().Length != 0)
                         {
                             if (!Directory.Exists(strValue))
                             {
                                 Directory.CreateDirectory(strValue);
                                 WriteLog("==> CreateDiretory :" + strValue);
                             }
                         }
                     }
                 }
                 //---------------------------------------

                Count = settings.GetValue("count", 0);
                // The "count" entries are file1..fileN; "self" and "selfrc" are handled as two
                // extra slots after them.
                label1.Text = AIODVFileList.Properties.Resources.FR0010015 + Count.ToString();  //업데이트 파일 수 : 
                WriteLog("UpdateFileCnt :" + Count.ToString());
                if (Count > 0)
                {
                    progressBar1.Value = 0;
                    // Count+2 leaves room for the two extra slots: with count 3, indexes 1-3 read
                    // file1-file3, index 4 reads "self" and index 5 reads "selfrc".
                    progressBar1.Maximum = Count + 2;
                    progressBar1.Update();

                    for (int i = 1; i <= Count + 2; i++)
                    {
                        bool bSelfFile = false;
                        // bSelfFile marks the two extra slots, which are renamed before they are
                        // replaced.
                        if ((Count+1) == i )
                        {
                            strValue = settings.GetValue("self", "");
                            if (strValue.Trim().Length > 0)
                            {
                                bSelfFile = true;
                            }
                        }
                        else if((Count+2) == i )
                       {
                            strValue = settings.GetValue("selfrc", "");
                            if (strValue.Trim().Length > 0)
                            {
                                bSelfFile = true;
                            }
                       }
                       else
                        {
                            strValue = settings.GetValue("file" + i.ToString(), "");
                        }

                        if (strValue.Trim().Length != 0)
                        {
                            getSplit = strValue.Split(';');
                            // An entry is "name;date". Anything that does not split into exactly
                            // two parts, or whose name leaves m_strAppStartupPath, is skipped
                            // without counting a failure or moving the progress bar.
                            if (getSplit.Length == 2 && IsInsideFolder(m_strAppStartupPath, getSplit[0]))
                            {
                                FileName = getSplit[0];
                                FileDate = getSplit[1];
                                try
                                {

                                    // A missing file is downloaded unconditionally and stamped
                                    // with the server date.
                                    if (!File.Exists(m_strAppStartupPath + "/" + FileName))
                                    {
                                        FileDownload(m_strAppStartupPath, FileName, FileDate);
                                        WriteLog("==> FileDownload(not Exist) :" + FileName + FileDate);
                                    }
                                    else
                                    {
                                        // The local time is formatted to minutes and reparsed, so
                                        // seconds are dropped and both sides compare at minute
                                        // precision.
                                        DateTime localDateTime = System.DateTime.Parse(System.IO.File.GetLastWriteTime(m_strAppStartupPath + "/" + FileName).ToString("yyyy/MM/dd HH:mm"));
                                        // Only the first 16 characters of the server date, the
                                        // yyyy/MM/dd HH:mm part, are parsed; a shorter or
                                        // unparseable date throws and is counted as a failed file
                                        // by the catch below.
                                        DateTime serverDateTime = System.DateTime.Parse(FileDate.Substring(0, 16));
                                        if (localDateTime != serverDateTime)
                                        {

                                            if (bSelfFile == true)
                                            {
                                                // The existing file is first renamed to name+"old",
                                                // replacing any earlier one, so the new copy can be
                                                // written under the original name even if that file
                                                // is still running.
                                                string strSelfOld = m_strAppStartupPath + "/" + FileName + "old";
                                                string strSelf = m_strAppStartupPath + "/" + FileName;

                                                if (File.Exists(strSelfOld))
                                                    File.Delete(strSelfOld);
                                                File.Move(strSelf, strSelfOld);
                                            }
                                            
                                            // Replaces the local file synchronously and sets its
                                            // write time to FileDate, so the next run sees the two
                                            // dates as equal.
                                            FileDownload(m_strAppStartupPath, FileName, FileDate);
                                            WriteLog("==> FileDownload :" + FileName + localDateTime.ToString(@"MM\/dd\/yyyy HH:mm:ss"));
                                        }
                                        else
                                        {
                                            WriteLog("Not FileDownload(equal) :" + FileName + localDateTime.ToString(@"MM\/dd\/yyyy HH:mm:ss"));
                                        }
                                    }
                                }
                                catch (Exception exp)
                                {
                               
                                        // Download, rename and date errors for one entry are
                                        // counted here and the loop moves on to the next entry.
                                        nFailFileDownloadCnt++;
                                        WriteLog("FileDownload Fail :" + FileName + exp.ToString());
                                    
                                  
                                }
                                // The bar and the "Checked i out of Count" text advance only for
                                // entries that passed the format and folder test.
                                progressBar1.Value++;
                                progressBar1.Update();
                                label1.Text = "Checked " + i.ToString() + " out of " + Count.ToString();
                                label1.Update();
                            }
                        }  // != 0
                    }
                    WriteLog(label1.Text + "\n");

                }

                //인증서---------------------
                Count = settings.GetValue("certcount", 0);
                // The certificate entries are cert1..certN, checked with the same date rule as
                // files; a certificate that was fetched is also handed to AddCertification.exe.
                if (Count > 0)
                {
                    label1.Text = AIODVFileList.Properties.Resources.FR0010016 + Count.ToString(); //@업데이트 인증서 파일 : 
                    WriteLog("CertificationFileCnt :" + Count.ToString());
                    progressBar1.Value = 0;
                    progressBar1.Maximum = Count;
                    progressBar1.Update();
                    nFailCertInstallCnt = 0;

                    // When the installer tool is missing, downloaded certificates are only logged
                    // as requested, not installed.
                    string strCertInstallExe_file = m_strAppStartupPath + "\\AddCertification.exe";
                    for (int i = 1; i <= Count; i++)
                    {
                        bool bReIntallCert = false;

                        strValue = settings.GetValue("cert" + i.ToString(), "");
                    
                        if (strValue.Trim().Length != 0)
                        {
                            getSplit = strValue.Split(';');
                            if (getSplit.Length == 2 && IsInsideFolder(m_strAppStartupPath, getSplit[0]))
                            {
                                FileName = getSplit[0];
                                FileDate = getSplit[1];
                                try
                                {

                                    if (!File.Exists(m_strAppStartupPath + "/" + FileName))
                                    {
                                        FileDownload(m_strAppStartupPath, FileName, FileDate);
                                        // Set only when this run wrote the file, so an unchanged
                                        // certificate is not installed again.
                                        bReIntallCert = true;
                                        WriteLog("==> FileDownload (not Exist) :" + FileName + FileDate);
                                    }
                                    else
                                    {
                                        DateTime localDateTime = System.DateTime.Parse(System.IO.File.GetLastWriteTime(m_strAppStartupPath + "/" + FileName).ToString("yyyy/MM/dd HH:mm"));
                                        DateTime serverDateTime = System.DateTime.Parse(FileDate.Substring(0, 16));
                                        if (localDateTime != serverDateTime)
                                        {
                                            FileDownload(m_strAppStartupPath, FileName, FileDate);
                                            bReIntallCert = true;
                                            WriteLog("==> FileDownload :" + FileName + localDateTime.ToString(@"MM\/dd\/yyyy HH:mm:ss"));
                                        }
                                        else
                                        {
                                            WriteLog("Not FileDownload(equal):" + FileName + localDateTime.ToString(@"MM\/dd\/yyyy HH:mm:ss"));
                                        }
                                    }

                                    if (bReIntallCert)
                                    {
                                        WriteLog("Certificate registration request : "+FileName);
                                        if (File.Exists(strCertInstallExe_file))
                                        {
                                             // The "runas" verb with UseShellExecute asks Windows
                                             // to start the tool elevated; the call does not wait
                                             // for it to finish.
                                             System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                            {
                                                CreateNoWindow = false,
                                                UseShellExecute = true,
                                                FileName = strCertInstallExe_file,
                                                Arguments = FileName,
                                                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                                                Verb = "runas",
                                            });

                                            WriteLog("Certificate Installation : " + FileName);
                                        }
                                   }
                                }
                                catch (Exception exp)
                                {
                                        // The local copy is deleted on failure, so the next run
                                        // sees it as missing and fetches it again.
                                        nFailCertInstallCnt++;
                                        File.Delete(m_strAppStartupPath + "/" + FileName);
                                        WriteLog("Certificate installation failed : " + FileName + exp.Message);
                                        MessageBox.Show(this, AIODVFileList.Properties.Resources.FR0010003 + ":" + FileName+exp.Message, "VDI Download", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                progressBar1.Value++;
                                progressBar1.Update();
                                label1.Text = "Checked " + i.ToString() + " out of " + Count.ToString();
                                label1.Update();

                            }
                        } // != 0
                    }
                    WriteLog(label1.Text + "\n");

                }

                //인증서끝
        
                nFailFileDownloadCnt = nFailFileDownloadCnt + nFailCertInstallCnt;

                // Download and certificate failures are summed into one count, and a nonzero total
                // shows the warning instead of the success message.
                this.Visible = false;

                if (nFailFileDownloadCnt > 0)
                {
                    MessageBox.Show(this, AIODVFileList.Properties.Resources.FR0010004+" : " + nFailFileDownloadCnt.ToString(), "VDI Download",
                                           MessageBoxButtons.OK,
                                           MessageBoxIcon.Warning);
                }
                else //시작화면 실행
                {
                    MessageBox.Show(this, AIODVFileList.Properties.Resources.FR0010005, "VDI Download",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                }
                
                // Every completion of this pass goes through the same exit: launch the start
                // program, delete the list, dispose and exit.
                CloseStartProcess();
                if (File.Exists(m_strXMLFilePath))
                   File.Delete(m_strXMLFilePath);
                Dispose();
                Application.Exit();
             }
         }

        private bool UpdateInstallVersion(string strLocalInstallVersion, string strNewInstallVersion)
        {
            try
            {
                string[] localInstallVersion = strLocalInstallVersion.Split('.');
                string[] newInstallVersion = strNewInstallVersion.Split('.');

                if (localInstallVersion.Length != 4) return false;
                if (newInstallVersion.Length != 4) return false;

                for (int n = 0; n < 4; n++)
                {
                    int nLocal = Convert.ToInt32(localInstallVersion[n]);
                    int nNew = Convert.ToInt32(newInstallVersion[n]);
                    if (nLocal != nNew) return nLocal < nNew;
                }

                return false;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Returns true when either of the two uninstall keys exists in the 32-bit HKLM view, and
        /// false on every other path, including after the user agrees and the redistributable
        /// installer is started. The caller then closes without launching the start program.
        /// </summary>
        public bool CheckPakage()
        {
            bool Ret = true;

            string strInstallfile = m_strAppStartupPath + "\\vc_redist.x64.exe";

            object key = OpenRegKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{2c673fb6-3e65-4751-965d-33d30b68a8a6}");
            if (key == null)
                key = OpenRegKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{8bdfe669-9705-4184-9368-db9ce581e0e7}");

            if (key != null)
            {
                return true;
            }

            Ret = false;

            try
            {
                if (File.Exists(strInstallfile))
                {
                    if (MessageBox.Show(this, AIODVFileList.Properties.Resources.FR0010006, "VDI Download",//@"시스템 패키지가 설치되어 있지 않습니다.시스템 패키지를 설치 하시겠습니까?"                                        
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.No)
                    {
                        WriteLog("Redistribution Package Failed: Cancel Installation");
                        MessageBox.Show(null, AIODVFileList.Properties.Resources.FR0010007, "VDI Download", MessageBoxButtons.OK, MessageBoxIcon.Warning); //@프로그램을 실행할 수 없습니다.
                        Ret = false;
                    }
                    else //YES
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            CreateNoWindow = false,
                            UseShellExecute = true,
                            FileName = strInstallfile,
                        });
                        Ret = false;
                        WriteLog("Install Redistribution Packages ==> ");
                    }
                }
                else
                {
                    WriteLog("Redistribution package failed: no installation file found");
                    MessageBox.Show(null,AIODVFileList.Properties.Resources.FR0010008, "VDI Download", MessageBoxButtons.OK, MessageBoxIcon.Warning);//@시스템 패키지가 설치되어 있지 않습니다.
                    Ret = false;
                }
            }
            catch(Exception ex)
            {
                WriteLog("Redistribution Package Failed: "+ex.Message);
                MessageBox.Show(null, AIODVFileList.Properties.Resources.FR0010009+" : "+ex.Message, "VDI Download", MessageBoxButtons.OK, MessageBoxIcon.Warning); //@시스템 패키지를 설치할 수 없습니다.
                Ret = false;
            }

            return Ret;
        }


        public void CloseStartProcess()
        {
            // The first call wins, so later calls from FormClosing or other exit paths do nothing.
            if (m_bClose) return;

            m_bClose = true;

            try
            {
                // A finished installer download takes priority; it is launched and the start
                // program is skipped.
                if (m_bInstallDownloadSucess)
                {
                    System.Diagnostics.Process.Start(m_strInstallFileFullPathName);
                    return;
                }
            }
            catch (Exception ex)
            {
                WriteLog("[Install] Installation failed : " + m_strInstallFileFullPathName + ex.Message);
                MessageBox.Show(null, AIODVFileList.Properties.Resources.FR0010003 + " : " + ex.Message, "VDI Download", MessageBoxButtons.OK, MessageBoxIcon.Warning);//"파일 다운로드 매니저 동작 실패."
                m_bInstallDownloadSucess = false;
            }


            // With RUNCURRENTPATH, a missing redistributable stops the launch and closes the form
            // through the timer.
            if (m_bRUNCURRENTPATH)
            {
                if (!CheckPakage())
                {
                    FormcloseTimer.Start();
                    return;
                }
            }

            try
            {
                // Launch errors are only logged, so the updater still exits normally.
                if (!bRunCmdSvr)
                {
                    if (File.Exists(m_strStartProgram))
                    {
                        System.Diagnostics.Process.Start(m_strStartProgram);
                    }
                }
                else
                {
                    if (File.Exists(m_strStartCmdSvrProgram))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = m_strStartCmdSvrProgram,
                            WindowStyle = ProcessWindowStyle.Hidden
                        });
                    }
                }
            }
            catch(Exception ex)
            {
                WriteLog("Program start failed : " + ex.Message);
            }
        }

        /// <summary>
        /// Check-only pass: it may start an installer download, and otherwise only decides whether
        /// anything needs updating, without fetching update files itself.
        /// </summary>
        private void CheckDonwloadFileYON(object sender, AsyncCompletedEventArgs e)
        {
            // catch Exception while opening XML file like that.
            // Otherwise it will crash
            if (e.Error != null)
            {
                label1.Text = AIODVFileList.Properties.Resources.FR0010013; //@접속실패!
                WriteLog("Connection failed: " + HostIP + ":" + WebPort);
                CloseStartProcess();
                if (File.Exists(m_strXMLFilePath))
                    File.Delete(m_strXMLFilePath);
                Dispose();
                Application.Exit();
            }
            else
            {
                string strValue = "";
                string FileName = "";
                string FileDate = "";
                string[] getSplit;


                Preferences settings = new Preferences("file");
                int nFailFileDownloadCnt = 0;

                if (!m_bRUNCURRENTPATH) //_V4.0
                {
                    // install version 비교
                    string strInstallVersion = settings.GetValue("installversion", "");
                    string strLocalInstallVersion = "0.0.0.0";

                    StringBuilder sbBuff = new StringBuilder(255);

                    if (strInstallVersion != "")
                    {
                        if (File.Exists(m_strInstallVersionFile))
                        {
                            GetPrivateProfileString("INSTALL", "VERSION", "", sbBuff, 255, m_strInstallVersionFile);
                            strLocalInstallVersion = sbBuff.ToString();
                        }

                        if (strLocalInstallVersion != "")
                        {
                            if (UpdateInstallVersion(strLocalInstallVersion, strInstallVersion)) 
                            {
                                // The bar is preset to 1 of 10 so the dialog shows activity while
                                // the question is open.
                                progressBar1.Maximum = 10;
                                progressBar1.Value = 1;
                                progressBar1.Update();

                                DialogResult Res = MessageBox.Show(this, AIODVFileList.Properties.Resources.FR0010010, "VDI Download",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question);

                                try
                                {
                                    // Declining the installer launches the start program and exits
                                    // right away, without the file and certificate checks.
                                    if (Res == DialogResult.No)
                                    {
                                        CloseStartProcess();
                                        if (File.Exists(m_strXMLFilePath))
                                            File.Delete(m_strXMLFilePath);
                                        Dispose();
                                        Application.Exit();
                                        return;
                                    }
                                    else
                                    {
                                        label1.Text = AIODVFileList.Properties.Resources.FR0010017; //@설치파일 다운로드 중..
                                        strValue = settings.GetValue("install", "");

                                        if (strValue.Trim().Length != 0)
                                        {
                                            getSplit = strValue.Split(';');
                                            // The installer must resolve inside the download
                                            // folder, not the startup folder; an invalid or
                                            // missing "install" entry falls through to the normal
                                            // file check.
                                            if (getSplit.Length == 2 && IsInsideFolder(m_strDownloadFileFolder, getSplit[0]))
                                            {
                                                FileName = getSplit[0];
                                                FileDate = getSplit[1];
                                                m_strInstallFileName = FileName;
                                                // The full path is stored so CloseStartProcess can
                                                // run the installer once the download has finished.
                                                m_strInstallFileFullPathName = m_strDownloadFileFolder + FileName;

                                                if (File.Exists(m_strInstallFileFullPathName))
                                                    File.Delete(m_strInstallFileFullPathName);

                                                m_nInstallDownloadPercentage = 0;
                                                progressBar1.Maximum = 100;
                                                // Cleared before the thread starts, so a stale
                                                // success from an earlier attempt cannot launch the
                                                // installer.
                                                m_bInstallDownloadSucess = false;

                                                // Install Download Timer  설치파일 다운로드 타이머
                                                timer_installFiledownload.Start();

                                                // launch the thread;
                                                m_InstallFileDownloadThread = new Thread(FileInstallAsyncThread);
                                                // The thread only starts the async download and
                                                // returns, so the viewers are killed while the
                                                // download runs.
                                                m_InstallFileDownloadThread.Start();
                                                //다운로드진행하기전 실행되는 exe 종료

                                                KillProcess("aio-rdp.exe");
                                                KillProcess("remote-viewer.exe");
                                                if (!m_bRUNCURRENTPATH) //_V4.0 VMEXE 폴더 실행
                                                {
                                                    KillProcess(m_strCmdSvrProgramName);
                                                }
                                                KillProcess("aiodv-viewer.exe");
                                                WriteLog("[Install] : " + m_strInstallFileName + "LocalInstallVer" + strLocalInstallVersion + "==> NewInstallVer :" + strInstallVersion + "설치전 프로세스 종료");
                                                // Returns with the form still open; the timer closes
                                                // it after the completion marker appears, and
                                                // FormClosing then runs the installer through
                                                // CloseStartProcess.
                                                return;

                                            }
                                        }
                                    }
                                }
                                catch (Exception exp)
                                {
                                    // Any exception while preparing the installer download shows a
                                    // warning, launches the start program and exits.
                                    nFailFileDownloadCnt++;
                                    WriteLog("FileDownload[Install] Fail :" + FileName + exp.Message);
                                    MessageBox.Show(this, AIODVFileList.Properties.Resources.FR0010003 + ":" + exp.Message, "VDI Download", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                                    CloseStartProcess();

                                    Dispose();
                                    Application.Exit();
                                    return;
                                }
                            }
                        }
                    }
                }

                // 업데이트 파일 다운로드
                FileCount = settings.GetValue("count", 0);
                // Uses the same index scheme as ChkFileList: file1..fileN, then "self" and
                // "selfrc".
                WriteLog("UpdateFileCnt :" + FileCount.ToString());

       
                for (int i = 1; i <= FileCount + 2; i++)
                {
                    if ((FileCount + 1) == i)
                    {
                        strValue = settings.GetValue("self", "");
                    }
                    else if ((FileCount + 2) == i)
                    {
                        strValue = settings.GetValue("selfrc", "");
                    }
                    else
                    {
                        strValue = settings.GetValue("file" + i.ToString(), "");
                    }

                    if (strValue.Trim().Length != 0)
                    {
                        getSplit = strValue.Split(';');
                        if (getSplit.Length == 2 && IsInsideFolder(m_strAppStartupPath, getSplit[0]))
                        {
                            FileName = getSplit[0];
                            FileDate = getSplit[1];
                            try
                            {
                                if (!File.Exists(m_strAppStartupPath + "/" + FileName))
                                {
                                    WriteLog("==> not exist FileDownload Request:" + m_strAppStartupPath + "/" + FileName);
                                    bRunrunasRestart = true;
                                    // The first missing or differing entry is enough to request
                                    // the update, so the scan stops there.
                                    break;
                                }
                                else
                                {
                                    DateTime localDateTime = System.DateTime.Parse(System.IO.File.GetLastWriteTime(m_strAppStartupPath + "/" + FileName).ToString("yyyy/MM/dd HH:mm"));
                                    DateTime serverDateTime = System.DateTime.Parse(FileDate.Substring(0, 16));
                                    if (localDateTime != serverDateTime)
                                    {
                                        WriteLog("==> not equal FileDownload Request:/" + FileName);
                                        bRunrunasRestart = true;
                                        break;
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }

                //인증서

                // 업데이트 인증서 파일 수 확인
                FileCount = settings.GetValue("certcount", 0);
                // The certificate scan runs even when a file already set the flag, and may only
                // set it again.
                WriteLog("CertificationFileCnt :" + FileCount.ToString());
                nFailFileDownloadCnt = 0;
                for (int i = 1; i <= FileCount; i++)
                {
                    strValue = settings.GetValue("cert" + i.ToString(), "");
                    if (strValue.Trim().Length != 0)
                    {
                        getSplit = strValue.Split(';');
                        if (getSplit.Length == 2 && IsInsideFolder(m_strAppStartupPath, getSplit[0]))
                        {
                            FileName = getSplit[0];
                            FileDate = getSplit[1];
                            try
                            {

                                if (!File.Exists(m_strAppStartupPath + "/" + FileName))
                                {
                                    WriteLog("==> FileDownload Request:" + FileName);
                                    bRunrunasRestart = true;
                                    break;
                                }
                                else
                                {
                                    DateTime localDateTime = System.DateTime.Parse(System.IO.File.GetLastWriteTime(m_strAppStartupPath + "/" + FileName).ToString("yyyy/MM/dd HH:mm"));
                                    DateTime serverDateTime = System.DateTime.Parse(FileDate.Substring(0, 16));
                                    if (localDateTime != serverDateTime)
                                    {
                                        WriteLog("==> FileDownload Request:" + FileName);
                                        bRunrunasRestart = true;
                                        break;
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    } // != 0
                }


                this.Visible = false;

                // Declining the restart clears the flag, so the start program is launched as
                // usual.
                if (bRunrunasRestart == true && MessageBox.Show(this, AIODVFileList.Properties.Resources.FR0010018, "VDI Download",
                           MessageBoxButtons.YesNo,
                           MessageBoxIcon.Question) != DialogResult.Yes)//@"업데이트된 파일이 있습니다.\n프로그램을 재실행 하시겠습니까?"
                {
                    WriteLog("Cancle Download(End)\n");
                    bRunrunasRestart = false;
                }

                // When an update is still requested, the start program is not launched.
                if(bRunrunasRestart == false) CloseStartProcess();

                if (File.Exists(m_strXMLFilePath))
                    File.Delete(m_strXMLFilePath);
                Dispose();
                Application.Exit();
            }
        }


        /// <summary>
        /// Downloads synchronously to folder/FileName, overwriting any existing file, then stamps
        /// the server date so later minute-level comparisons match; an empty FileDate leaves the
        /// download's own write time in place.
        /// </summary>
        private void FileDownload(string strFilePath, string FileName, string FileDate)
        {
            WebClient webClient = new WebClient();
            string strFileURL = m_strGW_Protocol + HostIP + ":" + WebPort + m_strDownloadSeverURL + FileName;
            webClient.DownloadFile(new Uri(strFileURL), strFilePath + "/" + FileName);
            if (FileDate != "")
                File.SetLastWriteTime(strFilePath + "/" + FileName, Convert.ToDateTime(FileDate));
        }

        /// <summary>
        /// Install File Async Download Thread rotine (Return Imediatly)
        /// </summary>
        private void FileInstallAsyncThread()
        {
            // The installer always goes to the temp download folder and gets no server date.
            FileInstallAsync(m_strDownloadFileFolder, m_strInstallFileName, "");

        }

        /// <summary>
        /// Install File Async Download File Complete (Refer Thread)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileInstallAsyncCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Setting the marker under the lock lets the timer see the finished state and close
            // the form, whether or not the download succeeded.
            lock (m_objLabel1TextLock)
            {
                m_strlabel1Text = AIODVFileList.Properties.Resources.FR0010012;
            }
            if (File.Exists(m_strXMLFilePath))
                File.Delete(m_strXMLFilePath);

            try
            {
                // Only an error-free completion enables the installer launch; a failed download
                // leaves the flag false and CloseStartProcess falls back to the start program.
                if (e.Error == null)
                {
                    m_bInstallDownloadSucess = true;   // Completed Install File Download
                }
            }
            catch (Exception ex)
            {
                WriteLog("[Install] Installation failed : " + m_strInstallFileFullPathName + ex.Message);
                MessageBox.Show(this, AIODVFileList.Properties.Resources.FR0010003 + " : " + ex.Message, "VDI Download", MessageBoxButtons.OK, MessageBoxIcon.Warning);//@파일 다운로드 매니저 동작 실패."
                m_bInstallDownloadSucess = false;
            }
        }

        /// <summary>
        /// Install File Thread Download 
        /// </summary>
        private void FileInstallAsync(string strFilePath, string FileName, string FileDate)
        {
            // This WebClient is created on a worker thread with no UI synchronization context, so
            // its progress and completion events arrive on background threads.
            WebClient webClient = new WebClient();
            string strFileURL = m_strGW_Protocol + HostIP + ":" + WebPort + m_strDownloadSeverURL + FileName;
            webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(FileInstallAsyncCompleted);
            webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(FileInstallProgressChanged);
            // Returns as soon as the download is queued; the thread then ends while the transfer
            // goes on.
            webClient.DownloadFileAsync(new Uri(strFileURL), strFilePath + "/" + FileName);

            if (FileDate != "")
                File.SetLastWriteTime(strFilePath + "/" + FileName, Convert.ToDateTime(FileDate));
        }

        private void ProgramUpdate_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the form by any route, including the timer's Close call, launches the
            // installer or start program unless that already happened.
            CloseStartProcess();
        }

        private void FormcloseTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first keeps a second tick from disposing again while exit is in progress.
            FormcloseTimer.Stop();
            Dispose();
            Application.Exit();
        }

        private void timer_installFiledownload_Tick(object sender, EventArgs e)
        {
            // The bar jumps back to 0 when it reaches its maximum, otherwise it shows the latest
            // percentage; with the maximum set to 100, a reported 100% shows once and resets on
            // the next tick.
            if (progressBar1.Value == progressBar1.Maximum)
                progressBar1.Value = 0;
            else
                progressBar1.Value = m_nInstallDownloadPercentage;

            // The shared text is read here without the lock; the writers take the lock when they
            // set it.
            label1.Text = m_strlabel1Text;

            //Form Close
            if (m_strlabel1Text == AIODVFileList.Properties.Resources.FR0010012)
            {
                // Once the completion marker appears, the timer stops and Close raises
                // FormClosing, which runs CloseStartProcess.
                timer_installFiledownload.Stop();
                Close();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the timers held in the designer's component container, then the form's own
            // resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgramUpdate));
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.FormcloseTimer = new System.Windows.Forms.Timer(this.components);
            this.timer_installFiledownload = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();

            // 
            // label1
            //  
            this.label1.Location = new System.Drawing.Point(11, 35);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(477, 18);
            this.label1.TabIndex = 4;
            this.label1.Text = "업데이트 서버에 접속중입니다. 잠시만 기다려 주십시요.";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 12);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(477, 19);
            this.progressBar1.TabIndex = 3;

            // 
            // FormcloseTimer
            // 
            this.FormcloseTimer.Interval = 500;
            this.FormcloseTimer.Tick += new System.EventHandler(this.FormcloseTimer_Tick);

            //
            //  timer_installFiledownload
            //
            this.timer_installFiledownload.Interval = 1000;
            this.timer_installFiledownload.Tick += new System.EventHandler(this.timer_installFiledownload_Tick);

            // 
            // ProgramUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(499, 66);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(515, 105);
            this.Name = "ProgramUpdate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VDI Download";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ProgramUpdate_FormClosing);
            this.Load += new System.EventHandler(this.ProgramUpdate_Load);
            this.ResumeLayout(false);

        }

        #endregion

    }
}
