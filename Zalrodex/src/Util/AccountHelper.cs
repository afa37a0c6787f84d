/*
 * Turns login data and partner-account lookups into Models.Database entries. CreateDatabasesArray
 * copies dynamic login records into a list, parsing their status and date text.
 * GetDatabasesFromPartner signs in to the MyAdmin API with the account's credentials and, for
 * resellers, asks for the databases of each eligible sub-account, keyed by lower-cased name. It
 * returns false only when the credentials are rejected. On any caught exception the out dictionary
 * becomes the account's existing Databases.
 */
using System;
using System.Dynamic;
using System.Collections.Generic;
using Zalrodex.Models;
using MyAdminApiLib.Geotab.MyAdmin.MyAdminApi;
using MyAdminApiLib.Geotab.MyAdmin.MyAdminApi.ObjectModel;
using Newtonsoft.Json;
using System.Linq;
using Geotab.Checkmate.Web;
using System.Collections.Concurrent;
using Geotab.Checkmate;

namespace Zalrodex.Util
{
    public static class AccountHelper
    {
        /// <summary>
        ///  Creates the array of databases from the list of databases from the login
        /// </summary>
        public static List<Models.Database> CreateDatabasesArray(List<ExpandoObject> databases, bool reconnect)
        {
            List<Models.Database> databasesArray = new List<Models.Database>();
            // Each record must carry Name, Status, DownloadFiles and DownloadFilesSince, since a
            // missing member on a dynamic ExpandoObject raises a runtime binder error.
            foreach (dynamic data in databases)
            {
                // Non-numeric Status text throws, and DownloadFiles is true only for the exact,
                // case-sensitive text True. RoundtripKind makes a trailing Z yield a UTC DateTime,
                // an offset a local one and no suffix an unspecified one. SessionId starts empty
                // and the format is TGD.
                databasesArray.Add(
                    new Models.Database()
                    {
                        Name = data.Name,
                        Reconnect = reconnect,
                        Status = (DATABASE_STATUS)Int32.Parse(data.Status),
                        SessionId = "",
                        DownloadFiles = data.DownloadFiles == "True",
                        DownloadFilesSince = DateTime.Parse(data.DownloadFilesSince, null, System.Globalization.DateTimeStyles.RoundtripKind),
                        DtcoCompanySettings = new()
                        {
                            TachographFileFormat = (double)TACHO_FILE_FORMAT.TGD
                        }
                    }
                );
            }
            // An empty input gives an empty list, not null.
            return databasesArray;
        }

