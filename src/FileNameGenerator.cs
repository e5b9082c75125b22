/*
 * Builds a free .trc path next to an existing trace file for use when that file cannot be opened.
 * Generate tries the base name with "-1", "-2", and so on appended, and returns the first
 * candidate not found on disk. TraceFileInitializationException is the error TraceFile raises when
 * it cannot set up its backing store.
 */
using System;
using System.IO;

namespace Calbevex.EDL.TraceService
{
    public class TraceFileInitializationException : Exception
    {
        public TraceFileInitializationException(string message) : base(message)
        {            
        }
    }

    public class FileNameGenerator : IFileNameGenerator
    {
        public string Generate(string existingFilePathOrName)
        {
            if (existingFilePathOrName == null)
            {
                throw new ArgumentNullException("existingFilePathOrName");
            }

            int index = 0;
            string fileName = GetUniqueTraceFilePath(existingFilePathOrName, ++index);

            while (File.Exists(fileName))
            {
                fileName = GetUniqueTraceFilePath(existingFilePathOrName, ++index);
            }

            return fileName;
        }

        private static string GetUniqueTraceFilePath(string existingFilePathOrName, int index)
        {
            // The original extension is always replaced, so "logs\Trace.dat" with index 2 becomes
            // "logs\Trace-2.trc". A bare name has an empty directory, so the result is a bare name
            // too.
            return Path.Combine(
                Path.GetDirectoryName(existingFilePathOrName),
                String.Format("{0}-{1}.trc", Path.GetFileNameWithoutExtension(existingFilePathOrName), index)
                );
        }
    }
}
