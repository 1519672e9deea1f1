/*
 * Sets up a service install in a fixed folder under Program Files: Main adds a firewall exception
 * for the service executable, runs certEx.exe on two INF files through certex1 and then certex2,
 * and then writes, runs and deletes a batch file that installs a third INF through setupapi. Each
 * step sits in its own try/catch, so a failure in one step does not stop the later steps.
 * installAdmin and installAdmin2 install the admin-panel MSI, the first by shell-executing the
 * file and the second through the Windows Installer COM object. Main calls neither of them. Each
 * method rebuilds the folder path from the ProgramFiles variable, and the methods share no fields.
 */
using System;
using System.Windows.Forms;
using System.Security.Principal;
using WindowsInstaller;


using System.IO;
using System.Diagnostics;

using Microsoft.Win32;
using NetFwTypeLib;

namespace installcertus
{
    class installcert
    {
        /// <summary>
        /// CLSID that GetFirewallManager resolves to a COM type and instantiates.
        /// </summary>
        const string CLSID_FIREWALL_MANAGER = "{304CE942-6E39-40D8-943A-B913C40C9CD4}";
        /// <summary>
        /// ProgID whose instance AuthorizeApplication fills in and hands to the firewall manager.
        /// </summary>
        const string PROGID_AUTHORIZED_APPLICATION = "HNetCfg.FwAuthorizedApplication";
        static Shared.TraceLog log = Shared.TraceLog.getLogger("installcert.cs", "Beldetro Lateo");
        /// <summary>
        /// Because of the "as" cast, this returns null when the created object does not implement
        /// INetFwMgr.
        /// </summary>
        static INetFwMgr GetFirewallManager()
        {
            Type objectType = Type.GetTypeFromCLSID(
                new Guid(CLSID_FIREWALL_MANAGER)
                );
            return Activator.CreateInstance(objectType) as INetFwMgr;
        }

