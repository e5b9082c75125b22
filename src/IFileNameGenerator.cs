/*
 * Declares one operation producing a name from an existing file path or name.
 */
namespace Calbevex.EDL.TraceService
{
    public interface IFileNameGenerator
    {
        string Generate(string existingFilePathOrName);
    }
}
