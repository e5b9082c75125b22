/*
 * Moves a trace file aside by inserting a local timestamp in MMddyyHHmmss form before its
 * extension, so "Trace.trc" becomes "Trace.<12 digits>.trc". It returns the new path.
 */
using System;
using System.IO;

namespace Calbevex.EDL.TraceService
{
    public class TraceFileArchiver : IFileArchiver
    {
        public string Archive(string filePath)
        {
            string path = Path.GetDirectoryName(filePath);
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string date = DateTime.Now.ToString("MMddyyHHmmss");
            string extension = Path.GetExtension(filePath);

            string newPath = String.Format("{0}.{1}{2}", 
                Path.Combine(path, fileName), 
                date, 
                extension
                );

            File.Move(filePath, newPath);

            return newPath;
        }
    }
}
