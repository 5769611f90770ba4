/*
 * Declares a storage's total and free capacity and its names.
 */
namespace WDTransport.Functions
{
    public interface IStorageInfo
    {
        ulong TotalCapacity { get; }
        ulong FreeCapacity { get; }
        string MachineName { get; }
        string FolderName { get; }
    }
}
