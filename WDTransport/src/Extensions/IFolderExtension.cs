/*
 * Creates a folder after recursively creating each missing ancestor, climbing Parent until it
 * reaches a folder that exists.
 */
using WDTransport.Functions;

namespace WDTransport.Extensions
{
    public static class IFolderExtension
    {
        public static void CreateFullPath(this IFolder folder)
        {
            if (!folder.Parent.Exists)
            {
                folder.Parent.CreateFullPath();
            }
            folder.Create();
        }
    }
}
