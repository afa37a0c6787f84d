/*
 * Supporting routines for databases and tachograph files. They turn a database name into a usable
 * file name and, under the shared readers lock, collect which readers hold cards assigned to given
 * databases and pass those assignments to the reader listener. They also pick the file name of a
 * tachograph file that matches a configured format, falling back to the plain name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Zalrodex.Interfaces;
using Zalrodex.Readers;
using Zalrodex.Models;
using Geotab.Checkmate.ObjectModel.Tachograph.Files;

namespace Zalrodex.Util
{
    static internal class DatabaseHelper
    {
        /// <summary>
        /// Replaces the characters not allowed in file names with underscores
        /// </summary>
        public static string GetValidDatabaseName(string databaseName)
        {
            // Each invalid character becomes one underscore, so a//b turns into a__b. The set of
            // invalid characters depends on the operating system, and a null name throws.
            return string.Join("_", databaseName.Split(System.IO.Path.GetInvalidFileNameChars()));
        }
        /// <summary>
        /// Iterates through the accounts to check all the assigned cards and unassigns them
        /// </summary>
        public static void UnassignCardsOnReaders(IConfig config, IReaderListener rl, string[] databases)
        {   
            // The whole scan and every ChangeReaderAssignations call run under config.ReadersLock,
            // so other holders of that lock never see a half-finished pass.
            lock (config.ReadersLock)
            {
                // First obtains all the iccs assigned to the tacho account
                Dictionary<string, List<string>> toChangeReaderAssignation = new();
                SortedDictionary<string, Reader> readers = rl.GetReaders();

                // A reader matches when its ParsedICC is in a database's AssignedCards. The map
                // goes from reader name to every matching database name, and a database found in
                // two accounts is added twice.
                foreach (string database in databases)
                {
                    foreach (KeyValuePair<string, Account> account in config.Accounts)
                    {
                        // To access the list of assigned cards only if the account has databases
                        if (account.Value.Databases.TryGetValue(database, out Models.Database correctDatabase))
                        {
                            
                            // only if the list is not empty or null
                            if (account.Value.Databases[database].AssignedCards != null && account.Value.Databases[database].AssignedCards.Count > 0)
                            {

                                foreach (KeyValuePair<string, Reader> r in readers)
                                {
                                    if (correctDatabase.AssignedCards.Contains(r.Value.ParsedICC))
                                    {
                                        if (toChangeReaderAssignation.TryGetValue(r.Value.ReaderName, out List<string>? databasesArray))
                                        {
                                            databasesArray.Add(correctDatabase.Name);
                                        }
                                        else
                                        {
                                            toChangeReaderAssignation.Add(r.Value.ReaderName, new() { correctDatabase.Name });
                                        };
                                    }
                                }

                            }
                        }
                    }
                }

                // Readers with no matching card are never passed to ChangeReaderAssignations.
                foreach (KeyValuePair<string, List<string>> assignation in toChangeReaderAssignation)
                {
                    rl.ChangeReaderAssignations(assignation.Key, assignation.Value.ToArray());
                }
            }
        }

        /// <summary>
        /// Gets the file name for the configured tachograph file format, falling back to the plain file name
        /// </summary>
        public static String GetTachoFileName(TachographDataFile file, int dtcoFileFormat)
        {

            try
            {
                // Casting an int to an enum does not check the value, so an undefined number
                // reaches the default arm and gives the TGD name.
                TACHO_FILE_FORMAT format = (TACHO_FILE_FORMAT)dtcoFileFormat;
                string? imported = format switch
                {
                    TACHO_FILE_FORMAT.TGD => file.FileNameTgd,
                    TACHO_FILE_FORMAT.DDD => file.FileNameDdd,
                    TACHO_FILE_FORMAT.V1B => file.FileNameV1B,
                    _ => file.FileNameTgd,
                };
                // A null or empty chosen name falls back to FileName. For example, DDD requested
                // with FileNameDdd empty returns FileName.
                if (string.IsNullOrEmpty(imported))
                {
                    imported = file.FileName;
                }

                return imported;
            }
            catch (Exception exception)
            {
                // Even after an exception the method returns a name, preferring FileNameTgd and
                // then FileName.
                Console.WriteLine("[ GetTachoFileName] Error obtaining the tacho file format " + exception.Message + " " + exception.StackTrace);
                Console.WriteLine("[ GetTachoFileName] Fallback to default");
                return string.IsNullOrEmpty(file.FileNameTgd) ? file.FileName : file.FileNameTgd;
            }
        }


    }

}
