/*
 * Lists the folders and files directly inside CurrentPath, which starts at the app's data
 * directory and can be reassigned.
 */
namespace BrivoZo
{
    public class FileSystemService : IFileSystemService
    {
        public string CurrentPath { get; set; } = FileSystem.AppDataDirectory;

        public (string[] Directories, string[] Files) GetCurrentPathContents()
        {
            return (Directory.GetDirectories(CurrentPath), Directory.GetFiles(CurrentPath));
        }
    }
}
