using System;
using NationalInstruments.VeriStand.ClientAPI.Properties;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Abstract serializable base for log file definitions. The constructor is internal, so only
    /// this assembly can derive from it. Derived types must stay in this namespace for
    /// SpecificationBinder to accept them.
    /// </summary>
    [Serializable]
    public abstract class LogFile
    {
        private string baseFilePath;
        private FileConflictOperation fileConflictOperation;

        /// <summary>Constructor for LogFile</summary>
        /// <param name = "baseFilePath">The base path to save the logged file.</param>
        /// <param name = "fileConflictOperation">File conflict operation.</param>
        internal LogFile(string baseFilePath, FileConflictOperation fileConflictOperation)
        {
            // The path goes through the setter, so an invalid path throws at construction. The
            // conflict operation is stored without any check.
            this.BaseFilePath = baseFilePath;
            this.fileConflictOperation = fileConflictOperation;
        }

        /// <summary>The path for the log file.</summary>
        /// <value>The path for the log file.</value>
        /// <returns>The path for the log file.</returns>
        /// <remarks>The base path to the log file to be saved.</remarks>
        public string BaseFilePath
        {
            get
            {
                return this.baseFilePath;
            }

            set
            {
                // Null and empty paths are rejected; whitespace-only paths pass.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException(Resources.FilePathNullOrEmpty);
                }

                this.baseFilePath = value;
            }
        }

        /// <summary>Controls log file renaming.</summary>
        /// <value>Conflict resolution.</value>
        /// <returns>Conflict resolution.</returns>
        public FileConflictOperation FileConflictOperation
        {
            get
            {
                return this.fileConflictOperation;
            }

            set
            {
                this.fileConflictOperation = value;
            }
        }
    }
}