        /// <summary>
        /// Obtains the databases from a Partner account
        /// </summary>
        public static Boolean GetDatabasesFromPartner(Models.Account account, out ConcurrentDictionary<string, Models.Database> databases)
        {
            // With a fresh empty dictionary, a call that finds no reseller role or no accounts
            // still returns true with nothing in it.
            databases = [];

            try
            {
                MyAdminInvoker myAdminInvoker = new("https://myadminapi.geotab.com/v2/MyAdminApi.ashx");
                Dictionary<string, object> args = new(){
                        { "username", account.Username },
                        { "password", account.Password }
                    };
                // .Result blocks until the call ends and wraps a failure in an AggregateException,
                // which the first catch unwraps.
                ApiUser result = myAdminInvoker.InvokeAsync<ApiUser>("Authenticate", args).Result;
                // Databases are fetched only when there is at least one account and a role named
                // exactly Reseller.
                if (result.Accounts != null && result.Accounts.Count > 0)
                {
                    if (result.Roles != null)
                    {
                        if (result.Roles.Any(role => role.Name == "Reseller"))
                        {
                            foreach (ApiAccount apiAccount in result.Accounts)
                            {
                                if (apiAccount.AccountId != null && !apiAccount.AccountId.StartsWith("STAF"))
                                {
                                    // The follow-up call reuses the UserId and SessionId from
                                    // Authenticate and scopes the request with forAccount.
                                    args = new()
                                    {
                                        { "apiKey", result.UserId },
                                        { "sessionId", result.SessionId },
                                        { "forAccount", apiAccount.AccountId }
                                    };
                                    // A failure here for any account jumps to the catch blocks,
                                    // and the databases already collected from earlier accounts
                                    // are replaced by account.Databases.
                                    List<string> databasesArray = myAdminInvoker.InvokeAsync<List<string>>("GetOwnDatabases", args).Result;
                                    foreach (string database in databasesArray)
                                    {
                                        // Names are HTML-decoded, then lower-cased, so
                                        // Fleet&amp;Co becomes fleet&co. TryAdd keeps the first
                                        // entry for a name, so a database reported by two accounts
                                        // appears once. New entries start with downloads off,
                                        // status connecting and a fixed start date.
                                        databases.TryAdd(System.Web.HttpUtility.HtmlDecode(database).ToLower(), new()
                                        {
                                            DownloadFiles = false,
                                            DownloadFilesSince = DateTime.ParseExact("1989/01/01", "yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture),
                                            Name = System.Web.HttpUtility.HtmlDecode(database).ToLower(),
                                            Reconnect = false,
                                            SessionId = "",
                                            Status = DATABASE_STATUS.connecting,
                                            DtcoCompanySettings = new()
                                            {
                                                TachographFileFormat = (double)TACHO_FILE_FORMAT.TGD
                                            }
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (AggregateException aggregateException)
            {
                databases = account.Databases;
                // Only the first inner exception is examined. The type test is an exact match, so
                // a subclass of WebServerInvokerJsonException takes the generic branch and returns
                // true.
                if (aggregateException.InnerExceptions.Count >= 1)
                {
                    Exception inner = aggregateException.InnerExceptions[0];
                    if (inner.GetType() == typeof(WebServerInvokerJsonException))
                    {
                        WebServerInvokerJsonException jsonException = (WebServerInvokerJsonException)inner;
                        if (jsonException.InnerError != null)
                        {
                            // An InnerError value of UserAuthenticationException is the only case
                            // that gives false.
                            if (jsonException.InnerError.Any(pair => pair.Value == "UserAuthenticationException"))
                            {
                                Console.WriteLine("[AccountHelper] GetDatabasesFromPartner UserAuthenticationException: " + aggregateException.Message + " " + aggregateException.StackTrace);
                                return false;
                            }
                            else
                            {
                                Console.WriteLine("[AccountHelper] GetDatabasesFromPartner WebServerInvokerJsonException: " + aggregateException.Message + " " + aggregateException.StackTrace);
                                return true;
                            }
                        }
                        else
                        {

                            Console.WriteLine("[AccountHelper] GetDatabasesFromPartner WebServerInvokerJsonException: " + aggregateException.Message + " " + aggregateException.StackTrace);
                            return true;
                        }

                    }
                    else
                    {
                        Console.WriteLine("[AccountHelper] GetDatabasesFromPartner AggregateException " + aggregateException.Message + " " + aggregateException.StackTrace);
                        return true;
                    }

                }
                else
                {
                    Console.WriteLine("[AccountHelper] GetDatabasesFromPartner AggregateException " + aggregateException.Message + " " + aggregateException.StackTrace);
                    return true;
                }

            }
            catch (WebServerInvokerJsonException ex)
            {
                // Same rule as the wrapped case, for this exception when it arrives unwrapped.
                databases = account.Databases;
                if (ex.InnerError != null)
                {
                    if (ex.InnerError.Any(pair => pair.Value == "UserAuthenticationException"))
                    {
                        Console.WriteLine("[AccountHelper] GetDatabasesFromPartner UserAuthenticationException: " + ex.Message + " " + ex.StackTrace);
                        return false;
                    }
                    else
                    {
                        Console.WriteLine("[AccountHelper] GetDatabasesFromPartner WebServerInvokerJsonException " + ex.Message + " " + ex.StackTrace);
                        return true;
                    }
                }
                else
                {
                    Console.WriteLine("[AccountHelper] GetDatabasesFromPartner WebServerInvokerJsonException " + ex.Message + " " + ex.StackTrace);
                    return true;
                }


            }
            catch (Exception ex)
            {
                // Any other exception counts as a non-authentication error and gives true.
                databases = account.Databases;
                Console.WriteLine("[AccountHelper] GetDatabasesFromPartner Unknown exception: " + ex.Message + " " + ex.StackTrace);
                return true;
            }

            // Reached after a lookup with no exception, even one that added nothing.
            return true;
        }
    }
}
