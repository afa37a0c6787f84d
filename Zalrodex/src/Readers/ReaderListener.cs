/*
 * Keeps the shared reader table in _config.Readers matched to the readers that exist. A background
 * thread wakes about every second and lists PC/SC readers and, when enabled, rack readers. It adds
 * a Reader for each new name and destroys each one no longer listed. Table changes by that thread,
 * Stop, Reconnect and DestroyReader are made under _config.ReadersLock. Connections and removals
 * are reported through CardChangeEvent, which is also handed to each new Reader. Start must run
 * before Stop, which cancels the thread's token.
 */
using Zalrodex.Interfaces;
using Zalrodex.Readers.Lisle;
using Zalrodex.Readers.PCSC;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime;
using System.Threading;

namespace Zalrodex.Readers;

/// <summary>
///  This class detects readers connection/disconnection.
/// </summary>
internal class ReaderListener : IReaderListener
{
    private Thread? _thread;
    private readonly IConfig _config;
    private readonly IDatabaseConnectionManager _dcm;
    private CancellationTokenSource _cts;

    public ReaderListener(IConfig config, IDatabaseConnectionManager dcm)
    {
        _config = config;
        _dcm = dcm;
    }

    public void ChangeReaderAssignations(string readerName, string[] databases) {
        // Names not in the table are ignored.
        if (_config.Readers.TryGetValue(readerName, out var selectedReader)) {
            selectedReader.ChangeAssignations(databases);
        }
    }

    public event EventHandler<CARD_EVENT>? CardChangeEvent;

    /// <summary>
    /// Notify the manager that a change has happened
    /// </summary>
    /// <param name="newEvent">The type of event</param>
    private void NotifyChange(CARD_EVENT newEvent)
    {
        CardChangeEvent?.Invoke(this, newEvent);
    }

    private void DestroyReader(string reader)
    {
        // The lock is reentrant, so Reconnect can call this while already holding it.
        lock (_config.ReadersLock)
        {
            Console.WriteLine("[READERLISTENER] Removing reader " + reader);
            try
            {
                // If the name is missing, or Stop or Remove throws, the error is logged and the
                // entry is still dropped below.
                var r = _config.Readers[reader];
                r.Stop();
                r.Remove();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[READERLISTENER] destroyReader Error while destroying the reader: " + ex.Message + " " + ex.StackTrace);
            }
            _config.Readers.Remove(reader);
        }
    }


    /// <summary>
    /// Start the reader detection thread
    /// </summary>
    public void Start()
    {
        _thread = new Thread(ReaderDetectionThread)
        {
            IsBackground = true
        };
        _cts = new CancellationTokenSource();
        _thread.Start(_cts.Token);
    }


