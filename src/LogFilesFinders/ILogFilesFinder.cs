namespace Google.Play.Games.Feedback.LogFilesFinders
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public interface ILogFilesFinder
    {
        // Installer is an exception and has a separate cut-off date.
        bool IsInstallerLog { get; }

        /// <summary>
        /// Appends to either list. The collector sorts both newest first afterwards, so insertion
        /// order does not matter.
        /// </summary>
        void FindLogFiles(List<FileInfo> logFiles, List<FileInfo> backupLogFiles, DateTime cutOffTime);
    }
}
