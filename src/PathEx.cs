/// <summary>
/// Cuts the last count segments at either slash: RemoveBack("a/b/c", 2) gives "a", and a path
/// without separators gives "".
/// </summary>
public class PathEx {
    public static string RemoveBack(string path, int count) {
        for (int i = 0; i < count; i++) {
            int index = path.LastIndexOfAny(new char[] { '\\', '/' });
            path = index < 0 ? "" : path.Substring(0, index);
        }
        return path;
    }
}
