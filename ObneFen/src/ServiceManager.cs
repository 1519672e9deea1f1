/*
 * Registers and removes Windows services through the Service Control Manager functions in
 * advapi32. Each public method opens a handle to the local service manager and creates or opens a
 * service through it. It then acts on that service and closes the handles it obtained on every
 * path that returns. InstallService can optionally start the new service right after creating it,
 * while UninstallService deletes an existing service by name. Failed native calls are reported as
 * false; exceptions from the calls are passed on to the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

/// <summary>
/// Service Install|Uninstall
/// </summary>
public sealed class ServiceManager
{
    /// <summary>
    /// Null machine and database names select the local machine and its default services database;
    /// a zero handle means the call failed.
    /// </summary>
    [DllImport("advapi32.dll")]
    static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, int dwDesiredAccess);

    /// <summary>
    /// Returns a handle to the new service, or zero on failure, for example when a service with the
    /// same name already exists.
    /// </summary>
    [DllImport("Advapi32.dll")]
    static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName,
    int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName,
    string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

    [DllImport("advapi32.dll")]
    static extern void CloseServiceHandle(IntPtr SCHANDLE);

    /// <summary>
    /// Returns non-zero on success; zero arguments and a null vector start the service without
    /// start parameters.
    /// </summary>
    [DllImport("advapi32.dll")]
    static extern int StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, int dwNumServiceArgs);

    /// <summary>
    /// Returns non-zero when the service has been marked for deletion.
    /// </summary>
    [DllImport("advapi32.dll")]
    static extern int DeleteService(IntPtr SVHANDLE);

    [DllImport("kernel32.dll")]
    static extern int GetLastError();


    [DllImport("Kernel32")]
    extern static bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Installiert einen neuen Dienst im Service-Controle-Managers
    /// </summary>
    /// <param name="BinPath">Pfad und Datei mit der die ausfürbare Datei beinhaltet wird</param>
    /// <param name="ActualServicesName">Physischer Dienstname im Manager</param>
    /// <param name="serviceName">Anzeigename des Dienstes</param>
    /// <param name="install">True: Automatischer Start, False: Start bei Bedarf</param>
    /// <param name="start">Default: False, True: Startet den Dienst direkt im Anschluss</param>
    /// <returns>Wahr bei Erfolg (auzsgeführt bzw. gezeigt), Falsch bei fehlschlag</returns>
    public static bool InstallService(string BinPath, string ActualServicesName, string serviceName, Boolean install, Boolean start)
    {
        int SC_MANAGER_CREATE_SERVICE = 0x0002;
        int SERVICE_WIN32_OWN_PROCESS = 0x10;
        int SERVICE_DEMAND_START = 0x03;
        int SERVICE_ERROR_NORMAL = 0x01;
        int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        int SERVICE_QUERY_CONFIG = 0x0001;
        int SERVICE_CHANGE_CONFIG = 0x0002;
        int SERVICE_QUERY_STATUS = 0x0004;
        int SERVICE_ENUMERATE_DEPENDENTS = 0x0008;
        int SERVICE_START = 0x0010;
        int SERVICE_STOP = 0x0020;
        int SERVICE_PAUSE_CONTINUE = 0x0040;
        int SERVICE_INTERROGATE = 0x0080;
        int SERVICE_USER_DEFINED_CONTROL = 0x0100;
        // The bits combine to 0xF0000 | 0x1FF = 0xF01FF, so the handle from CreateService also
        // carries the start right that StartService needs.
        int SERVICE_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SERVICE_QUERY_CONFIG |
        SERVICE_CHANGE_CONFIG | SERVICE_QUERY_STATUS |
        SERVICE_ENUMERATE_DEPENDENTS | SERVICE_START | SERVICE_STOP |
        SERVICE_PAUSE_CONTINUE | SERVICE_INTERROGATE |
        SERVICE_USER_DEFINED_CONTROL);
        int SERVICE_AUTO_START = 0x02;


        try
        {
            // Only the create-service right is requested from the manager, which is enough for
            // CreateService.
            IntPtr sc_handle = ServiceManager.OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);
            if (sc_handle != IntPtr.Zero)
            {
                int SERVICE_START_TYPE;
                if (install == true)
                {
                    SERVICE_START_TYPE = SERVICE_AUTO_START;
                }
                else
                {
                    SERVICE_START_TYPE = SERVICE_DEMAND_START;
                }
                // Null load order group, dependencies, account name and password register the
                // service with no dependencies under the LocalSystem account.
                IntPtr sv_handle = ServiceManager.CreateService(sc_handle, ActualServicesName, serviceName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_START_TYPE, SERVICE_ERROR_NORMAL, BinPath, null, 0, null, null, null);
                if (sv_handle == IntPtr.Zero)
                {
                    // Only the manager handle exists at this point, so it is the only one closed.
                    ServiceManager.CloseServiceHandle(sc_handle);
                    return false;
                }
                else
                {
                    if (start == true)
                    {
                        // If starting fails, the method returns false even though the service
                        // remains installed in the manager.
                        int i = ServiceManager.StartService(sv_handle, 0, null);
                        if (i == 0)
                        {
                            ServiceManager.CloseServiceHandle(sc_handle);
                            ServiceManager.CloseServiceHandle(sv_handle);
                            return false;
                        }
                    }

                    ServiceManager.CloseServiceHandle(sc_handle);
                    ServiceManager.CloseServiceHandle(sv_handle);
                    return true;
                }
            }
            else
            {
                return false;
            }
        }
        catch (Exception exception)
        {
            // Any exception raised around the interop calls reaches the caller instead of being
            // turned into false.
            throw exception;
        }
    }

    public static bool UninstallService(string ServicesName)
    {

        // A zero manager handle makes the method return false without opening or closing anything.
        IntPtr sc_manager = ServiceManager.OpenSCManager(null, null, 0x40000000);
        if (sc_manager != IntPtr.Zero)
        {
            IntPtr sv_handle = ServiceManager.OpenService(sc_manager, ServicesName, 0x10000);
            if (sv_handle != IntPtr.Zero)
            {
                // Both handles are closed whether or not the deletion succeeds, and only the
                // result value differs.
                int i = ServiceManager.DeleteService(sv_handle);
                if (i != 0)
                {
                    ServiceManager.CloseServiceHandle(sc_manager);
                    ServiceManager.CloseServiceHandle(sv_handle);
                    return true;
                }
                else
                {
                    ServiceManager.CloseServiceHandle(sc_manager);
                    ServiceManager.CloseServiceHandle(sv_handle);
                    return false;
                }
            }
            else
            {

                // The service could not be opened, for example because no service has that name,
                // so only the manager handle needs closing.
                ServiceManager.CloseServiceHandle(sc_manager);
                return false;
            }
        }
        else
        {
            return false;
        }

    }
}
