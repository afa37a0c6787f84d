/*
 * Polls the smart-card service every 10 seconds on a background thread and keeps
 * Config.IsReadersServiceUp matched to it. On Windows it reads the SCardSvr service status;
 * elsewhere it runs systemctl is-active pcscd. The flag is written and the change logged only when
 * the new value differs, and ReaderListener reads the flag before listing PC/SC readers.
 */
using Zalrodex.Interfaces;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace Zalrodex.Readers
{
    public class ServiceMonitor : IServiceMonitor
    {
        private Thread? _thread;
        private CancellationTokenSource _cts;

        /// <summary>
        /// Inicializa el servicio 
        /// </summary>
        public void Start()
        {
            _thread = new Thread(ServiceMonitorTask)
            {
                IsBackground = true
            };
            _cts = new CancellationTokenSource();
            // The token is passed as the thread argument and cast back in ServiceMonitorTask.
            _thread.Start(_cts.Token);
        }

        /// <summary>
        /// Monitoriza periódicamente el estado del servicio de tarjetas inteligentes
        /// </summary>
        private void ServiceMonitorTask(object? data)
        {
            var cancellationToken = (CancellationToken)data;

            Console.WriteLine("[ServiceMonitorTask] Start");

            while (!cancellationToken.IsCancellationRequested)
            {
                if (Program.IsWindows())
                {
                    const string serviceName = "SCardSvr";

                    using ServiceController service = new ServiceController(serviceName);

                    // Obtener el estado del servicio
                    try
                    {
                        var status = service.Status;

                        // Only Running counts as up; Starting, Paused and every other state count
                        // as down.
                        var serverStatus = status == ServiceControllerStatus.Running;

                        if (Config.IsReadersServiceUp != serverStatus)
                        {
                            if (status == ServiceControllerStatus.Running)
                            {
                                Console.WriteLine("SCardSvr is running.");
                            }
                            else
                            {
                                Console.WriteLine($"{serviceName} is not running. Current status: {status}");
                            }

                            Config.IsReadersServiceUp = serverStatus;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed query leaves the flag as it was.
                        Console.WriteLine("[ServiceMonitorTask] Error: " + ex.Message);
                    }

                }
                else
                {
                    try
                    {
                        // Configura el proceso para ejecutar el comando systemctl
                        using Process process = new Process()
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = "systemctl",
                                Arguments = "is-active pcscd",
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true
                            }
                        };

                        process.Start();
                        // Waits for systemctl to finish, then reads all of its output.
                        process.WaitForExit();

                        // Lee la salida del proceso
                        string status = process.StandardOutput.ReadToEnd().Trim();
                        // Only the word active, ignoring case and surrounding whitespace, counts
                        // as up.
                        if (Config.IsReadersServiceUp != status.Equals("active", StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine(status.Equals("active", StringComparison.OrdinalIgnoreCase)
                                ? "[MAIN] The pcscd service is running."
                                : "[MAIN] The pcscd service is not running.");

                            Config.IsReadersServiceUp = status.Equals("active", StringComparison.OrdinalIgnoreCase);
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        // If systemctl cannot be run, the flag keeps its value.
                        Console.WriteLine("[ServiceMonitorTask] Error: " + ex.Message);
                    }
                }

                // Sleeps 10 s between checks, waking early when the token is cancelled.
                cancellationToken.WaitHandle.WaitOne(10000);
            }            
        }
    }
}
