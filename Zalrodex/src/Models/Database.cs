using System;
using System.Collections.Generic;

namespace Zalrodex.Models
{
    public struct Database
    {
        /// <summary>
        /// Readonly getters let the values be read from readonly copies without a defensive copy.
        /// </summary>
        public string Name { readonly get; set; }
        public DATABASE_STATUS Status { readonly get; set; }
        public DateTime DownloadFilesSince { readonly get; set; }
        /// <summary>
        /// This takes precedence over DownloadFilesSince
        /// </summary>
        public long? DownloadFilesFromVersion { readonly get; set; }
        /// <summary>
        /// True if any card in this database has requested file download
        /// </summary>
        public bool DownloadFiles { readonly get; set; }
        public string SessionId { readonly get; set; }
        public bool Reconnect { readonly get; set; }
        public List<string> AssignedCards { readonly get; set; }
        public string Error { readonly get; set; }
        /// <summary>
        /// True if the credentials used have "Manage DTCO SmartCards" role.
        /// </summary>
        public bool IsManageCardsRolePresent { readonly get; set; }
        /// <summary>
        /// Settings for the currently connected company
        /// </summary>
        public DtcoCompanySettings DtcoCompanySettings { readonly get; set; }

        /// <summary>
        /// New entries start in the connecting state, with downloads counted from the moment of
        /// creation in UTC.
        /// </summary>
        public Database()
        {
            Name = null;
            DownloadFilesFromVersion = null;
            DownloadFiles = false;
            SessionId = null;
            Reconnect = false;
            Error = null;
            IsManageCardsRolePresent = false;
            // Settings and the card list are created empty so callers never see null.
            DtcoCompanySettings = new();

            DownloadFilesSince = DateTime.UtcNow;
            AssignedCards = new List<string>();
            Status = DATABASE_STATUS.connecting;
        }
    }
}
