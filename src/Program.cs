/*
 * Runs a one-shot updater. Main takes a name from its first argument, starts a WcfServer on that
 * name plus "E", calls ProcessStart on a WcfClient built for the name plus "M", and then waits.
 * When the server raises ParamReceived, ExtractFile unzips the downloaded archive into a scratch
 * folder and copies each extracted file into the install folder with the same relative layout. It
 * then launches the given program with its parameters and ends the process. A console control
 * handler stops the server and exits with code 0 on Ctrl+C, Ctrl+Break, close, logoff or shutdown.
 */
using IIpc;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Permissions;
using System.Threading;

namespace CybeZo
{
    internal class Program
    {
        private static ILog logger = LogManager.GetLogger(typeof(Program));

        private static WcfServer wcfServer;

        #region Close Event

        private delegate bool SetConsoleCtrlEventHandler(CtrlType sig);

        /// <summary>
        /// Held in a static field so the delegate stays reachable for as long as native code may
        /// call it; a collected delegate would fail when a console event arrives.
        /// </summary>
        private static SetConsoleCtrlEventHandler ctrlHandler = new SetConsoleCtrlEventHandler(Handler);

        /// <summary>
        /// Set by ExtractFile to end the polling loop in Main.
        /// </summary>
        static bool IsUpdate = false;

        private enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        [System.Runtime.InteropServices.DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
        private static extern bool SetConsoleCtrlHandler(SetConsoleCtrlEventHandler handler, bool add);

        #endregion Close Event

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        private static void Main(string[] args)
        {
            try
            {
                SetConsoleCtrlHandler(ctrlHandler, true);
            }
            catch (Exception e)
            {
                logger.Error("SetConsoleCtrlHandler Error", e);
            }

            try
            {
                logger.Info("args " + string.Join(",", args));
                // With no usable first argument the process exits with code 1 without starting the
                // server.
                if (args != null && args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]))
                {
                    wcfServer = new WcfServer(args[0] + "E");
                    wcfServer.Start();
                    new WcfClient(args[0] + "M").ProcessStart();
                    wcfServer.ParamReceived += WcfServer_ParamReceived;
                    Console.WriteLine(wcfServer.Endpoint);
                    logger.Info(string.Format("Wcf Server Endpoint : {0}", wcfServer.Endpoint));
                    // Keeps the main thread alive, logging server state once a second;
                    // ExtractFile, run from the ParamReceived event, ends the process through
                    // Environment.Exit.
                    while (!IsUpdate)
                    {
                        logger.Info("Server State : " + wcfServer.State());
                        Console.WriteLine("Server State : " + wcfServer.State());
                        Thread.Sleep(1000);
                    }
                }
                else
                {
                    Environment.Exit(1);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // Waits for a key so the error stays visible on the console before exiting with
                // code 1.
                Console.ReadKey();
                Environment.Exit(1);
            }
        }

        private static bool Handler(CtrlType signal)
        {
            switch (signal)
            {
                case CtrlType.CTRL_BREAK_EVENT:
                case CtrlType.CTRL_C_EVENT:
                case CtrlType.CTRL_LOGOFF_EVENT:
                case CtrlType.CTRL_SHUTDOWN_EVENT:
                case CtrlType.CTRL_CLOSE_EVENT:
                    // Null when Main exited early or failed before creating the server.
                    if (wcfServer != null)
                    {
                        wcfServer.Stop();
                        logger.Info("Wcf Server Closing");
                    }
                    Environment.Exit(0);
                    break;
            }
            return false;
        }

        private static void WcfServer_ParamReceived(object sender, ParamReceivedEventArgs e)
        {
            logger.Info("ParamReceived : " + e.InstallPath + " , " + e.TempStoragePath + " , " + e.DownloadFile + ", " + e.KcomPath + " , " + e.Param);
            ExtractFile(e.InstallPath, e.TempStoragePath, e.DownloadFile, e.KcomPath, e.Param);
        }

        private static void ExtractFile(string InstallPath, string tempStoragePath, string downloadFile, string KcomPath, string Param)
        {
            try
            {
                // An earlier Extract folder is deleted first, because ExtractToDirectory throws
                // when a target file already exists.
                var extractPath = Path.Combine(tempStoragePath, "Extract");
                if (Directory.Exists(extractPath))
                {
                    Directory.Delete(extractPath, true);
                }

                ZipFile.ExtractToDirectory(downloadFile, extractPath);

                foreach (var path in Directory.EnumerateFiles(extractPath, "*.*", SearchOption.AllDirectories))
                {
                    // Strips the extract folder prefix and its separator to get the relative path,
                    // e.g. "T\Extract\bin\a.dll" becomes "bin\a.dll", which is then placed under
                    // InstallPath.
                    string destinationPath = Path.Combine(InstallPath, path.Replace(extractPath, "").Substring(1));
                    var dirPath = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(dirPath))
                    {
                        Directory.CreateDirectory(dirPath);
                    }
                    // Overwrite is allowed only when the destination already exists; if that check
                    // throws, FileExists reports false.
                    File.Copy(path, destinationPath, FileExists(destinationPath));
                    logger.Info("Copy - " + destinationPath);
                    Console.WriteLine("Copy - " + destinationPath);
                }
                // Reached only after every file was copied; any earlier exception skips it and
                // exits with code 1.
                Process.Start(KcomPath, Param);
            }
            catch (Exception e)
            {
                logger.Error("ExtractFile Error", e);
                Console.WriteLine(e.ToString());
                if (e.InnerException != null)
                {
                    logger.Error("ExtractFile Error InnerException", e.InnerException);
                    Console.WriteLine(e.InnerException.ToString());
                }
                Environment.Exit(1);
            }
            finally
            {
                IsUpdate = true;
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Turns any exception from File.Exists into false.
        /// </summary>
        private static bool FileExists(string fileName)
        {
            try
            {
                return File.Exists(fileName);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
