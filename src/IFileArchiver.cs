/*
 * Declares one archiving operation over a file path, returning a string.
 */
namespace Calbevex.EDL.TraceService
{
    public interface IFileArchiver
    {
        string Archive(string filePath);
    }
}
