/// <summary>
/// Static directory helpers that act only when a target exists or is missing: they create a folder
/// if absent, create the parent folder of a file path, delete a folder if present, and move a
/// folder after deleting any existing destination.
/// </summary>
public class DirectoryEx {
    public static void CreateDirectory(string dir) {
        if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
    }
    public static void CreateDirectoryForFile(string path) {
        CreateDirectory(PathEx.RemoveBack(path, 1));
    }
    public static void Move(string srcDir, string dstDir) {
        if (!System.IO.Directory.Exists(srcDir)) return;
        Delete(dstDir, true);
        System.IO.Directory.Move(srcDir, dstDir);
    }
    public static void Delete(string path, bool recursive) {
        if (System.IO.Directory.Exists(path)) System.IO.Directory.Delete(path, recursive);
    }
}
