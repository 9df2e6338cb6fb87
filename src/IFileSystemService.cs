/*
 * Exposes a settable current path and lists that path's directories and files as two arrays.
 */
namespace BrivoZo
{
    public interface IFileSystemService
    {
        string CurrentPath { get; set; }
        (string[] Directories, string[] Files) GetCurrentPathContents();
    }
}
