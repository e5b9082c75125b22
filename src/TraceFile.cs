/*
 * Owns the circular file that serialized traces are written into. The constructor resolves the
 * path and size from config, or falls back to defaults, and then chooses how to get a backing
 * store. It creates the file if it is missing, deletes and recreates it if it is unreadable,
 * reopens it if its size matches, and otherwise archives it and creates a new one. Problems it
 * recovers from are collected in InitializationErrors so the caller can report them later. Write
 * forwards to the store, and Close or Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Calbevex.Software.Cdnlib.IO;
using Calbevex.EDL.Configuration;

namespace Calbevex.EDL.TraceService
{
    public class TraceFile : IDisposable
    {
        /// <summary>
        /// Resolved once when the type loads, as "&lt;folder of the SCS_CONFIG_FILE
        /// file&gt;\..\logs\TelviniaTrace.trc".
        /// </summary>
        public static readonly string DefaultFilePath =
            Path.GetDirectoryName(Environment.GetEnvironmentVariable("SCS_CONFIG_FILE")) + "\\..\\logs\\TelviniaTrace.trc";

        public static readonly string CorruptedTraceFileError = 
            TraceServiceRes.CorruptedTraceFileError;

        /// <summary>
        /// 104857600 bytes is 100 MiB. It is used whenever the config gives no positive size, and
        /// TraceServer also uses it as its message length cap.
        /// </summary>
        public const int DefaultFileSize = 104857600;

        private bool _disposed;
        private List<string> _initializationErrors = new List<string>();

        public TraceFile(ISysConfig config)
        {
            // added code to confirm directory exists - do not let trace server
            // start otherwise the log information will not be stored
            if (config != null)
            {
                // This check sits outside the try block, so a missing directory surfaces as
                // DirectoryNotFoundException. TraceServiceConfig only retries on
                // TraceFileInitializationException, so it does not try a new name in this case.
                if (!Directory.Exists(Path.GetDirectoryName(this.GetFilePath(config))))
                {
                    throw new DirectoryNotFoundException(Path.GetDirectoryName(this.GetFilePath(config)));
                }
            }

            try
            {
                this.Archiver = new TraceFileArchiver();
                this.BackingStore = this.CreateBackingStore(config);
            }
            catch (Exception ex)
            {
                // Only the message is kept. The original exception type and stack are lost, but
                // callers can catch one known type and retry.
                throw new TraceFileInitializationException(ex.Message);
            }
        }

        // ---------------------------------------------------------
        // properties
        // ---------------------------------------------------------              

        public string FilePath
        {
            get { return BackingStore.FilePath; }
        }

        public int FileSize
        {
            get { return BackingStore.MaxFileSize; }
        }        

        public bool IsCorrupt
        {
            // Each read reopens the file read-only and walks every entry, so the cost grows with
            // file size.
            get { return TraceFileIsCorrupt(this.FilePath); }
        }

        public int TraceCount
        {
            get { return this.BackingStore.EntryCount; }
        }

        public virtual bool InitializationErrorsOccurred
        {
            get { return this.InitializationErrors.Count > 0; }
        }

        public virtual IList<string> InitializationErrors
        {
            get { return _initializationErrors; }
        }

        /// <summary>
        /// Dispose sets this to null, so FilePath, FileSize, TraceCount and Write must not be used
        /// after Close.
        /// </summary>
        private ICircularFile BackingStore
        {
            get;
            set;
        }

        private IFileArchiver Archiver
        {
            get;
            set;
        }

        // ---------------------------------------------------------
        // methods
        // ---------------------------------------------------------
        
        public void Close()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Write(byte[] data)
        {
            this.BackingStore.Write(data);
        }

        private ICircularFile CreateBackingStore(ISysConfig config)
        {
            ICircularFile backingStore = null;
            string filePath = this.GetFilePath(config);
            int fileSize = this.GetFileSize(config);
            FileInfo fileInfo = new FileInfo(filePath);

            // Checking for corruption before comparing sizes keeps an unreadable file from being
            // reopened. For example, a valid 50 MB file when 100 MB is configured falls to the
            // last branch and is archived.
            if (!fileInfo.Exists)
            {
                backingStore = this.CreateNewTraceFile(fileSize, filePath);
            }
            else if (IsTraceFileCorrupt(filePath))
            {
                // A corrupt file is deleted rather than archived, so its contents are lost. Only
                // the recorded error remains, and the processor traces it at start.
                this.InitializationErrors.Add(TraceServiceRes.CorruptedTraceFileError);
                File.Delete(filePath);
                backingStore = this.CreateNewTraceFile(fileSize, filePath);
            }
            else if (fileInfo.Length == fileSize)
            {
                backingStore = CircularFile.Open(filePath, FileAccess.ReadWrite, false);
            }
            else
            {
                // The old file is renamed with a timestamp, which keeps its entries while a new
                // file of the configured size takes its place.
                Archiver.Archive(filePath);
                backingStore = this.CreateNewTraceFile(fileSize, filePath);
            }

            return backingStore;
        }

        private ICircularFile CreateNewTraceFile(int fileSize, string filePath)
        {
            return CircularFile.Create(filePath, fileSize, FileAccess.ReadWrite, false);
        }

        private static bool IsTraceFileCorrupt(string filePath)
        {
            // The check short-circuits, so the full entry scan runs only on files that pass the
            // circular-format check.
            return !CircularFile.IsCircular(filePath) ||
                   TraceFileIsCorrupt(filePath);
        }

        private string GetFilePath(ISysConfig config)
        {
            string path;
            
            if (config != null && !String.IsNullOrEmpty(config.TraceFile.GetValue()))
            {
                path = config.TraceFile.GetValue();
            }
            else
            {
                path = DefaultFilePath;
            }

            return path;
        }

        private int GetFileSize(ISysConfig config)
        {
            int size;

            // A configured size of zero or less falls back to DefaultFileSize.
            if (config != null && config.TraceFileSize.GetValue() > 0)
            {
                size = config.TraceFileSize.GetValue();
            }
            else
            {
                size = DefaultFileSize;
            }

            return size;
        }

        private void Dispose(bool disposing)
        {
            // A second call does nothing because both the flag and the null store stop it.
            if (!_disposed && this.BackingStore != null)
            {
                BackingStore.Close();
                BackingStore = null;                
                _disposed = true;
            }
        }

        private static bool TraceFileIsCorrupt(string filePath)
        {
            // Only exceptions thrown while iterating count as corruption. An exception from Open
            // itself is not caught here; in the constructor it becomes
            // TraceFileInitializationException.
            using (CircularFile backingStore = CircularFile.Open(filePath, FileAccess.Read, false))
            {
                try
                {
                    CircularFile.Iterator i = backingStore.Read();
                    do { } while (i.MoveNext());
                }
                catch (Exception)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
