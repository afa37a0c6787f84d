/*
 * Runs one smart-card reader slot that holds tachograph cards. On each card-inserted event a
 * background thread connects, identifies the card (ICC serial, driver or company type, generation)
 * and then runs either the driver-card download or the company-card service loop until the token
 * is cancelled by removal. Driver cards are read file by file into a temporary download file with
 * card signatures, which is then copied into one folder per assigned database. Company cards are
 * announced to their assigned databases through _config.EnqueueMessage, answer remote
 * authentication jobs through ProcessJob and CardSendCmd, and are marked in use or available as
 * those jobs start, end or time out. The card thread, the helper threads of a company session and
 * outside callers such as ChangeAssignations and ProcessJob share Card, Gen, the card fields and
 * _connections, and changes are reported through CardChangeEvent via NotifyChange.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using PCSC.Exceptions;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Collections.Generic;
using Zalrodex.Database;
using Zalrodex.Models;
using Zalrodex.Interfaces;
using Zalrodex.Util;
using Zalrodex.Readers.PCSC;
using Geotab.Checkmate.ObjectModel.Tachograph.CompanyCards;
using System.Globalization;

namespace Zalrodex.Readers
{
    /// <summary>
    /// One instance per reader slot; the ISmartCard given to the constructor carries out all APDU
    /// exchange, and its insert and remove events drive StartThread and Stop.
    /// </summary>
    public class Reader
    {
        #region State variables
        /// <summary>
        /// Source of accounts, databases, intervals, the download folder and the outgoing queue;
        /// EnqueueMessage(payload, databaseName) is how the coordinator messages built in this
        /// class are sent.
        /// </summary>
        private readonly IConfig _config = null;
        private IDatabaseConnectionManager _dcm = null;
        /// <summary>
        /// Holds a CardState value cast to int; the card flows move it through waiting for
        /// assignation, processing jobs, error and removed.
        /// </summary>
        public int Status = (int)CardState.CARD_NONE;
        public bool IsAssigned = false;
        public ISmartCard SmartCard = null;

        public string ReaderName = "";
        public string ReaderSerialNo = "";
        /// <summary>
        /// Hex form of the card's answer-to-reset with no spaces, filled by DetectCard and sent as
        /// atr in each CompanyCard message.
        /// </summary>
        private string _atr = "";

        /// <summary>
        /// Current card thread. StartThread replaces it after cancelling the previous thread's
        /// token, without waiting for that thread, so an old thread can still be unwinding for a
        /// short time.
        /// </summary>
        private Thread? t_cardListener = null;
        /// <summary>
        /// Token source of the current card thread; cancelling it ends CardThread's loop and,
        /// through the same token, the company-session helper threads and the driver download
        /// polling.
        /// </summary>
        private CancellationTokenSource _cts = null;

        public event EventHandler<CARD_EVENT> CardChangeEvent;

        public string Atr
        {
            get { return _atr; }
        }

        /// <summary>
        /// Puts card data and assignment back to the no-card state and raises CLEAR_CARD_INFO;
        /// CardThread calls it at the start of each pass and both card flows call it when they end.
        /// </summary>
        private void ClearVariables()
        {
            CardClear();
            ParsedICC = "";
            Status = (int)CardState.CARD_NONE;
            IsAssigned = false;
            AssignedCompanyReference = "";
            AssignedCompanyName = "";
            NotifyChange(CARD_EVENT.CLEAR_CARD_INFO);
        }
        #endregion

        #region Contructors
        /// <summary>
        /// Reader name and serial are taken from the smart card once here. The card event handlers
        /// are attached before StartCardEvents, so an insertion reported straight away already
        /// reaches StartThread.
        /// </summary>
        public Reader(IConfig config, ISmartCard sc, IDatabaseConnectionManager _dcm, EventHandler<CARD_EVENT> cardChangeEvent)
        {
            this._config = config;
            this._dcm = _dcm;
            this.SmartCard = sc;
            this.CardChangeEvent = cardChangeEvent;
            this.ReaderName = sc.GetName();
            this.ReaderSerialNo = this.SmartCard.GetSerialNumber();
            this.SmartCard.OnCardInserted += StartThread;
            this.SmartCard.OnCardRemoved += Stop;
            this.SmartCard.StartCardEvents();
        }
        #endregion

        #region Tacho card helpers
        /// <summary>
        /// MF is zero and is also passed as the class byte of most APDUs in this file; DF_G1 and
        /// DF_G2 tag which application an EFlist entry is read from, and DF_G2 doubles as the
        /// record type of second-generation data in the download file.
        /// </summary>
        public const byte MF = 0x00;
        public const byte DF_G1 = 0x01;
        public const byte DF_G2 = 0x02;

        /// <summary>
        /// Formats bytes as upper-case hex pairs, each followed by a space; len 65535 stands for
        /// the whole array. Example: {0x3B, 0x02} gives "3B 02 ". A len beyond the array's end
        /// throws.
        /// </summary>
        private static string HexToString(byte[] ba, uint len = 65535)
        {
            if (len == 65535)
            {
                len = (uint)ba.Length;
            }
            StringBuilder hex = new StringBuilder((int)len * 2);
            for (int i = 0; i < len; i++)
                hex.AppendFormat("{0:X2} ", ba[i]);
            return hex.ToString();
        }
        #endregion

        #region Task for Reader Thread

        public string ErrorMessage = "";
        public string AssignedCompanyReference = "";
        public string AssignedCompanyName = "";

        /// <summary>
        /// Ends the card session and detaches from the card events, so later insertions no longer
        /// start a card thread.
        /// </summary>
        public void Remove()
        {
            Stop();
            Console.WriteLine("[READER-" + this.ReaderSerialNo + "] Remove reader " + this.ParsedICC + "!!!");
            this.SmartCard.StopCardEvents();
        }

        /// <summary>
        /// Tears the session down, waits one second and starts a fresh card thread directly,
        /// without waiting for an insertion event.
        /// </summary>
        public void Reconnect()
        {
            Console.WriteLine("[READER-" + this.ReaderSerialNo + "] Reconnect");
            this.Remove();
            Thread.Sleep(1000);
            this.StartThread();
        }

        /// <summary>
        /// Identifies the connected card and sets Card and Gen. Any exception after the ATR read,
        /// including a failed application select, leaves Card as CARD_TACHO_UNKNOWN, which
        /// CardThread then turns into CARD_UNKNOWN.
        /// </summary>
        private void DetectCard()
        {
            // Example: ATR bytes 3B 9F become "3B9F" once HexToString's spaces are removed.
            _atr = HexToString(this.SmartCard.GetAttribute(SCardAttrValue.ATR_STRING)).Replace(" ", "");
            // The card's protocol is kept for CardSendCmd, which compares it with the protocol
            // form of incoming job commands.
            this._cardProtocol = this.SmartCard.GetProtocol();

            this.Card = CardType.CARD_LOADING;
            try
            {
                // Reader version and vendor are only logged; a reader that can't report them must
                // not stop detection, hence the inner catch.
                try
                {
                    var version = this.SmartCard.GetAttribute(SCardAttrValue.VENDOR_IFD_VERSION);
                    var vendor = this.SmartCard.GetAttribute(SCardAttrValue.VENDOR_NAME);
                    Console.WriteLine("[READER-" + ReaderSerialNo + "] version=" + Reader.getStringASCII(version, 0, version.Length) + " name=" + Reader.getStringASCII(vendor, 0, vendor.Length));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                Console.WriteLine("[READER-" + ReaderSerialNo + "] " + this.ReaderName);
                // EF 0002 of the master file, read with 9 bytes before any application select;
                // bytes 1 to 8 become the extended serial number.
                var iccFile = TacoReadEF(this.SmartCard, 2, 9);
                for (int i = 0; i < 8; i++)
                {
                    this.ExtendedSerialNumber[i] = iccFile[i + 1];
                }
                // Example: serial bytes 0A 1B 2C 3D 4E 5F 60 71 give "0a1b2c3d4e5f6071". This
                // lower-case string is what database AssignedCards lists are matched against.
                this.ParsedICC = BitConverter.ToString(this.ExtendedSerialNumber).Replace("-", "").PadLeft(16, '0').ToLower();
                if (string.IsNullOrEmpty(this.ParsedICC))
                {
                    Card = CardType.CARD_BAD_INSERTED;
                    Console.WriteLine("[READER-" + ReaderSerialNo + "] Card ICC is empty or null");
                    return;
                }
                // Selects the first-generation tachograph application by name; any status but 9000
                // throws, and the outer catch turns that into CARD_TACHO_UNKNOWN.
                byte[] cmdSelectAPP = { 255, 84, 65, 67, 72, 79 };
                if (this.SmartCard.Transmit(Reader.MF, 0xA4, 0x04, 0x0C, 6, cmdSelectAPP).Status != 0x9000)
                {
                    throw new InvalidSCResponseException("Not a tachograph card");
                }
                // The first byte of EF 0501 in that application gives the type: 4 is a company
                // card, 1 a driver card, any other value an unknown tachograph card.
                var cardTypeFile = TacoReadEF(this.SmartCard, 0x0501, 1);
                if (cardTypeFile[0] == 4) //company card
                {
                    this.Card = CardType.CARD_TACHO_COMPANY;
                    Console.WriteLine("[READER-" + ReaderSerialNo + "] Company card detected");
                }
                else if (cardTypeFile[0] == 1) //driver card
                {
                    this.Card = CardType.CARD_TACHO_DRIVER;
                    Console.WriteLine("[READER-" + ReaderSerialNo + "] Driver card detected");
                }
                else //Unknown tachograph card type
                {
                    this.Card = CardType.CARD_TACHO_UNKNOWN;
                    Console.WriteLine("[READER-" + ReaderSerialNo + "] Unknown tachograph card type " + cardTypeFile[0].ToString());
                }
                // A second select by another name decides the generation: SW1 0x90 means the card
                // also carries the second-generation application, which then stays selected for
                // the reads that follow.
                byte[] cmdSelectMF = { 255, 83, 77, 82, 68, 84 };
                if (this.SmartCard.Transmit(Reader.MF, 0xA4, 0x04, 0x0C, 6, cmdSelectMF).SW1 != 0x90)
                {
                    this.Gen = CardGen.G1;
                    Console.WriteLine("[READER-" + ReaderSerialNo + "] G1 card detected");
                }
                else
                {
                    this.Gen = CardGen.G2;
                    Console.WriteLine("[READER-" + ReaderSerialNo + "] G2 card detected");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[READER-" + ReaderSerialNo + "] Not a tachograph card " + ex.Message + ex.StackTrace);
                this.Card = CardType.CARD_TACHO_UNKNOWN;
            }
        }

        private void CardBadInserted()
        {
            Card = CardType.CARD_BAD_INSERTED;
            NotifyChange(CARD_EVENT.CLEAR_CARD_INFO);
        }

        /// <summary>
        /// Body of the per-insertion thread; data is the CancellationToken from StartThread. Each
        /// outer pass clears state, connects, detects and runs the card flow, then unpowers the
        /// card. An exception inside a flow is logged and the next pass starts with a fresh
        /// connect; an IOException ends the thread.
        /// </summary>
        private void CardThread(object? data)
        {
            CancellationToken ct = (CancellationToken)(data);
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    this.ClearVariables();
                    Card = CardType.CARD_LOADING;
                    // Connect is tried with exclusive sharing and T=1, one second apart. reconnect
                    // starts at 5 and is tested before it is decremented, so the seventh failure
                    // in a row calls Stop, which cancels this token and ends the loop, and the
                    // slot is marked CARD_BAD_INSERTED.
                    int reconnect = 5;
                    while (!SmartCard.Connect(SHARE.Exclusive, PROTOCOL.T1) && !ct.IsCancellationRequested)
                    {
                        if (reconnect-- < 0)
                        {
                            Console.WriteLine("[READER-" + ReaderSerialNo + "] " + ReaderName + " ERROR COUNT EXCEEDED, KILLING THREADS");
                            this.Stop();
                            CardBadInserted();
                        }
                        ct.WaitHandle.WaitOne(1000);
                    }
                    // Cancelled while connecting: continue goes back to the loop condition, which
                    // then ends the thread.
                    if (ct.IsCancellationRequested)
                    {
                        continue;
                    }
                    try
                    {
                        this.DetectCard();
                        // The driver and company flows block until cancellation; for badly
                        // inserted or unknown cards the thread reports once and idles in 500 ms
                        // waits, keeping the card connected until removal.
                        switch (this.Card)
                        {
                            case CardType.CARD_TACHO_DRIVER:
                                DriverCardProcess(ct);
                                break;
                            case CardType.CARD_TACHO_COMPANY:
                                CompanyCardProcess(ct);
                                break;
                            case CardType.CARD_BAD_INSERTED:
                                NotifyChange(CARD_EVENT.READ_CARD_INFO);
                                while (!ct.IsCancellationRequested)
                                { ct.WaitHandle.WaitOne(500); }
                                break;
                            default:
                                Card = CardType.CARD_UNKNOWN;
                                NotifyChange(CARD_EVENT.READ_CARD_INFO);
                                while (!ct.IsCancellationRequested)
                                { ct.WaitHandle.WaitOne(500); }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[READER-{ReaderSerialNo}] Card disconnect {ex.Message} {ex.StackTrace}");
                    }
                    finally
                    {
                        Console.WriteLine($"[READER-{ReaderSerialNo}] Card disconnect");
                        // Unpowering in finally releases the exclusive connection for the next
                        // pass or insertion, however the flow ended.
                        SmartCard.Disconnect(DISCONNECT.Unpower);
                    }
                }
                catch (PCSCException ex)
                {
                    Console.WriteLine("[READER-" + ReaderSerialNo + "] PCSC error " + ex.Message + ex.StackTrace);
                }
                catch (IOException)
                {
                    Console.WriteLine("[READER-" + ReaderSerialNo + "] CardThread XX Terminated ");
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[READER-" + ReaderSerialNo + "] Nooooooooo!!!! " + ex);
                }
            }

        }

        /// <summary>
        /// Handler for card removal, also called after repeated connect failures. It cancels the
        /// running thread's token without waiting; the thread's own flow sends the coordinator
        /// disconnect and calls ClearVariables as it unwinds. CLEAR_CARD_INFO is raised even if
        /// cancelling throws.
        /// </summary>
        public void Stop()
        {
            // Card is set to CARD_NONE at once, so readers of the public field see the removal
            // before the thread has finished.
            if(Card != CardType.CARD_NONE)
            {
                Card = CardType.CARD_NONE;
                Console.WriteLine("[READER-" + ReaderSerialNo + "] Card removed >>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
            }
            try
            {
                if (t_cardListener != null)
                {
                    _cts?.Cancel();
                    t_cardListener = null;
                }
                t_cardListener = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[READER-" + ReaderSerialNo + "] Stop error: " + ex);
            }
            finally
            {
                NotifyChange(CARD_EVENT.CLEAR_CARD_INFO);
            }
        }

        /// <summary>
        /// Handler for card insertion. A recorded thread gets its token cancelled first; the new
        /// thread gets a new token source, so a later Stop cancels only the newest session.
        /// IsBackground lets the process exit without waiting for the thread.
        /// </summary>
        private void StartThread()
        {
            Console.WriteLine("[READER-" + ReaderSerialNo + "] Card inserted  <<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
            if (t_cardListener != null)
            {
                Console.WriteLine("[READER-" + ReaderSerialNo + "] Killing current thread");
                _cts?.Cancel();
            }
            t_cardListener = new Thread(this.CardThread);
            t_cardListener.IsBackground = true;
            _cts = new CancellationTokenSource();
            t_cardListener.Start(_cts.Token);
        }
        #endregion

        #region Utils
        /// <summary>
        /// "driver" gives DRIVER_CARD_ plus the card number; any other value gives COMPANYCARD_
        /// plus the number. The result prefixes log lines.
        /// </summary>
        private string CardId(string type)
        {
            if (type == "driver")
            {
                return "DRIVER_CARD_" + CardNumber;
            }
            return "COMPANYCARD_" + CardNumber;
        }

        /// <summary>
        /// Zeroes identity, dates, progress and in-use fields; Gen, _expirationDate, _validFromDate
        /// and DatabaseUsingCompanyCard are not reset here.
        /// </summary>
        private void CardClear()
        {
            CardExpiration = 0;
            CardNumber = "";
            CardHolder = "";
            CardCompanyAddress = "";
            CardAutority = "";
            CardValidity = 0;
            CardNation = "";
            CardIssueDate = 0;
            CardExtendedInfo = false;
            CompanyCardInUse = false;
            LastDownload = 0;
            LastDownloadSystem = 0;
            Completion = 0;
            AssignedDatabases = "";
        }

        /// <summary>
        /// Returns a new array holding first followed by second; ProcessJob uses it to put its
        /// two-byte header in front of the card answer.
        /// </summary>
        private static byte[] Combine(byte[] first, byte[] second)
        {
            byte[] result = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
            return result;
        }
        #endregion

        /// <summary>
        /// Each name in databases toggles that database: one already in _connections is removed,
        /// one not yet there is added from _dcm. Example: with A assigned, the call with {A, B}
        /// leaves only B, provided _dcm holds B. Names found nowhere are ignored. For a company
        /// card, usable databases get DISCONNECT or CONNECT as they are removed or added.
        /// </summary>
        public void ChangeAssignations(string[] databases)
        {
            lock (_connectionsLock)
            {
                foreach (var database in databases)
                {
                    // FindIndex returns the first connection whose database has this name, or -1.
                    int index = _connections.FindIndex(connection => connection.CurrentDatabase.Name == database);
                    if (index >= 0)
                    {
                        if (Card == CardType.CARD_TACHO_COMPANY)
                        {
                            // DISCONNECT carries only atr and icc.
                            var disconnect = new ValueTuple<string, object, KeyValuePair<string, CompanyCard>>("SEND_CARDS_INFO", _config.StateInformation,
                                new KeyValuePair<string, CompanyCard>("DISCONNECT", new CompanyCard
                                {
                                    atr = _atr,
                                    icc = ParsedICC,
                                }));
                            // A database that IsConnectionOk rejects is dropped without a message.
                            if (IsConnectionOk(_connections[index]))
                            {
                                Console.WriteLine($"[{CardId("company")}_{_connections[index].CurrentDatabase.Name}] Enqueued Disconnect to coordinator");
                                _config.EnqueueMessage(disconnect, _connections[index].CurrentDatabase.Name);
                            }
                        }
                        _connections.RemoveAt(index);
                    }
                    else
                    {
                        // Looks the name up among all connections the manager holds; the first
                        // match is used.
                        var newConnection = Array.Find(_dcm.DatabasesConnections.Values.ToArray(), dbConnection => dbConnection.CurrentDatabase.Name == database);
                        if (newConnection != null)
                        {
                            _connections.Add(newConnection);
                            if (Card == CardType.CARD_TACHO_COMPANY)
                            {
                                // G2 cards send their full identity here; G1 cards send only atr,
                                // source and icc, even once FetchG1CardInformationTask has filled
                                // in the identity.
                                var connect = new ValueTuple<string, object, KeyValuePair<string, CompanyCard>>("SEND_CARDS_INFO", _config.StateInformation,
                                    new KeyValuePair<string, CompanyCard>("CONNECT", Gen == CardGen.G2 ? new CompanyCard
                                    {
                                        atr = _atr,
                                        icc = ParsedICC,
                                        address = CardCompanyAddress,
                                        cardAuthority = CardAutority,
                                        cardNumber = CardNumber,
                                        source = _source,
                                        companyName = CardHolder,
                                        expiry = this._expirationDate.ToString("o", CultureInfo.InvariantCulture),
                                        validity = this._validFromDate.ToString("o", CultureInfo.InvariantCulture),
                                    } :
                                    new CompanyCard
                                    {
                                        atr = _atr,
                                        source = _source,
                                        icc = ParsedICC,
                                    }));
                                if (IsConnectionOk(newConnection))
                                {
                                    try
                                    {
                                        Console.WriteLine("[" + CardId("company") + "_" + newConnection.CurrentDatabase.Name + "] Enqueued Connect to coordinator");
                                        _config.EnqueueMessage(connect, newConnection.CurrentDatabase.Name);
                                        // When a database already holds the card, the newly added
                                        // one gets CHANGE with status InUse right after CONNECT,
                                        // matching what the others got in ProcessJob.
                                        if (CompanyCardInUse)
                                        {
                                            var busy = new ValueTuple<string, object, KeyValuePair<string, CompanyCard>>("SEND_CARDS_INFO", _config.StateInformation,
                                                new KeyValuePair<string, CompanyCard>("CHANGE", new CompanyCard
                                                {
                                                    atr = _atr,
                                                    icc = ParsedICC,
                                                    source = _source,
                                                    status = TachographCompanyCardStatus.InUse.ToString()
                                                }));
                                            Console.WriteLine($"[{CardId("company")}_{newConnection.CurrentDatabase.Name}] Enqueued Change (Busy) to coordinator({TachographCompanyCardStatus.InUse})");
                                            _config.EnqueueMessage(busy, newConnection.CurrentDatabase.Name);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("[" + CardId("company") + "_" + newConnection.CurrentDatabase.Name + "] FAILED Sending Connect to coordinator " + ex.Message + ex.StackTrace);
                                    }
                                }
                            }
                        }
                    }
                }
                // AssignedDatabases becomes the comma-joined names in list order, e.g. "A,B"; an
                // empty list gives "", which both card flows treat as no assignment.
                var names = new string[_connections.Count];
                for (int i = 0; i < _connections.Count; i++)
                {
                    names[i] = _connections[i].CurrentDatabase.Name;
                }
                AssignedDatabases = string.Join(',', names);
            }
            // The event is raised after the lock is released. For a driver card the two flags make
            // DriverCardProcess's loop cancel a running download and restart it with the new list,
            // or start a download if none is running.
            NotifyChange(CARD_EVENT.CARD_ASSIGNATION_CHANGED);
            if (Card == CardType.CARD_TACHO_DRIVER)
            {
                _driverAssignationChanged = true;
                Download = true;
            }
        }

        /// <summary>
        /// Eight bytes from EF 0002, filled by DetectCard; it is also the key passed to GetCard for
        /// G1 identity lookups.
        /// </summary>
        public byte[] ExtendedSerialNumber = new byte[8];

        /// <summary>
        /// _cardProtocol is what the local card is connected with; _dtcoProtocol is inferred by
        /// CardSendCmd from the length of incoming authentication commands. When they differ
        /// CardSendCmd rewrites commands and answers between the two forms.
        /// </summary>
        private PROTOCOL _cardProtocol = PROTOCOL.T1;
        private PROTOCOL _dtcoProtocol = PROTOCOL.T0;

        /// <summary>
        /// Room for one T=1 answer of up to 256 data bytes plus two status bytes, kept between a
        /// converted authentication command and the GET RESPONSE that collects it; _t0T1Len is how
        /// many of those bytes are valid.
        /// </summary>
        private byte[] _t0T1Buffer = new byte[258];
        private uint _t0T1Len = 0;

        // Card
        public CardType Card = CardType.CARD_NONE;
        public CardGen Gen = CardGen.G1;
        /// <summary>
        /// Validity window as DateTime, set from the card for G2 (UTC) or from the server record
        /// for G1; both start as the construction time.
        /// </summary>
        private DateTime _expirationDate = DateTime.Now;
        private DateTime _validFromDate = DateTime.Now;
        public string ParsedICC = "";
        public string CardNumber = "";
        public string CardHolder = "";
        public string CardCompanyAddress = "";
        public string CardAutority = "";
        public string CardNation = "";
        /// <summary>
        /// Database whose job claimed the card; cleared together with CompanyCardInUse when the
        /// card is released.
        /// </summary>
        public string DatabaseUsingCompanyCard = "";
        /// <summary>
        /// CardExpiration, CardValidity and CardIssueDate hold second counts since 1970, as read
        /// from the card or converted from the server record.
        /// </summary>
        public uint CardExpiration = 0;
        public uint CardValidity = 0;
        public uint CardIssueDate = 0;
        public bool CardExtendedInfo = false;
        public bool CompanyCardInUse = false;
        /// <summary>
        /// Parser.time() of the last accepted job; CheckCardUsageTimeoutTask adds
        /// CardWaitChangeToAvailable to it to decide when a busy card is released.
        /// </summary>
        private uint _lastJobRequest = 0;
        public string AssignedDatabases = "";
        /// <summary>
        /// Names this host in CompanyCard messages as user@machine.
        /// </summary>
        private readonly string _source = Environment.UserName + "@" + Environment.MachineName;

        public uint LastDownload = 0;
        public uint LastDownloadSystem = 0;
        /// <summary>
        /// Driver download progress in percent, 0 to 100.
        /// </summary>
        public int Completion = 0;
        /// <summary>
        /// Request flag polled by DriverCardProcess; set there at start and by ChangeAssignations,
        /// cleared after each download attempt.
        /// </summary>
        public bool Download = false;
        private bool _driverAssignationChanged = false;

        /// <summary>
        /// Database connections this card serves; each card flow starts with a fresh list.
        /// </summary>
        private List<DatabaseConnection> _connections = new List<DatabaseConnection>();
        private readonly object _connectionsLock = new object();
        /// <summary>
        /// One handle per company-session helper thread: index 0 for SendUpdateToCoordinatorTask, 1
        /// for CheckCardUsageTimeoutTask, 2 for FetchG1CardInformationTask. Each thread sets its
        /// handle on exit, and CompanyCardProcess waits for all three before sending DISCONNECT.
        /// </summary>
        private readonly WaitHandle[] _waitHandles = {
            new ManualResetEvent(false),
            new ManualResetEvent(false),
            new ManualResetEvent(false)
        };
        /// <summary>
        /// Values: CARD_INVALID 0, CARD_NONE 1 up to CARD_TACHO_UNKNOWN 5; NO_READER is pinned at
        /// 7, so no member has 6, and CARD_BAD_INSERTED and CARD_LOADING follow as 8 and 9.
        /// </summary>
        public enum CardType
        {
            CARD_INVALID = 0,
            CARD_NONE,
            CARD_UNKNOWN,
            CARD_TACHO_DRIVER,
            CARD_TACHO_COMPANY,
            CARD_TACHO_UNKNOWN,
            NO_READER = 7,
            CARD_BAD_INSERTED,
            CARD_LOADING,
        }

        public enum CardGen
        {
            G1 = 1,
            G2 = 2
        };

        /// <summary>
        /// Sends an APDU from a remote job to the card, converting between the T=0 and T=1 command
        /// forms when the job side and the card differ. answer receives the response; lenMax goes
        /// in as the buffer size and comes back as the response length. The result is that of the
        /// last transmit made.
        /// </summary>
        public bool CardSendCmd(string card, byte[] command, uint len, byte[] answer, ref uint lenMax)
        {
            // Commands
            if (command[0] == Reader.MF)
            {
                // For instructions 0x88 and 0x86 the command length shows the job side's form:
                // header, Lc and data is the T=0 form, one extra trailing Le byte the T=1 form.
                // Example: Lc 0x10 gives lengthShouldBe 21; a 22-byte command sets T1, a 21-byte
                // one sets T0, any other length keeps the previous setting.
                if (command[1] == 0x88 || command[1] == 0x86)
                {
                    var lengthShouldBe = command[4] + 5;                 
                    
                    if (len == (lengthShouldBe + 1))
                    {
                        this._dtcoProtocol = PROTOCOL.T1;
                    }
                    if (len == lengthShouldBe)
                    {
                        this._dtcoProtocol = PROTOCOL.T0;
                    }
                }
            }
            
            // Conversion applies only to class 0x0C (secure messaging) and the two authentication
            // instructions; every other command takes the else branch.
            if ((command[0] == 0x0C) || (command[0] == 0x00 && command[1] == 0x88) || (command[0] == 0x00 && command[1] == 0x86))
            {
            // Both sides use the same protocol, so the command goes to the card unchanged.
            if (_cardProtocol == _dtcoProtocol)
            {
                Console.WriteLine("["+card+"][APDU] No diff transmit cmd " + HexToString(command));
                return SmartCard.Transmit(command, len, answer, ref lenMax);
            }
            else if ((_dtcoProtocol == PROTOCOL.T0) && (_cardProtocol == PROTOCOL.T1))
            {
                Console.WriteLine("["+card+"[APDU] Modified T0 to T1 transmit cmd " + HexToString(command));
                // T=0 job side and T=1 card: an Le byte is appended, 0x00 in general and 0x80 (128
                // bytes) for instruction 0x88, and the card's full answer is parked for the GET
                // RESPONSE that follows.
                byte T_Le = 0x00;

                // Array.Resize assigns a new array of len+1 bytes to the local parameter; the
                // caller's array is left as it was.
                Array.Resize(ref command, (int)len + 1);

                command[len] = T_Le;

                if (command[1] == 0x88)
                {
                    command[len] = 0x80;
                }
                len++;

                this._t0T1Len = (uint)this._t0T1Buffer.Length;

                if (!SmartCard.Transmit(command, len, answer, ref lenMax))
                {
                    return false;
                }

                // A two-byte answer holds only status words and is returned as it is, with nothing
                // parked.
                if (lenMax == 2)
                {
                    return true;
                }

                // The full T=1 answer is kept and replaced by a T=0 style "61 xx". The coordinator
                // then sends GET RESPONSE, which is served from this buffer. xx is the stored
                // length minus the two status bytes, so a stored 130-byte answer becomes 61 80, and
                // a stored 258-byte answer becomes 61 00, which stands for 256.
                Array.Copy(answer, 0, this._t0T1Buffer, 0, lenMax);
                this._t0T1Len = lenMax;

                answer[0] = 0x61;
                answer[1] = (byte)(this._t0T1Len - 2);
                lenMax = 2;

                Console.WriteLine("["+card+"][APDU] Modified T0 to T1 response " + HexToString(answer, lenMax));

                return true;
            }
            else if (this._dtcoProtocol == PROTOCOL.T1 && _cardProtocol == PROTOCOL.T0)
            {
                Console.WriteLine("["+card+"][APDU] Modified T1->T0 transmit cmd " + HexToString(command, len - 1));
                if (!SmartCard.Transmit(command, len - 1, answer, ref lenMax))
                {
                    return false;
                }
                Console.WriteLine("["+card+"][APDU] Modified T1->T0 response " + HexToString(answer, lenMax));
                if (lenMax != 2)
                {
                    return true;
                }
                byte[] cmd = { 0x00, 0xC0, 0x00, 0x00, answer[1] };
                // lenMax is reset to 255 as the buffer size for the GET RESPONSE answer.
                lenMax = 0xFF;
                Console.WriteLine("["+card+"][APDU] Modified T1->T0 Get response " + HexToString(cmd));
                var res = SmartCard.Transmit(cmd, (uint)cmd.Length, answer, ref lenMax);
                Console.WriteLine("["+card+"][APDU] Modified T1->T0 Get response " + HexToString(answer, lenMax));
                return res;
            }
            }
            else
            {
                // A GET RESPONSE while the card uses T=1 is not sent to the card: the answer
                // parked by the T=0 to T=1 branch is copied out, with _t0T1Len as its length.
                if (command[0] == 0x00 && command[1] == 0xC0 && _cardProtocol == PROTOCOL.T1)
                {
                    Console.WriteLine("["+card+"[APDU] Not transmited " + HexToString(command));
                    Array.Copy(this._t0T1Buffer, 0, answer, 0, this._t0T1Len);
                    lenMax = this._t0T1Len;
                    Console.WriteLine("["+card+"][APDU] Returning stored response " + HexToString(answer, lenMax));
                    return true;
                }
                Console.WriteLine("["+card+"][APDU] Normal transmit cmd " + HexToString(command));
                return SmartCard.Transmit(command, len, answer, ref lenMax);
            }

            // Reached when the class and instruction matched but the protocol pair is neither
            // equal nor one of the two handled mixes; the caller then gets true with an empty
            // answer.
            lenMax = 0;
            return true;
        }

        /// <summary>
        /// Runs one remote job against the company card for database dbc and queues the answer as
        /// REPLY_TO_JOB. job.Data is base64: byte 0 is echoed back in the reply and a value of 1
        /// also resets the card first, byte 1 is skipped, and the rest is the APDU. Returns false
        /// only when an exception is caught; a job refused for card validity returns true with no
        /// reply.
        /// </summary>
        public bool ProcessJob(Job job, DatabaseConnection dbc)
        {
            try
            {
                    Console.WriteLine($"[{CardId("company")}_{dbc.CurrentDatabase.Name}] Processing job {job.Id}");
                    // Dates are checked only where known: for G2 cards, and for G1 cards once the
                    // holder name came from the server.
                    if (Gen != CardGen.G1 || CardHolder != "")
                    {
                        // The job is refused if the card has expired, expires within a day rounded
                        // up, or is not yet valid. Example: 10 hours left gives TotalDays 0.42,
                        // ceiling 1, refused; 30 hours left gives 1.25, ceiling 2, accepted.
                        if (_expirationDate.CompareTo(DateTime.Now) <= 0 ||
                            Convert.ToInt32(Math.Ceiling((_expirationDate - DateTime.Now).TotalDays)) == 1 || _validFromDate.CompareTo(DateTime.Now) > 0)
                        {
                            Console.WriteLine($"[{CardId("company")}_{dbc.CurrentDatabase.Name}] Company card is invalid, ignoring job {job.Id}");
                            Console.WriteLine($"[{CardId("company")}_{dbc.CurrentDatabase.Name}] Debug Company Card Processing a Job: {Newtonsoft.Json.JsonConvert.SerializeObject(this)}");
                            return true;
                        }
                    }
                    _lastJobRequest = Parser.time();

                    // The first job claims the card: its database is recorded and each other
                    // database in _connections gets CHANGE InUse. Later jobs only refresh
                    // _lastJobRequest, whichever database sends them.
                    if (!CompanyCardInUse)
                    {
                        DatabaseUsingCompanyCard = dbc.CurrentDatabase.Name;
                        CompanyCardInUse = true;
                        var status = new ValueTuple<string, object, KeyValuePair<string, CompanyCard>>("SEND_CARDS_INFO", _config.StateInformation,
                            new KeyValuePair<string, CompanyCard>("CHANGE", new CompanyCard
                            {
                                atr = _atr,
                                icc = ParsedICC,
                                source = _source,
                                status = TachographCompanyCardStatus.InUse.ToString()
                            }));
                        lock (_connectionsLock)
                        {
                            foreach (DatabaseConnection dbcToAlert in _connections.Where(dbcToAlert => { return DatabaseUsingCompanyCard != dbcToAlert.CurrentDatabase.Name; }))
                            { 
                                Console.WriteLine($"[{CardId("company")}_{dbcToAlert.CurrentDatabase.Name}] Sending Change (Busy) to coordinator({TachographCompanyCardStatus.InUse.ToString()})");
                                _config.EnqueueMessage(status, dbcToAlert.CurrentDatabase.Name);
                            }
                        }
                    }
                    byte[] receiveBuffer = new byte[1024];
                    // receiveLen starts as the buffer size and CardSendCmd sets it to the answer
                    // length.
                    uint receiveLen = (uint)receiveBuffer.Length;
                    var cmd = Convert.FromBase64String(job.Data);
                    // Byte 0 equal to 1 resets the card, unpowering it and reconnecting with
                    // exclusive access over T=1, before the command is sent.
                    if (cmd[0] == 1)
                    {
                        SmartCard.Reconnect(SHARE.Exclusive, PROTOCOL.T1, DISCONNECT.Unpower);
                    }
                    // Example: job bytes 01 00 00 84 00 00 08 reset the card and send the
                    // five-byte APDU 00 84 00 00 08.
                    var sendCmd = new byte[cmd.Length - 2];
                    for (int i = 2; i < cmd.Length; i++)
                    {
                        sendCmd[i - 2] = cmd[i];
                    }
                    CardSendCmd($"{CardId("company")}_{dbc.CurrentDatabase.Name}", sendCmd, (uint)sendCmd.Length, receiveBuffer, ref receiveLen);
                    var receiveData = new byte[receiveLen];
                    for (int i = 0; i < receiveLen; i++)
                    {
                        receiveData[i] = receiveBuffer[i];
                    }
                    // Reply layout: job byte 0, then 0x92, then the receiveLen answer bytes, e.g.
                    // 01 92 followed by the card's answer.
                    var combined = Combine(new byte[]{ cmd[0], 0x92 }, receiveData);
                    _config.EnqueueMessage(new ValueTuple<string, object, KeyValuePair<string, string>>("REPLY_TO_JOB", _config.StateInformation, new KeyValuePair<string, string>(job.Id, Convert.ToBase64String(combined))), dbc.CurrentDatabase.Name);
                    Console.WriteLine($"[{CardId("company")}_{dbc.CurrentDatabase.Name}] EnQueued job {job.Id} with {Convert.ToBase64String(combined)} - {Convert.ToHexString(combined)}");

                    // An answer starting with 0x81 of one of these lengths (0x00A6 is 166) ends an
                    // authentication, so the card is released to the other databases at once
                    // instead of after the usage timeout.
                    if (receiveData[0] == 0x81 && (
                    receiveLen == 150 || //authentication answer
                    receiveLen == 154 || //authentication answer with cryptogram
                    receiveLen == 158 || //authentication answer new G2 signature
                    receiveLen == 162 || //authentication answer with cryptogram new G2 signature
                    receiveLen == 0x00A6 //authentication answer G2 certificate SA chain
                    )) //end of authentication
                    {
                        ReleaseBusyCardEndOfAuth(dbc);
                    }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{CardId("company")}_{dbc.CurrentDatabase.Name}] Exception while processing job {job.Id}: {ex.Message} {ex.StackTrace}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends CHANGE Available to each usable database other than the one that held the card,
        /// then clears the in-use state. The message carries full identity for G2 and only atr, icc
        /// and source for G1.
        /// </summary>
        private void ReleaseBusyCardEndOfAuth(DatabaseConnection dbc)
        { 
            Console.WriteLine($"[{CardId("company")}_{dbc.CurrentDatabase.Name}] Last Message of Auth ");
            CompanyCard companyCard;
            companyCard = Gen == CardGen.G2 ? new CompanyCard
            {
                atr = _atr,
                icc = ParsedICC,
                address = CardCompanyAddress,
                cardAuthority = CardAutority,
                cardNumber = CardNumber,
                companyName = CardHolder,
                source = _source,
                expiry = this._expirationDate.ToString("o", CultureInfo.InvariantCulture),
                validity = this._validFromDate.ToString("o", CultureInfo.InvariantCulture),
                status = TachographCompanyCardStatus.Available.ToString(),
            } :
            new CompanyCard
            {
                atr = _atr,
                icc = ParsedICC,
                source = _source,
                status = TachographCompanyCardStatus.Available.ToString(),
            };

            var status = new ValueTuple<string, object, KeyValuePair<string, CompanyCard>>("SEND_CARDS_INFO", _config.StateInformation,
                new KeyValuePair<string, CompanyCard>("CHANGE", companyCard));

            lock (_connectionsLock)
            {
                // A connection counts only if the manager still holds its key and IsConnectionOk
                // accepts it; the holder is left out.
                foreach(DatabaseConnection dbcToAlert in _connections.Where(dbc2 => _dcm.DatabasesConnections.ContainsKey(dbc2.Key) && IsConnectionOk(dbc2)).Where(dbc2 => { return DatabaseUsingCompanyCard != dbc2.CurrentDatabase.Name; }))
                {
                    Console.WriteLine($"{CardId("company")}_{dbcToAlert.CurrentDatabase.Name}] Enqueued Change (Available by release) to coordinator({TachographCompanyCardStatus.Available.ToString()})");
                    _config.EnqueueMessage(status, dbcToAlert.CurrentDatabase.Name);
                }
            }

            CompanyCardInUse = false;
            DatabaseUsingCompanyCard = "";
        }

        /// <summary>
        /// Reads identification EF 0520 from the selected application, for G2 cards only; G1
        /// identity comes from the server instead. Layout used: nation byte at 0, card number at 1
        /// to 16, authority at 17, 4-byte big-endian second counts at 53, 57 and 61 for issue,
        /// validity start and expiry, company name at 65 and address at 101; text fields are 36
        /// bytes with a code-page first byte. Failures are only logged.
        /// </summary>
        private void CompanyCardReadInfo()
        {
            try
            {
                if (Gen == CardGen.G2)
                {
                    var file20c = TacoReadEF(SmartCard, 0x0520, 139);
                    // The nation byte is looked up as two hex digits, e.g. 0x11 becomes "11".
                    CardNation = CardHelper.GetCardNation(BitConverter.ToString(new byte[] { file20c[0] }));
                    CardNumber = getStringASCII(file20c, 1, 16).TrimEnd();
                    CardAutority = getStringISO(file20c, 17, 36).TrimEnd();
                    CardIssueDate = (uint)tacoGetInt32(file20c, 53);
                    CardValidity = (uint)tacoGetInt32(file20c, 57);
                    CardExpiration = (uint)tacoGetInt32(file20c, 61);
                    CardHolder = getStringISO(file20c, 65, 36).TrimEnd();
                    CardCompanyAddress = getStringISO(file20c, 101, 36).TrimEnd();
                    CardExtendedInfo = true;

                    // Second counts since 1970 in UTC, e.g. 86400 gives one day after that start.
                    _expirationDate = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc).AddSeconds(CardExpiration);
                    _validFromDate = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc).AddSeconds(CardValidity);

                    Console.WriteLine($"[{CardId("company")}] Reader = '{ReaderName}' Identification CompanyName = '{CardHolder}' CardNumber = '{CardNumber}' CompanyAddress = '{CardCompanyAddress}' Authority = '{CardAutority}' Validity = {CardValidity} Expiry = {CardExpiration}");                    
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{CardId("company")}] Failed to read card information {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Usable means the database is connected, with or without warnings, and has the
        /// card-management role; the card messages in this class go only to usable databases, apart
        /// from the CHANGE InUse sent from ProcessJob.
        /// </summary>
        private bool IsConnectionOk(DatabaseConnection dc)
        {
            return (dc.CurrentDatabase.Status == DATABASE_STATUS.connected || dc.CurrentDatabase.Status == DATABASE_STATUS.connectedWithWarnings)
                && dc.CurrentDatabase.IsManageCardsRolePresent;
        }

        /// <summary>
        /// Helper thread of a company session: every IntervalCardUpdate seconds it queues UPDATE to
        /// each usable database. Only atr, icc and source are sent while a G1 card has no holder
        /// name; otherwise the full identity with dates goes out. When the token is cancelled the
        /// wait returns early, the loop ends and handle 0 is set.
        /// </summary>
        private void SendUpdateToCoordinatorTask(object? state)
        {
            var ct = (CancellationToken)state;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    foreach (var dbc in _connections)
                    {
                        if (!_dcm.DatabasesConnections.ContainsKey(dbc.Key) || !IsConnectionOk(dbc))
                        {
                            Console.WriteLine($"[{CardId("company")}_{dbc.CurrentDatabase.Name}] SendUpdateToCoordinatorTask - skipped: {Newtonsoft.Json.JsonConvert.SerializeObject(dbc.CurrentDatabase)}");
                            continue;
                        }
                        var update = new ValueTuple<string, object, KeyValuePair<string, CompanyCard>>("SEND_CARDS_INFO", _config.StateInformation,
                            new KeyValuePair<string, CompanyCard>("UPDATE", Gen == CardGen.G1 && CardHolder == "" ? new CompanyCard
                            {
                                atr = _atr,
                                icc = ParsedICC,
                                source = _source
                            } : new CompanyCard
                            {
                                atr = _atr,
                                icc = ParsedICC,
                                address = CardCompanyAddress,
                                cardAuthority = CardAutority,
                                cardNumber = CardNumber,
                                source = _source,
                                companyName = CardHolder,
                                expiry = this._expirationDate.ToString("o", CultureInfo.InvariantCulture),
                                validity = this._validFromDate.ToString("o", CultureInfo.InvariantCulture),
                            }));
                        _config.EnqueueMessage(update, dbc.CurrentDatabase.Name);
                        Console.WriteLine($"[{CardId("company")}_{dbc.CurrentDatabase.Name}] Enqueued Update to coordinator");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[{CardId("company")}] FAILED Sending Update to coordinator {ex.Message}{ex.StackTrace}");
                } finally
                {
                    // Waiting on the token's handle both paces the loop and lets cancellation cut
                    // the pause short.
                    ct.WaitHandle.WaitOne(_config.IntervalCardUpdate * 1000);
                }                
            }
            ((ManualResetEvent)_waitHandles[0]).Set();
        }

        /// <summary>
        /// Releases a card left in use: when the holding database is usable and more than
        /// CardWaitChangeToAvailable has passed since _lastJobRequest, the other usable databases
        /// get CHANGE Available and the in-use state is cleared. Example: last job at 1000 with a
        /// wait of 30 releases the card once Parser.time() passes 1030. Sets handle 1 on exit.
        /// </summary>
        private void CheckCardUsageTimeoutTask(object? state)
        {
            var ct = (CancellationToken)state;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    lock (_connectionsLock)
                    {
                        foreach (var dbc in _connections)
                        {
                            if (!_dcm.DatabasesConnections.ContainsKey(dbc.Key) || !IsConnectionOk(dbc))
                            {                                
                                continue;
                            }

                            if (CompanyCardInUse && DatabaseUsingCompanyCard == dbc.CurrentDatabase.Name && (_lastJobRequest + _config.CardWaitChangeToAvailable) < Parser.time())
                            {
                                var update = new ValueTuple<string, object, KeyValuePair<string, CompanyCard>>("SEND_CARDS_INFO", _config.StateInformation,
                                    new KeyValuePair<string, CompanyCard>("CHANGE", Gen == CardGen.G2 ? new CompanyCard
                                    {
                                        atr = _atr,
                                        icc = ParsedICC,
                                        address = CardCompanyAddress,
                                        cardAuthority = CardAutority,
                                        cardNumber = CardNumber,
                                        companyName = CardHolder,
                                        source = _source,
                                        expiry = this._expirationDate.ToString("o", CultureInfo.InvariantCulture),
                                        validity = this._validFromDate.ToString("o", CultureInfo.InvariantCulture),
                                        status = TachographCompanyCardStatus.Available.ToString(),
                                    } :
                                    new CompanyCard
                                    {
                                        atr = _atr,
                                        icc = ParsedICC,
                                        source = _source,
                                        status = TachographCompanyCardStatus.Available.ToString(),
                                    }));
                                foreach (DatabaseConnection dbcToAlert in _connections.Where(dbc2 => _dcm.DatabasesConnections.ContainsKey(dbc2.Key) && IsConnectionOk(dbc2)).Where(dbc2 => { return DatabaseUsingCompanyCard != dbc2.CurrentDatabase.Name; }))
                                {
                                    Console.WriteLine($"{CardId("company")}_{dbcToAlert.CurrentDatabase.Name}] Enqueued Change (Available by release timeout) to coordinator({TachographCompanyCardStatus.Available.ToString()})");
                                    _config.EnqueueMessage(update, dbcToAlert.CurrentDatabase.Name);
                                }
                                CompanyCardInUse = false;
                                DatabaseUsingCompanyCard = "";
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("["+CardId("company")+"] FAILED to CheckCardUsageTimeoutTask" + ex.Message + ex.StackTrace);
                }
                finally
                {
                    // Polls every IntervalCardInUse seconds while the card is busy and every
                    // IntervalCardIdle seconds otherwise.
                    if (CompanyCardInUse)
                    {
						ct.WaitHandle.WaitOne(_config.IntervalCardInUse * 1000);
					}
	                else
	                {
		                ct.WaitHandle.WaitOne(_config.IntervalCardIdle * 1000);
	                }
                }                
            }
            ((ManualResetEvent)_waitHandles[1]).Set();
        }

        /// <summary>
        /// Runs only while the card is G1 and CardHolder is empty: every IntervalCardIdle seconds
        /// it asks the servers of the assigned databases for the card's identity, stopping when a
        /// holder name is set or the token is cancelled. Sets handle 2 on exit.
        /// </summary>
        private void FetchG1CardInformationTask(object? state)
        {
            var ct = (CancellationToken)state;
            while (!ct.IsCancellationRequested && Gen == CardGen.G1 && CardHolder == "")
            {
                Console.WriteLine("["+CardId("company")+"] FetchG1CardInformationTask...");
                try
                {
                    lock (_connectionsLock)
                    {
                        // Select is lazy, so servers are asked one after another and the loop
                        // breaks at the first record with a validity date; .Result blocks this
                        // thread on each lookup while the lock is held.
                        foreach (var card in _connections.Select(dbc => dbc.CurrentGeotabClient.GetCard(ExtendedSerialNumber).Result).Where(card => card != null && card.Validity != null))
                        {
                            _expirationDate = card.Expiry.GetValueOrDefault();
                            _validFromDate = card.Validity.GetValueOrDefault();
                            // Converts back to seconds since 1970-01-01, e.g. a validity one day
                            // after that gives 86400.
                            CardValidity = (uint)(card.Validity.GetValueOrDefault().Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                            CardNumber = card.CardNumber;
                            CardHolder = card.CompanyName;
                            CardAutority = card.CardAuthority;
                            CardExpiration = (uint)(card.Expiry.GetValueOrDefault().Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                            CardCompanyAddress = card.Address;
                            NotifyChange(CARD_EVENT.READ_CARD_INFO);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("["+CardId("company")+"] FAILED to fetch G1 card information" + ex.Message + ex.StackTrace);
                }
                finally
                {
                    ct.WaitHandle.WaitOne(_config.IntervalCardIdle * 1000);
                }				
            }
            ((ManualResetEvent)_waitHandles[2]).Set();
        }

        /// <summary>
        /// Company card session from identity read to removal. Order: read identity, collect
        /// databases whose AssignedCards contain ParsedICC, wait until some database is assigned
        /// (ChangeAssignations can supply it), fill G1 identity from the server, queue CONNECT,
        /// start the helper threads, block until cancelled, wait for the helpers, queue DISCONNECT
        /// and clear state.
        /// </summary>
        private void CompanyCardProcess(CancellationToken ct)
        {
            ct.WaitHandle.WaitOne(1000);
            this.CompanyCardReadInfo();
            NotifyChange(CARD_EVENT.READ_CARD_INITIAL_DATA);
            // A fresh list, so connections of an earlier session are not carried over.
            _connections = new List<DatabaseConnection>();
            Status = (int)CardState.CARD_WAITING_FOR_ASSIGNATION; //waiting assignation
            Console.WriteLine("["+CardId("company")+"] Waiting for assignation");

            AssignedDatabases = "";

            foreach (var account_ in _config.Accounts)
            {
                var account = account_.Value;
                foreach (var database_ in account.Databases)
                {
                    var database = database_.Value;
                    // ParsedICC must be in the database's AssignedCards, and a missing list counts
                    // as not assigned; unlike the driver flow, disabled databases are not skipped.
                    if (database.AssignedCards?.Contains(ParsedICC) ?? false)
                    {
                        if (this.AssignedDatabases == "")
                        {
                            this.AssignedDatabases = database.Name;
                        }
                        else
                        {
                            this.AssignedDatabases += "," + database.Name;
                        }
                        // Waits in 2 s steps until the manager has opened this database's
                        // connection, which the lookup on the next line needs.
                        while (!_dcm.DatabasesConnections.ContainsKey(_dcm.DatabaseConnectionId(account_.Value, database_.Value)))
                        {
                            ct.WaitHandle.WaitOne(2000);
                            if (ct.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                        _connections.Add(_dcm.DatabasesConnections[_dcm.DatabaseConnectionId(account_.Value, database_.Value)]);
                    }
                }
            }

            // With no configured assignment the session idles here until ChangeAssignations fills
            // AssignedDatabases.
            while (this.AssignedDatabases == "" && !ct.IsCancellationRequested)
            {
                ct.WaitHandle.WaitOne(2000);
            }
            NotifyChange(CARD_EVENT.READ_CARD_INFO);
            ct.WaitHandle.WaitOne(5000);

            Console.WriteLine("["+CardId("company")+"] Assignation found: " + AssignedDatabases);
            Status = (int)CardState.CARD_PROCESSING_JOBS;

            if (Gen == CardGen.G1)
            {
                // G1 identity is taken from the first connection's server. If no record with a
                // validity date exists, or the lookup fails, the card keeps empty fields, and
                // FetchG1CardInformationTask keeps retrying.
                try
                {
                    var card = _connections[0].CurrentGeotabClient.GetCard(ExtendedSerialNumber).Result;
                    if (card != null && card.Validity != null)
                    {
                        CardValidity = (uint)(card.Validity.GetValueOrDefault().Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                        CardNumber = card.CardNumber;
                        CardHolder = card.CompanyName;
                        CardAutority = card.CardAuthority;
                        CardExpiration = (uint)(card.Expiry.GetValueOrDefault().Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                        CardCompanyAddress = card.Address;
                        _expirationDate = card.Expiry.GetValueOrDefault();
                        _validFromDate = card.Validity.GetValueOrDefault();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("["+CardId("company")+"] FAILED to fetch G1 card information" + ex.Message + ex.StackTrace);
                }
                NotifyChange(CARD_EVENT.READ_CARD_INFO);
            }

            // CONNECT for G1 carries only atr, source and icc even when the lookup above found the
            // identity; the full G1 data reaches the coordinator through UPDATE messages.
            var connect = new ValueTuple<string, object, KeyValuePair<string, CompanyCard>>("SEND_CARDS_INFO", _config.StateInformation,
                new KeyValuePair<string, CompanyCard>("CONNECT", Gen == CardGen.G2 ? new CompanyCard
                {
                    atr = _atr,
                    icc = ParsedICC,
                    address = CardCompanyAddress,
                    cardAuthority = CardAutority,
                    cardNumber = CardNumber,
                    source = _source,
                    companyName = CardHolder,
                    expiry = this._expirationDate.ToString("o", CultureInfo.InvariantCulture),
                    validity = this._validFromDate.ToString("o", CultureInfo.InvariantCulture),
                } :
                new CompanyCard
                {
                    atr = _atr,
                    source = _source,
                    icc = ParsedICC,
                }));
            // Only usable databases get CONNECT; one that becomes usable later sees the card
            // through the periodic UPDATE.
            foreach (var dbc in _connections.Where(IsConnectionOk))
            {
                try
                {
                    Console.WriteLine($"[{CardId("company")}_{dbc.CurrentDatabase.Name}] Enqueued Connect to coordinator");
                    _config.EnqueueMessage(connect, dbc.CurrentDatabase.Name);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[{CardId("company")}_{dbc.CurrentDatabase.Name}] FAILED Sending Connect to coordinator {ex.Message}{ex.StackTrace}");
                }
            }
            // A cancellation during this pause still goes on to start the helpers, which find the
            // token cancelled, skip their loops and set their handles at once.
            ct.WaitHandle.WaitOne(10000);            
            // The previous session's tasks set these handles when they ended.
            foreach (ManualResetEvent handle in _waitHandles)
                handle.Reset();
            // Thread.Start passes the token boxed as object, and each task unboxes it.
            new Thread(SendUpdateToCoordinatorTask).Start(ct);
            new Thread(CheckCardUsageTimeoutTask).Start(ct);
            if (Gen == CardGen.G1)
            {                
                new Thread(FetchG1CardInformationTask).Start(ct);
            }
            else
            {
                ((ManualResetEvent)_waitHandles[2]).Set();
            }
            ct.WaitHandle.WaitOne();
            // All three handles must be set; for a G2 card handle 2 was set above, as
            // FetchG1CardInformationTask is not started for G2.
            WaitHandle.WaitAll(_waitHandles);
            // Removal: DISCONNECT, with only atr and icc, goes to each database still usable.
            Status = (int)CardState.CARD_REMOVED;
            var disconnect = new ValueTuple<string, object, KeyValuePair<string, CompanyCard>>("SEND_CARDS_INFO", _config.StateInformation,
                new KeyValuePair<string, CompanyCard>("DISCONNECT", new CompanyCard
                {
                    atr = _atr,
                    icc = ParsedICC,
                }));
            foreach (var dbc in _connections.Where(IsConnectionOk))
            {
                Console.WriteLine($"[{CardId("company")}_{dbc.CurrentDatabase.Name}] Enqueued Disconnect to coordinator");
                _config.EnqueueMessage(disconnect, dbc.CurrentDatabase.Name);
            }
            ClearVariables();
        }

        /// <summary>
        /// Driver card session: reads holder, number, expiry and last download time, collects
        /// assigned enabled databases, then polls every 500 ms and runs driverCardDownload on a
        /// worker task whenever Download is set and some database is assigned. Download is set once
        /// at the start, so later downloads in the same insertion need ChangeAssignations to
        /// request them.
        /// </summary>
        private void DriverCardProcess(CancellationToken ct)
        {
            Console.WriteLine("Driver card!");
            SmartCard.Reconnect(SHARE.Exclusive, PROTOCOL.T1, DISCONNECT.Unpower); //Some JavaCards need to reconnect
            // Selects the first-generation application, from which EF 0520 and EF 050E are then
            // read.
            TacoSelectDF(this.SmartCard, 0x0500);

            var file20c = TacoReadEF(SmartCard, 0x0520, 143);
            // CardHolder is the 36-byte text at 101, a comma and space, then the one at 65; each
            // text starts with its code-page byte.
            CardHolder = getStringISO(file20c, 101, 36).TrimEnd() + ", " + getStringISO(file20c, 65, 36).TrimEnd();
            CardNation = CardHelper.GetCardNation(BitConverter.ToString(new byte[] { file20c[0] }));
            // Not trimmed, unlike the company card number, so trailing spaces stay in CardId and
            // log lines.
            CardNumber = getStringASCII(file20c, 1, 16);
            var v = (int)file20c[0];
            Console.WriteLine("CardHolder = "+CardHolder+" cardNumber = "+CardNumber+" -> " + v);
            var file20e = TacoReadEF(SmartCard, 0x050E, 4);
            // Expiry and last download are 4-byte big-endian second counts, at 61 in EF 0520 and
            // at 0 in EF 050E; driverCardDownload writes the current time into EF 050E.
            CardExpiration = (uint)tacoGetInt32(file20c, 61);
            LastDownload = (uint)tacoGetInt32(file20e, 0);

            _connections = new List<DatabaseConnection>();
            Status = (int)CardState.CARD_WAITING_FOR_ASSIGNATION; //waiting assignation
            NotifyChange(CARD_EVENT.READ_CARD_INITIAL_DATA);
            Console.WriteLine("["+CardId("driver")+"] Checking assignations");
            AssignedDatabases = "";
            foreach (var account_ in _config.Accounts)
            {
                var account = account_.Value;
                foreach (var database_ in account.Databases)
                {
                    var database = database_.Value;
                    // Disabled databases are skipped for driver cards.
                    if ((database.AssignedCards?.Contains(ParsedICC) ?? false) && (database.Status != DATABASE_STATUS.disabled))
                    {
                        if (this.AssignedDatabases == "")
                        {
                            this.AssignedDatabases = database.Name;
                        }
                        else
                        {
                            this.AssignedDatabases += "," + database.Name;
                        }
                        
                        while (!_dcm.DatabasesConnections.ContainsKey(_dcm.DatabaseConnectionId(account_.Value, database_.Value)))
                        {
                            ct.WaitHandle.WaitOne(2000);
                            if (ct.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                        _connections.Add(_dcm.DatabasesConnections[_dcm.DatabaseConnectionId(account_.Value, database_.Value)]);
                    }
                }
                
            }
            Console.WriteLine(AssignedDatabases != "" ? "["+CardId("driver")+"] Assignation found: " + AssignedDatabases : "["+CardId("driver")+"] No assignations found");
            Status = (int)CardState.CARD_PROCESSING_JOBS;
            Download = true;
            while (!ct.IsCancellationRequested)
            {
                if (Download && this.AssignedDatabases != "")
                {
                    try
                    {
                        // Cleared before the run starts, so only changes made during this run
                        // restart it.
                        this._driverAssignationChanged = false;
                        this.Completion = 0;
                        var downloadToken = new CancellationTokenSource();
                        Task<bool> dl;
                        // The download gets its own token source, so an assignation change can
                        // cancel just the download while the session token keeps running; the
                        // lambda reads AssignedDatabases when the task starts.
                        dl = Task.Run(() => { return this.driverCardDownload(CardId("driver"), this.AssignedDatabases, downloadToken.Token); }, ct);
                        while (!ct.IsCancellationRequested && !dl.IsCompleted)
                        {
                            ct.WaitHandle.WaitOne(2000);
                            // Changes are seen at most about 2 s late. The running download is
                            // cancelled and, after a one-second wait, started again with the new
                            // list when it is not empty.
                            if (this._driverAssignationChanged)
                            {                                
                                Console.WriteLine("[" + CardId("driver") + "] Assignation changed! cancelling download");
                                this._driverAssignationChanged = false;
                                downloadToken.Cancel();
                                ct.WaitHandle.WaitOne(1000);
                                this.Completion = 0;
                                if (this.AssignedDatabases != "")
                                {
                                    downloadToken = new CancellationTokenSource();
                                    dl = Task.Run(() => { return this.driverCardDownload(CardId("driver"), this.AssignedDatabases, downloadToken.Token); }, ct);
                                }
                            }
                        }
                        // dl.Result blocks until the last started download returns; false, which a
                        // cancelled run also returns, marks the card CARD_ERROR.
                        if (!dl.Result)
                        {
                            Download = false;
                            Status = (int)CardState.CARD_ERROR;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[{CardId("driver")}] ERROR Reading driver card information {ex.Message}{ex.StackTrace}");
                        Status = (int)CardState.CARD_ERROR;
                    }
                    finally
                    {
                        // Cleared whatever the outcome, so only a new request starts another
                        // download.
                        Download = false;
                    }
                }
                ct.WaitHandle.WaitOne(500);
            }
            ClearVariables();
        }

        /// <summary>
        /// Selects EF EFnum in the current application and writes EFLen bytes of data at offset 0
        /// with UPDATE BINARY; any status other than 9000 throws InvalidSCResponseException, and a
        /// length of 256 or more throws without writing.
        /// </summary>
        private void TacoUpdateBinary(ISmartCard iCard, int EFnum, int EFLen, byte[] data)
        {
            PCSCResponse cmdRet;
            // Select by file id with P1 0x02, the id as two big-endian bytes, e.g. 0x050E gives 05
            // 0E.
            cmdRet = iCard.Transmit(MF, 0xA4, 0x02, 0x0C, 2, new byte[] { (byte)((EFnum >> 8) & 0xFF), (byte)(EFnum & 0xFF) });
            if (cmdRet.Status != 0x9000)
            {
                throw new InvalidSCResponseException("Select EF command failed: " + cmdRet.ToString());
            }

            if (EFLen < 256)
            {
                PCSCResponse cmdRet2;
                cmdRet2 = iCard.Transmit(MF, 0xd6, 0x00, 0x00, EFLen, data);
                if (cmdRet2.Status != 0x9000)
                {
                    throw new InvalidSCResponseException("Read EF command failed: " + cmdRet2.ToString());
                }
            }
            else
            {
                throw new InvalidSCResponseException("Update binary > 256 no implementado");
            }
        }

        /// <summary>
        /// Selects EF EFnum in the current application and reads EFLen bytes from offset 0. Any
        /// status other than 9000 throws InvalidSCResponseException, which callers pass on.
        /// </summary>
        private static byte[] TacoReadEF(ISmartCard iCard, int EFnum, int EFLen)
        {
            PCSCResponse cmdRet;
            cmdRet = iCard.Transmit(MF, 0xA4, 0x02, 0x0C, 2, new byte[] { (byte)((EFnum >> 8) & 0xFF), (byte)(EFnum & 0xFF) });
            if (cmdRet == null)
            {
                throw new InvalidSCResponseException("Can't transmit data to card");
            }
            if (cmdRet.Status != 0x9000)
            {
                throw new InvalidSCResponseException("Select EF command failed: " + cmdRet.ToString());
            }

            // Lengths under 256 take a single READ BINARY with Le equal to EFLen.
            if (EFLen < 256)
            {
                PCSCResponse readRet;
                readRet = iCard.Transmit(MF, 0xB0, 0x00, 0x00, EFLen);
                if (readRet.Status != 0x9000)
                {
                    throw new InvalidSCResponseException("Read EF command failed: " + readRet.ToString());
                }
                return readRet.Data;
            }
            else
            {
                var data = new byte[EFLen];
                
                int lenToRead;
                int offset = 0;
                // Longer files are read in 255-byte chunks with the offset in P1 and P2. Example:
                // 600 bytes read 255 at 0, 255 at 255, then 90 at 510.
                do
                {
                    lenToRead = EFLen - offset;
                    int readLen = lenToRead > 255 ? 255 : lenToRead;
                    PCSCResponse cmdRet2;
                    cmdRet2 = iCard.Transmit(MF, 0xB0, (byte)((offset >> 8) & 0xFF), (byte)(offset & 0xFF), readLen);
                    if (cmdRet2.Status != 0x9000)
                    {
                        throw new InvalidSCResponseException("Read EF command failed: " + cmdRet2.ToString());
                    }
                    cmdRet2.Data.CopyTo(data, offset);
                    // The offset advances by 255 each pass; the loop stops after the pass whose
                    // remaining length was 255 or less.
                    offset += 0xff;
                } while (lenToRead > 255);

                return data;
            }
        }

        /// <summary>
        /// Selects the first-generation tachograph application by name; status 9000 or any status
        /// with SW1 0x9F passes, anything else throws.
        /// </summary>
        private static void TacoSelectDF(ISmartCard iCard, int DFnum)
        {
            PCSCResponse cmdRet;
            byte[] cmdSelectAPP = { 255, 84, 65, 67, 72, 79 };
            cmdRet = iCard.Transmit(MF, 0xa4, 0x04, 0x0c, 6, cmdSelectAPP);
            if (cmdRet.Status != 0x9000 && (cmdRet.SW1 != 0x9F))
            {
                throw new InvalidSCResponseException("Select command failed: " + cmdRet.ToString());
            }
        }

        /// <summary>
        /// One file to download: its id, its length (0 for files whose size driverCardDownload
        /// works out at run time), whether a card signature record follows it, and which
        /// application (MF, DF_G1 or DF_G2) it is read from.
        /// </summary>
        public struct EFlist
        {
            public ushort EFnum;
            public ushort EFlen;
            public bool Sign;
            public byte DF;
        }

        /// <summary>
        /// Logs the percentage, raises DOWNLOAD_DRIVER_CARD_DATA and stores value in Completion.
        /// </summary>
        private void driverCardDownloadSetPercentageDelegated(int value, string header)
        {
            Console.WriteLine("["+header+"] Completed " + value);
            NotifyChange(CARD_EVENT.DOWNLOAD_DRIVER_CARD_DATA);
            Completion = value;
        }

        /// <summary>
        /// Two card commands: a hash command with class 0x80 and no data, then a signature command
        /// whose expected length is signatureLen (128 for G1 and 64 for G2 in driverCardDownload).
        /// It is called right after an EF was selected and read, and returns the signature bytes; a
        /// status other than 9000 throws.
        /// </summary>
        private byte[] cardEFsign(int signatureLen)
        {
            PCSCResponse resp;
            resp = SmartCard.Transmit(0x80, 0x2A, 0x90, 0x00, 0);

            if (resp.Status != 0x9000)
            {
                throw new InvalidSCResponseException("Perform Hash command failed: " + resp.ToString());
            }

            resp = SmartCard.Transmit(MF, 0x2a, 0x9e, 0x9a, signatureLen);

            if (resp.Status != 0x9000)
            {
                throw new InvalidSCResponseException("CDSignature command failed: " + resp.ToString());
            }

            return resp.Data;
        }

        /// <summary>
        /// Record format: 2-byte file id, 1-byte type and 2-byte length, all big-endian, then EFlen
        /// data bytes. Example: EF 0501 with 10 bytes and type 0 writes 05 01 00 00 0A before the
        /// data. Returns true unless a Write throws.
        /// </summary>
        private bool fileWriteEF(FileStream pFile, int EFnum, int EFtype, byte[] EFdata, int EFlen)
        {
            pFile.Write(new byte[] { (byte)((EFnum >> 8) & 0xFF), (byte)(EFnum & 0xFF), (byte)EFtype, (byte)((EFlen >> 8) & 0xFF), (byte)(EFlen & 0xFF) }, 0, 5);
            pFile.Write(EFdata, 0, EFlen);
            return true;
        }

        /// <summary>
        /// Decodes count bytes from index as ISO-8859-1, cut at the first zero byte. Example: 41 42
        /// 00 43 with count 4 gives "AB".
        /// </summary>
        public static string getStringASCII(byte[] data, int index, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (data[i + index] == 0)
                { //ignore the rest of the string if we find null termination
                    count = i;
                    break;
                }
            }
            return Encoding.GetEncoding("ISO-8859-1").GetString(data, index, count);
        }

        /// <summary>
        /// The first byte names the ISO-8859 part, e.g. 1 gives ISO-8859-1 and 7 gives ISO-8859-7;
        /// the text is the next count - 1 bytes, cut at a zero byte. An unknown part falls back to
        /// ISO-8859-1 with a warning. Example: 01 41 42 20 with count 4 gives "AB " before the
        /// callers' TrimEnd.
        /// </summary>
        private static string getStringISO(byte[] data, int index, int count)
        {
            Encoding enc;
            var codePage = data[index];

            // Starts at 1, so a zero code-page byte is not taken as the end of the text.
            for (int i = 1; i < count; i++)
            {
                if (data[i + index] == 0)
                { //ignore the rest of the string if we find null termination
                    count = i;
                    break;
                }
            }
            try
            {
                enc = Encoding.GetEncoding("ISO-8859-" + codePage);
            }
            catch
            {
                Console.WriteLine("Warning using fallback encoding instead of " + codePage);
                enc = Encoding.GetEncoding("ISO-8859-1"); //fall back to the default encoding if the code page isn't valid
            }
            // A zero right after the code-page byte leaves count at 1 and gives an empty string.
            return enc.GetString(data, index + 1, count - 1);
        }

        /// <summary>
        /// Reads the tag and length header at the start of buff; len receives the header size plus
        /// the content length, i.e. the size of the whole object. Multi-byte tags go on while bit
        /// 0x80 is set; a long-form length takes its byte count from the low four bits. Example: 7F
        /// 21 81 C8 gives tag 0x7F21 and len 4 + 200 = 204; 7F 21 82 01 4F gives 5 + 335 = 340.
        /// </summary>
        private static void asn1get(byte[] buff, ref int tag, ref int len)
        {
            int offset = 0;
            byte fc = buff[offset++];

            if ((fc & 0x1f) == 0x1f)
            {
                tag = fc;
                do
                {
                    tag = tag << 8;
                    tag = tag | buff[offset];
                } while ((buff[offset++] & 0x80) != 0);
            }
            else
            {
                tag = fc;
            }
            byte ll = buff[offset++];
            if ((ll & 0x80) != 0)
            {
                len = 0;
                for (int i = ll & 0x0F; i > 0; i--)
                {
                    len = len << 8;
                    len = len | buff[offset++];
                }
                len += offset;
            }
            else
            {
                len = ll + offset;
            }
        }

        /// <summary>
        /// Fills the download list in read order: two master-file files, the G1 application's
        /// files, and for G2 cards the same files again from the G2 application plus three
        /// certificate files and three more files. The array must hold 16 entries for G1 and 33 for
        /// G2, as driverCardDownload allocates them.
        /// </summary>
        public void EFlistInit(EFlist[] myList)
        {
            myList[0].EFnum = 0x02;
            myList[0].EFlen = 25;
            myList[0].Sign = false;
            myList[0].DF = Reader.MF;

            myList[1].EFnum = 0x05;
            myList[1].EFlen = 8;
            myList[1].Sign = false;
            myList[1].DF = Reader.MF;

            myList[2].EFnum = 0x0501;
            myList[2].EFlen = 10;
            myList[2].Sign = true;
            myList[2].DF = Reader.DF_G1;

            // G1 certificate files with a fixed length of 0xC2, 194 bytes.
            myList[3].EFnum = 0xc100;
            myList[3].EFlen = 0xc2;
            myList[3].Sign = true;
            myList[3].DF = Reader.DF_G1;

            myList[4].EFnum = 0xc108;
            myList[4].EFlen = 0xc2;
            myList[4].Sign = true;
            myList[4].DF = Reader.DF_G1;

            myList[5].EFnum = 0x0520;
            myList[5].EFlen = 143;
            myList[5].Sign = true;
            myList[5].DF = Reader.DF_G1;

            myList[6].EFnum = 0x050E;
            myList[6].EFlen = 4;
            myList[6].Sign = true;
            myList[6].DF = Reader.DF_G1;

            myList[7].EFnum = 0x0521;
            myList[7].EFlen = 53;
            myList[7].Sign = true;
            myList[7].DF = Reader.DF_G1;

            // Length 0: worked out from the counts in EF 0501 when this entry is reached.
            myList[8].EFnum = 0x0502;
            myList[8].EFlen = 0;
            myList[8].Sign = true;
            myList[8].DF = Reader.DF_G1;

            myList[9].EFnum = 0x0503;
            myList[9].EFlen = 0;
            myList[9].Sign = true;
            myList[9].DF = Reader.DF_G1;

            myList[10].EFnum = 0x0504;
            myList[10].EFlen = 0;
            myList[10].Sign = true;
            myList[10].DF = Reader.DF_G1;

            myList[11].EFnum = 0x0505;
            myList[11].EFlen = 0;
            myList[11].Sign = true;
            myList[11].DF = Reader.DF_G1;

            myList[12].EFnum = 0x0506;
            myList[12].EFlen = 0;
            myList[12].Sign = true;
            myList[12].DF = Reader.DF_G1;

            myList[13].EFnum = 0x0507;
            myList[13].EFlen = 19;
            myList[13].Sign = true;
            myList[13].DF = Reader.DF_G1;

            myList[14].EFnum = 0x0508;
            myList[14].EFlen = 46;
            myList[14].Sign = true;
            myList[14].DF = Reader.DF_G1;

            // 0x118 is 280 bytes, fixed in the G1 list.
            myList[15].EFnum = 0x0522;
            myList[15].EFlen = 0x118;
            myList[15].Sign = true;
            myList[15].DF = Reader.DF_G1;

            if (Gen == CardGen.G2)
            {
                myList[16].EFnum = 0x0501;
                myList[16].EFlen = 17;
                myList[16].Sign = true;
                myList[16].DF = Reader.DF_G2;

                // Certificate files: 16 bytes is only a first read; driverCardDownload parses
                // their header and reads them again at full length.
                myList[17].EFnum = 0xc101;
                myList[17].EFlen = 16;
                myList[17].Sign = false;
                myList[17].DF = Reader.DF_G2;

                myList[18].EFnum = 0xc108;
                myList[18].EFlen = 16;
                myList[18].Sign = false;
                myList[18].DF = Reader.DF_G2;

                myList[19].EFnum = 0xc109;
                myList[19].EFlen = 16;
                myList[19].Sign = false;
                myList[19].DF = Reader.DF_G2;

                myList[20].EFnum = 0x0520;
                myList[20].EFlen = 143;
                myList[20].Sign = true;
                myList[20].DF = Reader.DF_G2;

                myList[21].EFnum = 0x050E;
                myList[21].EFlen = 4;
                myList[21].Sign = true;
                myList[21].DF = Reader.DF_G2;

                myList[22].EFnum = 0x0521;
                myList[22].EFlen = 53;
                myList[22].Sign = true;
                myList[22].DF = Reader.DF_G2;

                myList[23].EFnum = 0x0502;
                myList[23].EFlen = 0;
                myList[23].Sign = true;
                myList[23].DF = Reader.DF_G2;

                myList[24].EFnum = 0x0503;
                myList[24].EFlen = 0;
                myList[24].Sign = true;
                myList[24].DF = Reader.DF_G2;

                myList[25].EFnum = 0x0504;
                myList[25].EFlen = 0;
                myList[25].Sign = true;
                myList[25].DF = Reader.DF_G2;

                myList[26].EFnum = 0x0505;
                myList[26].EFlen = 0;
                myList[26].Sign = true;
                myList[26].DF = Reader.DF_G2;

                myList[27].EFnum = 0x0506;
                myList[27].EFlen = 0;
                myList[27].Sign = true;
                myList[27].DF = Reader.DF_G2;

                myList[28].EFnum = 0x0507;
                myList[28].EFlen = 19;
                myList[28].Sign = true;
                myList[28].DF = Reader.DF_G2;

                myList[29].EFnum = 0x0508;
                myList[29].EFlen = 46;
                myList[29].Sign = true;
                myList[29].DF = Reader.DF_G2;

                myList[30].EFnum = 0x0522;
                myList[30].EFlen = 0x0;
                myList[30].Sign = true;
                myList[30].DF = Reader.DF_G2;

                myList[31].EFnum = 0x0523;
                myList[31].EFlen = 0x0;
                myList[31].Sign = true;
                myList[31].DF = Reader.DF_G2;

                myList[32].EFnum = 0x0524;
                myList[32].EFlen = 0x0;
                myList[32].Sign = true;
                myList[32].DF = Reader.DF_G2;
            }
        }

        /// <summary>
        /// Reads each file in EFList into a temporary file as download records, adds a card
        /// signature after each signed file, writes the current time to EF 050E, then copies the
        /// file into one folder per database under DownloadDir and deletes the temporary copy.
        /// Cancellation or a failed select deletes the temporary file and returns false; read
        /// errors throw to the caller.
        /// </summary>
        private bool driverCardDownload(string header, string databaseNames, CancellationToken ct)
        {
            // Indexed by the nation byte of EF 0520: index 0 is "---" and codes without a name map
            // to "UNK".
            var countryList = new string[] {"---", "A__","AL_","AND","ARM","AZ_","B__","BG_","BIH","BY_",
"CH_","CY_","CZ_","D__","DK_","E__","EST","F__","FIN","FL_","FR_","UK_","GE_","GR_","H__","HR_",
"I__","IRL","IS_","KZ_","L__","LT_","LV_","M__","MC_","MD_","MK_","N__","NL_","P__","PL_",
"RO_","RSM","RUS","S__","SK_","SLO","TM_","TR_","UA_","V__","YU_","UNK", "UNK","UNK","UNK","UNK",
"UNK","UNK", "UNK","UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK",
"UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "UNK", "EC_", "EUR", "WLD"};

            Console.WriteLine("["+header+"] Beging card download...");
            EFlist[] EFList;

            if (Gen == CardGen.G1)
            {
                EFList = new EFlist[16];
            }
            else
            {
                EFList = new EFlist[33];
            }

            EFlistInit(EFList);

            ushort[] EFDriver1 = new ushort[10];
            ushort[] EFDriver2 = new ushort[17];

            // GetTempFileName creates an empty file, which OpenOrCreate then opens for writing.
            String sFileName = Path.GetTempFileName();
            Console.WriteLine("["+header+"] Temp name " + sFileName);
            using var pFile = new FileStream(sFileName, FileMode.OpenOrCreate);

            int nationIndex = 0;

            String sName = "";
            String cardIccIdentification = "C";

            // Reconnects with shared access, unlike the exclusive connections used by the other
            // flows.
            SmartCard.Reconnect(SHARE.Shared, PROTOCOL.T1, DISCONNECT.Unpower);

            // DFcurrent starts at MF, so the first two entries are read right after the reset
            // without an application select.
            var DFcurrent = Reader.MF;
            byte EFind = 0;
            byte[] cmdSelectAPP = { 255, 84, 65, 67, 72, 79 };
            byte[] alignEF = new byte[25];
            byte[] alignEF05 = new byte[8];
            byte[] readBuffer;
            ushort EFlen = 0;
            for (EFind = 0; EFind < EFList.Length; EFind++)
            {
                if (ct.IsCancellationRequested)
                {
                    pFile.Close();
                    File.Delete(pFile.Name);
                    return false;
                }
                readBuffer = null;
                EFlen = 0;
                // An application select happens only when the list moves to another DF: once into
                // DF_G1 and, for G2 cards, once into DF_G2.
                if (EFList[EFind].DF != DFcurrent)
                {
                    if (EFList[EFind].DF == Reader.DF_G2)
                    {
                        // Before leaving the G1 application the current time goes into its EF 050E
                        // as a 4-byte big-endian second count, and the select name is switched to
                        // the same bytes DetectCard probes for the second generation.
                        var t0 = DateTime.UtcNow;
                        var t = (uint)(t0 - new DateTime(1970, 1, 1)).TotalSeconds;
                        TacoUpdateBinary(SmartCard, 0x050E, 4, tacoGetInt32((int)t));

                        cmdSelectAPP[0] = 0xff;
                        cmdSelectAPP[1] = 0x53;
                        cmdSelectAPP[2] = 0x4d;
                        cmdSelectAPP[3] = 0x52;
                        cmdSelectAPP[4] = 0x44;
                        cmdSelectAPP[5] = 0x54;
                    }
                    try
                    {
                        // Only an exception from the select aborts the download; the temporary
                        // file is then deleted.
                        SmartCard.Transmit(Reader.MF, 0xA4, 0x04, 0x0C, 6, cmdSelectAPP);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        pFile.Close();
                        File.Delete(pFile.Name);
                        return false;
                    }
                    DFcurrent = EFList[EFind].DF;
                    // On entering DF_G2 the saved master-file copies of EF 0002 and EF 0005 are
                    // written again as type-2 records at the start of the G2 part.
                    if (DFcurrent == Reader.DF_G2)
                    {
                        fileWriteEF(pFile, 0x02, 0x02, alignEF, alignEF.Length);
                        fileWriteEF(pFile, 0x05, 0x02, alignEF05, alignEF05.Length);
                    }
                }
                EFlen = EFList[EFind].EFlen;
                // G1 variable sizes come from the 10 bytes of EF 0501 in EFDriver1. Example:
                // EFDriver1[3] = 12 gives EF 0502 144 * 12 = 1728 bytes; bytes 5 and 6 of 0x27 and
                // 0x10 give EF 0504 4 + 10000 = 10004 bytes.
                if (DFcurrent == Reader.DF_G1)
                {
                    switch (EFList[EFind].EFnum)
                    {
                        case 0x0502:
                            EFlen = (ushort)(144 * EFDriver1[3]);
                            break;
                        case 0x0503:
                            EFlen = (ushort)(48 * EFDriver1[4]);
                            break;
                        case 0x0504:
                            EFlen = (ushort)(4 + (EFDriver1[5] << 8) + EFDriver1[6]);
                            break;
                        case 0x0505:
                            EFlen = (ushort)(2 + 31 * ((EFDriver1[7] << 8) + EFDriver1[8]));
                            break;
                        case 0x0506:
                            EFlen = (ushort)(1 + 10 * (EFDriver1[9]));
                            break;
                    }
                }
                // G2 sizes come from the 17 bytes of the G2 EF 0501 read earlier in the same pass,
                // mostly with two-byte counts; e.g. EFDriver2[9] and [10] of 00 05 give EF 0506 2
                // + 21 * 5 = 107 bytes.
                if (DFcurrent == Reader.DF_G2)
                {
                    switch (EFList[EFind].EFnum)
                    {
                        case 0x0502:
                            EFlen = (ushort)(264 * EFDriver2[3]);
                            break;
                        case 0x0503:
                            EFlen = (ushort)(48 * EFDriver2[4]);
                            break;
                        case 0x0504:
                            EFlen = (ushort)(4 + (EFDriver2[5] << 8) + EFDriver2[6]);
                            break;
                        case 0x0505:
                            EFlen = (ushort)(2 + 48 * ((EFDriver2[7] << 8) + EFDriver2[8]));
                            break;
                        case 0x0506:
                            EFlen = (ushort)(2 + 21 * ((EFDriver2[9] << 8) + EFDriver2[10]));
                            break;
                        case 0x0522:
                            EFlen = (ushort)(2 + 5 * ((EFDriver2[13] << 8) + EFDriver2[14]));
                            break;
                        case 0x0523:
                            EFlen = (ushort)(2 + 10 * ((EFDriver2[15] << 8) + EFDriver2[16]));
                            break;
                        case 0x0524:
                            EFlen = (ushort)(2 + 18 * ((EFDriver2[11] << 8) + EFDriver2[12]));
                            break;
                    }
                }
                // An EFlen of 256 or more is read in chunks by TacoReadEF.
                readBuffer = TacoReadEF(SmartCard, EFList[EFind].EFnum, EFlen);
                // Both EF 0520 reads, G1 and G2, set the nation index and the card number used in
                // the file name; the later read wins.
                if (EFList[EFind].EFnum == 0x0520)
                {
                    nationIndex = readBuffer[0];
                    sName = getStringASCII(readBuffer, 1, 16);
                }
                if (EFList[EFind].EFnum == 0x02)
                {
                    Array.Copy(readBuffer, alignEF, alignEF.Length);
                }
                if (EFList[EFind].EFnum == 0x05)
                {
                    Array.Copy(readBuffer, alignEF05, alignEF05.Length);
                }
                if (DFcurrent == Reader.DF_G1 && EFList[EFind].EFnum == 0x0501)
                {
                    // Array.Copy widens each answer byte into one ushort, copying the target's 10
                    // elements, so EFDriver1[3] is byte 3 of EF 0501.
                    Array.Copy(readBuffer, EFDriver1, EFDriver1.Length);
                }
                if (DFcurrent == Reader.DF_G2)
                {
                    if (EFList[EFind].EFnum == 0x0501)
                    {
                        Array.Copy(readBuffer, EFDriver2, EFDriver2.Length);
                    }
                    // For G2 certificate files the first 16 bytes decide the real length: a
                    // leading 0x00 gives 12 + 64 + 128 = 204, otherwise the header must be tag
                    // 0x7F21 with a total of at most 341 bytes, and the file is read again at that
                    // length.
                    if (EFList[EFind].EFnum == 0xc101 || EFList[EFind].EFnum == 0xc108 || EFList[EFind].EFnum == 0xc109)
                    {
                        if (readBuffer[0] == 0x00)
                        {
                            EFlen = 12 + 64 + 128;
                        }
                        else
                        {
                            int asn1Tag = 0, asn1Len = 0;
                            asn1get(readBuffer, ref asn1Tag, ref asn1Len);
                            if (asn1Tag != 0x7F21 || asn1Len > 341) //check if is certificate and fits EFlen
                            {
                                pFile.Close();
                                File.Delete(pFile.Name);
                                return false;
                            }
                            EFlen = (ushort)asn1Len;
                        }
                        readBuffer = TacoReadEF(SmartCard, EFList[EFind].EFnum, EFlen);
                    }
                }

                // The record type is 2 for G2 data and 0 for everything else; the written length
                // is EFlen, which for certificates is the length of the second read.
                if (!fileWriteEF(pFile, EFList[EFind].EFnum, (EFList[EFind].DF == Reader.DF_G2) ? Reader.DF_G2 : Reader.MF, readBuffer, EFlen))
                {
                    pFile.Close();
                    File.Delete(pFile.Name);
                    return false;
                }
                if (EFList[EFind].Sign)
                {
                    // Signed files get a second record with the same id: type 1 with a 128-byte
                    // signature for G1 data, type 3 with 64 bytes for G2 data.
                    byte[] hash = cardEFsign((EFList[EFind].DF == Reader.DF_G2) ? 64 : 128);
                    if (!fileWriteEF(pFile, EFList[EFind].EFnum, (EFList[EFind].DF == Reader.DF_G2) ? 3 : 1, hash, hash.Length))
                    {
                        pFile.Close();
                        File.Delete(pFile.Name);
                        return false;
                    }
                }
                // Progress per file: 6 % for G1, so 16 files reach 96, and 3 % for G2, so 33 files
                // reach 99; 100 is reported once the copies are made.
                driverCardDownloadSetPercentageDelegated((EFind + 1) * ((Gen == CardGen.G1) ? 6 : 3), header);
            }//EF list reading loop
            pFile.Close();

            // The download time goes into EF 050E of the application selected last, the G2 one for
            // G2 cards; the same moment names the file.
            var t00 = DateTime.UtcNow;
            var tt = (uint)(t00 - new DateTime(1970, 1, 1)).TotalSeconds;
            TacoUpdateBinary(SmartCard, 0x050E, 4, tacoGetInt32((int)tt));

            // File name: "C", the card number with invalid file-name characters replaced by "_",
            // the country code, the UTC date as yyyyMMdd and time as HHmm, and the extension .TGD.
            String newFile = cardIccIdentification + "_" + String.Join("_", sName.Split(Path.GetInvalidFileNameChars())) + "_" + countryList[nationIndex] + "_" + t00.ToString("yyyyMMdd") + "_" + t00.ToString("HHmm") + ".TGD";
            Console.WriteLine("["+header+"]" + newFile);

            // One copy per assigned database into DownloadDir plus the database name with invalid
            // characters replaced by "_", overwriting a file of the same name; a cancellation
            // between copies keeps those already made and deletes the temporary file.
            foreach (var database in databaseNames.Split(","))
            {
                if (ct.IsCancellationRequested)
                {
                    pFile.Close();
                    File.Delete(pFile.Name);
                    return false;
                }
                var downloadPath = Parser.FilePathClean(this._config.DownloadDir + Path.DirectorySeparatorChar + String.Join("_", database.Split(Path.GetInvalidFileNameChars())), true);
                Directory.CreateDirectory(downloadPath);
                File.Copy(sFileName, Path.Combine(downloadPath, newFile), true);
            }
            File.Delete(sFileName);

            driverCardDownloadSetPercentageDelegated(100, header);
            return true;
        }

        /// <summary>
        /// Big-endian 4-byte form, e.g. 0x01020304 gives 01 02 03 04; the overload below reads it
        /// back.
        /// </summary>
        public static byte[] tacoGetInt32(int value)
        {
            var outputvalue = new byte[4];
            outputvalue[0] = (byte)((value >> 24) & 0xFF);
            outputvalue[1] = (byte)((value >> 16) & 0xFF);
            outputvalue[2] = (byte)((value >> 8) & 0xFF);
            outputvalue[3] = (byte)((value >> 0) & 0xFF);
            return outputvalue;
        }

        /// <summary>
        /// Reads 4 bytes at index as a big-endian int; values with the top bit set come out
        /// negative, and the callers' uint casts give back the unsigned value.
        /// </summary>
        public static int tacoGetInt32(byte[] data, int index)
        {
            return ((data[index + 0] << 24) | (data[index + 1] << 16) | (data[index + 2] << 8) | (data[index + 3]));
        }

        /// <summary>
        /// True when last is in an earlier year than now or on an earlier day of the year.
        /// </summary>
        private bool checkDownloadDate(DateTime last)
        {
            if ((last.Year < DateTime.Now.Year) || (last.DayOfYear < DateTime.Now.DayOfYear))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Raises CardChangeEvent synchronously on the calling thread, which may be the card
        /// thread, a helper thread, a download task or an outside caller.
        /// </summary>
        private void NotifyChange(CARD_EVENT newEvent)
        {
            CardChangeEvent?.Invoke(this, newEvent);
        }

    }
}
