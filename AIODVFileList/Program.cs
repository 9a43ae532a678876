/*
 * Starts the update form with the startup folder, the paths of the two programs it may launch and
 * the flags taken from the command line. Once the form closes, it relaunches this same executable
 * through the shell's runas verb if the form asked for a restart, passing -runas again and keeping
 * -cmdsvr when it was given.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace AIODVFileList
{
    static class Program
    {
        /// <summary>
        /// 업데이트 프로그램의 시작점. -runas : 강제다운로드, -cmdsvr : cmdsvr.exe 실행
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ProgramUpdate form = new ProgramUpdate();
            form.m_strAppStartupPath = Application.StartupPath;
            form.m_strCmdSvrProgramName = "cmdsvr.exe";
            form.m_strStartCmdSvrProgram = form.m_strAppStartupPath + "\\" + form.m_strCmdSvrProgramName;
            form.m_strStartProgram = form.m_strAppStartupPath + "\\aiodv-viewer.exe";
            form.bRunrunasDownloadStart = args.Contains("-runas");
            form.bRunCmdSvr = args.Contains("-cmdsvr");

            // Blocks until the form closes, so bRunrunasRestart is read only afterwards and must
            // be set before the form ends.
            Application.Run(form);

            // 업데이트된 파일이 있으면 관리자 권한으로 재실행 (강제다운로드)
            if (form.bRunrunasRestart)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = form.bRunCmdSvr ? "-runas -cmdsvr" : "-runas",
                    UseShellExecute = true,
                    Verb = "runas",
                });
            }
        }
    }
}