    /// <summary>
    /// Stop the detection thread and remove all readers
    /// </summary>
    public void Stop()
    {
        lock (_config.ReadersLock)
        {
            _cts.Cancel();

            // Remove all readers
            foreach (var iter in _config.Readers.Values)
            {
                // Each reader gets Remove but stays in _config.Readers; a failure on one is logged
                // and the rest still run.
                try
                {
                    iter.Remove();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Reconnect the readers
    /// </summary>
    public void Reconnect()
    {
        // Names are collected first because destroying a reader removes it from the dictionary
        // being enumerated.
        var destroyQueue = new List<string>();

        lock (_config.ReadersLock)
        {
            // Step through all the readers and reconnect them
            foreach (Reader reader in _config.Readers.Values)
            {
                try
                {
                    // Readers whose serial number contains "COM" are destroyed instead of
                    // reconnected; if their names are still listed, the detection thread adds them
                    // again on its next pass.
                    if (reader.ReaderSerialNo.Contains("COM"))
                    {
                        destroyQueue.Add(reader.ReaderName);
                    }
                    else
                    {
                        reader.Reconnect();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            // Process and readers on the destroy queue
            foreach (string r in destroyQueue)
            {                
                try
                {
                    DestroyReader(r);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }


    public SortedDictionary<string, Reader> GetReaders()
    {
        return _config.Readers;
    }

    private string[] GetReaderNames(string? readersType)
    {
        switch (readersType)
        {
            case "PCSC":
            case null:
                {
                    // While the service is reported down this returns no names, so the next
                    // detection pass destroys every PC/SC reader.
                    if (!Config.IsReadersServiceUp)
                    {                        
                        return [];
                    }

                    using var readersContext = global::PCSC.ContextFactory.Instance.Establish(global::PCSC.SCardScope.System);
                    var result = readersContext.GetReaders();
                    readersContext.Release();
                    readersContext.Dispose();
                    return result;
                }
            default:
                {                    
                    // Any type other than PCSC or null lists the rack's readers.
                    return LisleRack.Instance(null).ListReaders();
                }
        }
    }

    /// <summary>
    /// Thread simulating an interrupt to detect and remove readers. Periodically checks the available readers in system
    ///  and update the list of readers in the connected devices
    /// </summary>
    /// <param name="data"></param>
    private void ReaderDetectionThread(object? data)
    {
        var cancellationToken = (CancellationToken)data;

        Console.WriteLine("[READERLISTENER] Start");

        // Each pass waits up to 1 s, returning early on cancellation, then lists readers, adds new
        // ones and removes missing ones.
        while (!cancellationToken.IsCancellationRequested)
        {
            // Sleep thread for a while
            cancellationToken.WaitHandle.WaitOne(1000);

            var newReaders = Array.Empty<string>();
            var newReadersLisle = Array.Empty<string>();

            try
            {
                try
                {
                    // If listing throws, newReaders stays empty and the removal step below
                    // destroys all PC/SC readers in this pass.
                    newReaders = GetReaderNames("PCSC");
                }
                catch (Exception e)
                {
                    Console.WriteLine("[READERLISTENER] GetReaderNames exception: " + e.Message);
                }

                lock (_config.ReadersLock)
                {
                    // Stop cancels under this lock: a pass that was waiting or listing adds nothing.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    foreach (var newReader in newReaders)
                    {
                        if (!_config.Readers.ContainsKey(newReader))
                        {                        
                            // The connected event is raised before the reader is built. Building a
                            // PCSCReader includes its 2 s serial-number wait, which runs while the
                            // lock is held.
                            NotifyChange(CARD_EVENT.READER_CONNECTED);

                            Console.WriteLine("[READERLISTENER] Adding reader " + newReader);                        
                            
                            var rd = new PCSCReader(newReader);                       
                            _config.Readers.Add(newReader, new Reader(_config, rd, _dcm, CardChangeEvent));
                        }
                    }
                }

                // With rack support off, newReadersLisle stays empty, so any rack readers in the
                // table are removed below.
                if (_config.LisleEnabled)
                {
                    try
                    {
                        newReadersLisle = GetReaderNames("Lisle");

                        lock (_config.ReadersLock)
                        {
                            // This break leaves the whole polling loop, not just this block.
                            if (cancellationToken.IsCancellationRequested)
                                break;
                            foreach (var newReader in newReadersLisle)
                            {
                                if (!_config.Readers.ContainsKey(newReader))
                                {                                
                                    NotifyChange(CARD_EVENT.READER_CONNECTED);

                                    Console.WriteLine("[READERLISTENER] Adding reader " + newReader);                                

                                    var rd = new LisleReader(newReader);
                                    _config.Readers.Add(newReader, new Reader(_config, rd, _dcm, CardChangeEvent));
                                }
                            }
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        Console.WriteLine("[READERLISTENER] Thread Terminated");
                        break;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("[READERLISTENER] " + e.ToString());
                    }
                }

                // Remove Lector if it's not connected anymore
                var destroyQueue = new ArrayList();

                // Names are collected first so the table is not changed while its keys are
                // enumerated.
                lock (_config.ReadersLock)
                {
                    foreach (var reader in _config.Readers.Keys)
                    {
                        // A reader is kept if its name appears in the PCSC list or the rack list.
                        var found = false;
                        foreach (var rcsReader in newReaders)
                        {
                            if (rcsReader == reader)
                            {
                                found = true;
                                break;
                            }
                        }

                        foreach (var rcsReader in newReadersLisle)
                        {
                            if (rcsReader == reader)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            destroyQueue.Add(reader);
                        }
                    }
                }

                // Process the destroy queue
                foreach (string r in destroyQueue)
                {                
                    // DestroyReader takes the lock itself; each removal raises one disconnected
                    // event.
                    DestroyReader(r);
                    //Notify Reader Removal
                    NotifyChange(CARD_EVENT.READER_DISCONNECTED);
                }
            }
            catch (ThreadAbortException)
            {
                Console.WriteLine("[READERLISTENER] Thread Terminated");
                break;
            }
            catch (Exception e)
            {
                Console.WriteLine("[READERLISTENER] " + e.ToString());
            }
        }
    }
}
