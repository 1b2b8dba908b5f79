/*
 * Windows process helpers in two groups. One group writes, checks and deletes auto-start entries
 * as values under the HKLM Run key, keyed by process name. The self variants all use the current
 * process name, so they match one another. The other group finds, counts, starts and kills
 * processes through System.Diagnostics.Process. Its Start overloads default the working directory
 * to the executable's folder, and other variants wait for exit or capture standard output.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using TORDAFEN.NET.FileSystem;
using TORDAFEN.NET.Logging;

namespace TORDAFEN.NET.Utils {
    /// <summary>
    /// プロセス生成、プロセスに関するユーティリティ。
    /// </summary>
    public static class ProcessUtils {
        static Logger logger = Logger.GetLogger();

        const string REG_CURR_VER_RUN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";





        /// <summary>
        /// 自動起動レジストリにプロセスを登録する。
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="appExecPath"></param>
        /// <param name="args"></param>
        public static void AddStartUpProcess(string processName, string appExecPath, params object[] args) {
            string sArg = string.Empty;
            // Each argument gets a leading space, so args (1, "x") become " 1 x", appended right
            // after the quoted path; a null argument throws on ToString.
            foreach (object o in args) { sArg += " " + o.ToString(); }

            // Opened writable; if the Run key is missing this method only logs a warning and
            // returns, whereas RegistryCreate creates it.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(REG_CURR_VER_RUN, true);


            if (null == rk) {
                logger.W("HKLM\\{0} Not Found Registry -> StartUp Process Fail", REG_CURR_VER_RUN);
                return;
            }

            //cmdにワーキングディレクトリとファイル名をセットした文字列。
            string folder = FileUtils.GetFolderName(appExecPath);


            //""も指定しないとドライブが変った際にフォルダが見つからない。
            string startCmd = string.Format(@"CMD /C START """" /D ""{0}"" ""{1}""{2}", folder, appExecPath, sArg);
            // For C:\app\a.exe with folder C:\app the value is CMD /C START "" /D "C:\app"
            // "C:\app\a.exe" 1 x. The empty "" is START's window title, without which the first
            // quoted string would be taken as the title; /D sets the working directory. A value
            // with the same name is overwritten.
            rk.SetValue(processName, startCmd);
            rk.Close();

            logger.I("Register Auto Start Process [{0}]", startCmd);
        }


        /// <summary>
        /// レジストリ HKLM を作成。
        /// </summary>
        /// <returns></returns>
        internal static RegistryKey RegistryCreate() {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(REG_CURR_VER_RUN, true);
            if (null == rk) {
                logger.W(@"HKLM {0} Not Found Registry -> Create SubKey",  ProcessUtils.REG_CURR_VER_RUN);
                // The handle returned by CreateSubKey is closed at once and the key is reopened
                // writable, so the caller ends up with one open handle.
                Registry.LocalMachine.CreateSubKey(ProcessUtils.REG_CURR_VER_RUN).Close();
                rk = Registry.LocalMachine.OpenSubKey(REG_CURR_VER_RUN, true);
            }
            return rk;
        }


        /// <summary>
        /// 登録済み起動プロセスを削除。
        /// </summary>
        /// <param name="processName"></param>
        public static void RemoveStartUpProcess(string processName) {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(REG_CURR_VER_RUN, true);
            // throwOnMissingValue is false, so removing a name that was never registered does
            // nothing.
            rk.DeleteValue(processName, false);
        }

        /// <summary>
        /// レジストリに自動実行プロセスを登録する。
        /// </summary>
        /// <param name="args"></param>
        public static void AddMeStartUpProcess(params object[] args) {
            string path = Application.ExecutablePath;
            // Registers under CurrentProcessName, the same value name IsAutoStartMe and
            // RemoveMeStartUpProcess look up.
            AddStartUpProcess(CurrentProcessName, path, args);
        }

        /// <summary>
        /// 自分のプロセスが自動実行に登録されているか
        /// </summary>
        public static bool IsAutoStartMe {
            get {
                try {
                    RegistryKey rk = Registry.LocalMachine.OpenSubKey(REG_CURR_VER_RUN, true);
                    // Only the value name is checked, not the stored command; any failure,
                    // including a missing key, reports false.
                    return new List<string>(rk.GetValueNames()).Contains(CurrentProcessName);
                } catch (Exception) {
                    return false;
                }
            }
        }


        /// <summary>
        /// 自動実行から自分自身を削除する。
        /// </summary>
        public static void RemoveMeStartUpProcess() {
            ProcessUtils.RemoveStartUpProcess(CurrentProcessName);
        }


        /// <summary>
        /// プロセスが1つのみしかない場合はtrue、それ以外はfalseを返す。
        /// 多重起動対策として使用する
        /// </summary>
        public static bool IsOnlyOneInstance {
            get {
                // The count includes this process, so a second running copy makes it 2 and the
                // result false.
                return GetProcessCount(ProcessUtils.CurrentProcessName).Equals(1);
            }
        }



        /// <summary>
        /// 実行中のプロセスの名前を返す
        /// </summary>
        public static string CurrentProcessName {
            get {
                return Process.GetCurrentProcess().ProcessName;
            }
        }




        /// <summary>
        /// 渡した プロセス名 の先頭のプロセスを返す
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public static Process GetProcess(string processName) {
            // GetProcesses asserts at least one match; with several matches, nothing here chooses
            // which one comes first.
            return ProcessUtils.GetProcesses(processName)[0];
        }

        /// <summary>
        /// 渡したプロセス名 のプロセス配列を返す
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public static Process[] GetProcesses(string processName) {
            Process[] processes = Process.GetProcessesByName(processName);
            Assert.IsTrue(0 != processes.Length, "Not exist process [{0}]", processName);
            return processes;
        }

        /// <summary>
        /// プロセス個数
        /// </summary>
        /// <param name="procName"></param>
        /// <returns></returns>
        public static int GetProcessCount(string procName) {
            string processName = procName;
            // GetProcessesByName expects a name without extension, so a trailing .exe in any
            // letter case is cut: "App.EXE" becomes "App". Kill(string) does no such trimming.
            if (processName.ToLower().EndsWith(".exe")) processName = processName.Substring(0, processName.Length - 4);

            Process[] processes = Process.GetProcessesByName(processName);
            return processes.Length;
        }

        /// <summary>
        /// 引数で渡された名称と一致するプロセスを強制終了する
        /// </summary>
        /// <param name="procName">プロセスの名称</param>
        public static void Kill(string procName) {
            Process[] pps = Process.GetProcessesByName(procName);
            foreach (Process p in pps) {
                // Kill(int) already logs and returns false; this catch keeps one failure from
                // stopping the loop over the remaining processes.
                try { ProcessUtils.Kill(p.Id); } catch (Exception) { }
            }
        }


        /// <summary>
        /// クローズメッセージを送り、穏やかに終了させる
        /// </summary>
        /// <param name="procName"></param>
        public static bool KillGraceful(string procName) {
            return AppUtils.SendCloseMessage(procName);
        }





        /// <summary>
        /// 引数で渡したパスのプロセスを起動します。
        /// </summary>
        /// <param name="path">起動するプロセスのパス</param>
        public static bool Start(string path) {
            return Start(path, string.Empty);
        }

        /// <summary>
        /// 引数で渡した argsを付加し、パスのプロセスを起動します。
        /// </summary>
        /// <param name="path">起動するプロセスのパス</param>
        /// <param name="args">引数</param>
        public static bool Start(string path, string args) {
            return Start(path, FileUtils.GetFolderName(path), args);
        }



        /// <summary>
        /// Working Directory、引数を指定して、プロセスを起動する
        /// </summary>
        /// <param name="path"></param>
        /// <param name="wd"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static bool Start(string path, string wd, string args) {
            Process process = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            // Arguments stay unset for an empty string; a null args throws here.
            if (args.Length > 0)
                info.Arguments = args;
            info.WorkingDirectory = wd;
            info.FileName = path;
            process.StartInfo = info;

            // Disposing frees only the Process handle, not the started process; Start returns
            // false when no new process was started.
            using (process) return process.Start();
        }



        /// <summary>
        /// 実行が終わるまで待つ。(リダイレクトは StartConsoleRedirect の方を使う)
        /// バッチファイルのテストとかに使う
        /// </summary>
        /// <param name="path"></param>
        /// <param name="wd"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static void StartWaitForExit(string path, string wd, string args) {
            Process process = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            if (!wd.empty(false))
                info.WorkingDirectory = wd;

            info.FileName = path;

            if (!args.empty(false))
                info.Arguments = args;


            process.StartInfo = info;
            // Unlike Start, a failed start is asserted rather than returned, and the call then
            // blocks until the child exits.
            Assert.IsTrue(process.Start(), "Start fail");
            process.WaitForExit();
        }


        /// <summary>
        /// 標準エラーと標準出力をリダイレクトし、標準出力を返す
        /// </summary>
        /// <param name="path"></param>
        /// <param name="wd"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string StartConsoleRedirect(string path, string wd, string args) {
            Process process = new Process();
            // Redirection requires UseShellExecute false, so path must name an executable rather
            // than a document.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.FileName = path;
            if (!wd.empty(false))
                process.StartInfo.WorkingDirectory = wd;
            if (!args.empty(false))
                process.StartInfo.Arguments = args;

            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            // Standard error is read asynchronously with no handler attached, so it is dropped but
            // cannot fill its pipe and stall the child while stdout is read.
            process.BeginErrorReadLine();

            using (process) {
                // Reading stdout to the end before WaitForExit avoids the child blocking on a full
                // output pipe while this side waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }




        /// <summary>
        /// 引数で渡したプロセスID(Pid)をもつプロセスを終了する
        /// </summary>
        /// <param name="processID">プロセスのId</param>
        public static bool Kill(int processID) {
            try {
                // GetProcessById throws for an id that is not running; that error and Kill errors
                // are logged and become false.
                Process process = Process.GetProcessById(processID);
                process.Kill();
                return true;
            } catch (Exception e) {
                logger.E(e);
                return false;
            }
        }









    }
}
