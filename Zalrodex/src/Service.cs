using System.Runtime.InteropServices;
using Zalrodex.Interfaces;
using Zalrodex.Log;
using Zalrodex.Util;

namespace Zalrodex;

/// <summary>
/// Starts the parts of the service in order and keeps them running until a signal, a cancelled
/// token (after an upgrade) or a restart request (ReturnValue 2).
/// </summary>
public class Service(IConfig config, IServiceMonitor serviceMonitor, IDatabaseVersionChecker databaseVersionChecker,
    ISqLiteDatabase sqLiteDatabase, IWebUiListener webUiListener, IReaderListener readerListener,
    IDatabaseConnectionManager databaseConnectionManager)
{
    public void Run()
    {
        Console.WriteLine("[MAIN] Service starting");
        serviceMonitor.Start();
        databaseVersionChecker.CheckAndRunMigrations(config, sqLiteDatabase);
        config.InitConfigAccounts();
        if (config.UseLogger)
            Console.SetOut(new FileLogWriter(config));

        if (UpdateHelper.ApplicationMandatoryUpgradeRequest(databaseVersionChecker, sqLiteDatabase) == 2)
        {
            Program.ReturnValue = 2;
            return;
        }

        var cts = new CancellationTokenSource();
        void OnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            Console.WriteLine($"[MAIN] {context.Signal} received, stopping");
            cts.Cancel();
        }

        using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

        // The web UI listener subscribes to the reader and connection events before any reader or
        // connection exists, since those copy the event delegates when they are built.
        webUiListener.Start(readerListener, databaseConnectionManager);
        readerListener.Start();
        databaseConnectionManager.Start(cts);

        while (!cts.IsCancellationRequested && Program.ReturnValue != 2)
            cts.Token.WaitHandle.WaitOne(1000);

        Console.WriteLine("[MAIN] Service stopping");
        webUiListener.Stop();
        readerListener.Stop();
        databaseConnectionManager.Stop();
        Console.Out.Flush();
    }
}
