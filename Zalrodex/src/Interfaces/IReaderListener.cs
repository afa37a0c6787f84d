/*
 * Contract for the card-reader watcher. It raises CardChangeEvent, returns the readers keyed by
 * string, and sets the databases assigned to a named reader.
 */
using Zalrodex.Readers;
using System.Collections.Generic;
using System;
using System.Collections.Concurrent;

namespace Zalrodex.Interfaces;

public interface IReaderListener
{
    event EventHandler<CARD_EVENT> CardChangeEvent;

    void Start();

    void Stop();

    void Reconnect();

    SortedDictionary<string, Reader> GetReaders();

    void ChangeReaderAssignations(string readerName, string[] databases);
}