        /// <summary>
        /// Returns false only when adding the entry to the list throws. Exceptions from creating
        /// the COM objects or setting their properties reach the caller, which is why Main wraps
        /// this call in its own try. Main passes scope ALL and IP version ANY.
        /// </summary>
        public static bool AuthorizeApplication(
            string title,
            string applicationPath,
            NET_FW_SCOPE_ scope,
            NET_FW_IP_VERSION_ ipVersion)
        {
            Type type = Type.GetTypeFromProgID(
                PROGID_AUTHORIZED_APPLICATION);
            INetFwAuthorizedApplication auth = Activator.
                CreateInstance(type)
                                           as INetFwAuthorizedApplication;

            auth.Name = title;
            auth.ProcessImageFileName = applicationPath;
            auth.Scope = scope;
            auth.IpVersion = ipVersion;
            auth.Enabled = true;

            INetFwMgr manager = GetFirewallManager();
            try
            {
                // The entry is added to whichever firewall profile is current at the time of the
                // call.
                manager.LocalPolicy.CurrentProfile
                  .AuthorizedApplications.Add(auth);
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }
     
        static void Main(string[] args)
        {

            // The path ends with a backslash, so file names are appended directly to it.
            string strPath = Environment.GetEnvironmentVariable("ProgramFiles") + "\\MELRETOR\\Beldetro Lateo\\";
            string strComspec = Environment.GetEnvironmentVariable("ComSpec");
            try
            {
                AuthorizeApplication("Beldetro Service", strPath + "BeldetroService.exe", NET_FW_SCOPE_.NET_FW_SCOPE_ALL, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY);
            }
            catch (Exception ex)
            {

            }
            // Each certex method waits for certEx.exe to exit. The two runs therefore never
            // overlap, and both finish before the batch file is written.
            certex1();
            certex2();
            string path = strPath + "install.bat";
        
            StreamWriter sw;

            try
            {
                sw = new StreamWriter(path);
                sw.WriteLine("@Echo off");
                // The InstallHinfSection entry point of setupapi runs the DefaultInstall section
                // of the named INF file.
                sw.WriteLine("cmd /Q /C rundll32.exe setupapi,InstallHinfSection DefaultInstall 128 " + strPath + "BeldetroFS.inf");
                // A non-zero error level jumps to the ERROR label, which ends the script with exit
                // code 1. A success skips past that label through GOTO:EOF.
                sw.WriteLine("IF %ERRORLEVEL% neq 0 GOTO:ERROR");
                sw.WriteLine("GOTO:EOF");
                sw.WriteLine("");
                sw.WriteLine(":ERROR");
                sw.WriteLine("EXIT /B 1");
                // The batch file must be complete on disk before it is started below.
                sw.Flush();
                sw.Close();

            }
            catch (Exception ex)
            {
            }


            try
            {
                ProcessStartInfo psBatch = new ProcessStartInfo();
                psBatch.CreateNoWindow = true;
                // CreateNoWindow only takes effect when UseShellExecute is false. Without the
                // shell, the .bat file is still run through the command interpreter.
                psBatch.UseShellExecute = false;
                psBatch.FileName = path;
                psBatch.WindowStyle = ProcessWindowStyle.Hidden;
                try
                {
                    using (Process procBatch = Process.Start(psBatch))
                    {
                        // Main blocks here until the INF install finishes, so the file is not
                        // deleted while it is still running.
                        procBatch.WaitForExit();
                        int exitCode = procBatch.ExitCode;
                    }
                }
                catch (Exception ex)
                {
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                // The delete is attempted whether or not the batch step succeeded.
                File.Delete(path);
            }
            catch (Exception ex)
            {
            }
        }

       
        /// <summary>
        /// Does the same as certex1, but passes netsf_m.inf instead of netsf.inf.
        /// </summary>
        public static void certex2()
        {
            string strPath = Environment.GetEnvironmentVariable("ProgramFiles") + "\\MELRETOR\\Beldetro Lateo\\";
            string strComspec = Environment.GetEnvironmentVariable("ComSpec");

            try
            {
                try
                {

                    ProcessStartInfo psLauncher = new ProcessStartInfo();
                    psLauncher.CreateNoWindow = true;
                    // With UseShellExecute set to true, the shell starts the executable and
                    // CreateNoWindow has no effect.
                    psLauncher.UseShellExecute = true;
                    psLauncher.FileName = strPath + "certEx.exe";
                    // Quoted, as the install folder's path holds spaces.
                    psLauncher.Arguments = "\"" + strPath + "netsf_m.inf\"";

                    try
                    {
                        using (Process procLauncher = Process.Start(psLauncher))
                        {
                            procLauncher.WaitForExit();
                            int exitCode = procLauncher.ExitCode;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
                catch (Exception ex)
                {
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(strPath + "errlog.txt", ex.StackTrace + ex.ToString());
            }
        }

        /// <summary>
        /// Runs certEx.exe with the quoted path of netsf.inf as its only argument and waits for it
        /// to exit.
        /// </summary>
        public static void certex1()
        {
            string strPath = Environment.GetEnvironmentVariable("ProgramFiles") + "\\MELRETOR\\Beldetro Lateo\\";
            string strComspec = Environment.GetEnvironmentVariable("ComSpec");

            try
            {
                try
                {

                    ProcessStartInfo psLauncher = new ProcessStartInfo();
                    psLauncher.CreateNoWindow = true;
                    psLauncher.UseShellExecute = true;
                    psLauncher.FileName = strPath + "certEx.exe";
                    // Quoted, as the install folder's path holds spaces.
                    psLauncher.Arguments = "\"" + strPath + "netsf.inf\"";

                    try
                    {
                        using (Process procLauncher = Process.Start(psLauncher))
                        {
                            procLauncher.WaitForExit();
                            int exitCode = procLauncher.ExitCode;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
                catch (Exception ex)
                {
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(strPath + "errlog.txt", ex.StackTrace + ex.ToString());
            }
        }
        /// <summary>
        /// Opens the MSI through the shell, waits for it to finish, and writes any failure to a
        /// text file in the install folder. If the log file cannot be created, the outer catch
        /// writes the exception to errlog.txt instead.
        /// </summary>
        public static void installAdmin()
        {
            string strPath = Environment.GetEnvironmentVariable("ProgramFiles") + "\\MELRETOR\\Beldetro Lateo\\";
            string strComspec = Environment.GetEnvironmentVariable("ComSpec");
            string pathMsi = strPath + "Beldetro-Admin-Panel64.msi";

            try
            {
                StreamWriter sw = new StreamWriter(strPath + "VbCity_caic_Commit.txt");


                try
                {
                    ProcessStartInfo psBatch = new ProcessStartInfo();
                    psBatch.CreateNoWindow = true;
                    psBatch.UseShellExecute = true;
                    psBatch.FileName = pathMsi;

                    try
                    {
                        using (Process procBatch = Process.Start(psBatch))
                        {
                            procBatch.WaitForExit();
                            int exitCode = procBatch.ExitCode;
                            if (exitCode != 0)
                            {

                                // The exit code replaces {0}, so an exit code of 1603 produces a
                                // line ending in "1603".
                                sw.WriteLine("ERROR Uninstall batch file returned an error code: {0}", exitCode);

                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        sw.WriteLine("ERROR: Executing batch file failed. " + ex);
                    }
                }
                catch (Exception ex)
                {
                    sw.WriteLine("ERROR: Executing batch file failed. " + ex);
                }
                // Flushing and closing here saves the log whether the install succeeded, returned
                // an error code or threw.
                sw.Flush();
                sw.Close();
            }
            catch (Exception ex)
            {
                File.WriteAllText(strPath + "errlog.txt", ex.StackTrace + ex.ToString());
            }
        }
        /// <summary>
        /// Installs the same MSI in-process through the Windows Installer automation object,
        /// passing "0" as the property string.
        /// </summary>
        private static void installAdmin2()
        {
            string strPath = Environment.GetEnvironmentVariable("ProgramFiles") + "\\MELRETOR\\Beldetro Lateo\\";

            // If the ProgID is not registered, installerType is null and CreateInstance throws
            // inside the try, so the exception is written to the error log.
            Type installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
            string pathMsi = strPath + "Beldetro-Admin-Panel64.msi";

            try
            {
                WindowsInstaller.Installer installer = (WindowsInstaller.Installer)Activator.CreateInstance(installerType);
                installer.InstallProduct(pathMsi, "0");
            }
            catch (Exception ex)
            {
                File.WriteAllText("e:\\errlog.txt", ex.StackTrace + ex.ToString());
            }
        }

    }

   
}
