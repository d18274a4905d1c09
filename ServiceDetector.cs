/*
 * Queries and starts a Windows service by name through ServiceController. Each method opens its
 * own controller and turns every exception, including a service that doesn't exist, into false.
 * The start messages always name the program's own service, whatever name is passed.
 */
using System;
using System.ServiceProcess;

namespace NorsaVio
{
    public static class ServiceDetector
    {
        public static bool IsServiceInstalled(string serviceName)
        {
            try
            {
                using var sc = new ServiceController(serviceName);
                // Reading Status queries the service and throws when no service has that name,
                // which is what marks it as not installed.
                _ = sc.Status;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsServiceRunning(string serviceName)
        {
            try
            {
                using var sc = new ServiceController(serviceName);
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryStartServiceIfStopped(string serviceName, out string message)
        {
            try
            {
                using var sc = new ServiceController(serviceName);
                var status = sc.Status;

                if (status == ServiceControllerStatus.Running)
                {
                    message = "NorsaVio Service is already running.";
                    return true;
                }

                // StartPending counts as success without waiting, so the caller may get true
                // before the service is actually running.
                if (status == ServiceControllerStatus.StartPending)
                {
                    message = "NorsaVio Service is already starting.";
                    return true;
                }

                sc.Start();
                // WaitForStatus throws a timeout exception after 12 seconds, which the catch turns
                // into a failure message. The status check below handles the case where it returns
                // normally.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(12));

                if (sc.Status == ServiceControllerStatus.Running)
                {
                    message = "NorsaVio Service started successfully.";
                    return true;
                }

                message = $"NorsaVio Service did not reach the running state. Current status: {sc.Status}.";
                return false;
            }
            catch (Exception ex)
            {
                message = "Could not start NorsaVio Service: " + ex.Message;
                return false;
            }
        }
    }
}
