/*
 * Path utilities that create a missing folder or empty file, unify separators, append a trailing
 * slash to URLs and classify a path as a file, a folder or a failure.
 */
namespace Launcher.Code.Utils
{
    /// <summary>
    /// 路径类型
    /// </summary>
    public enum PathType
    {
        FilePath,
        FolderPath,
        NotFound,
        AccessErrot,
        Error
    }

    public static class PathHelper
    {
        /// <summary>
        /// 确保文件夹路径或文件路径存在
        /// </summary>
        public static void CheckAndCompletePath(string path, bool isFile = false)
        {
            if (string.IsNullOrEmpty(path))
                return;
            if (isFile) //文件路径
            {
                // An existing file is left untouched. Otherwise missing parent folders are created
                // and made writable through DirectoryHelper before an empty file is created.
                if (File.Exists(path))
                    return;
                string? _folderPath = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(_folderPath) && !Directory.Exists(_folderPath))
                {
                    Directory.CreateDirectory(_folderPath);
                    DirectoryHelper.SetFolderWritable(_folderPath);
                }
                // The using disposes the handle at once, so a later write can open the file.
                using (File.Create(path)) { } //创建文件
            }
            else //文件夹路径
            {
                if (Directory.Exists(path))
                    return;
                Directory.CreateDirectory(path);
                DirectoryHelper.SetFolderWritable(path);
            }
        }

        /// <summary>
        /// 规范分隔符
        /// </summary>
        /// <param name="path">路径</param>
        /// <returns></returns>
        public static string NormalizeSeparators(string path)
        {
            // Both slash kinds become the platform separator, so "a/b\c" gives "a\b\c" on Windows.
            return path.Replace('\\', Path.DirectorySeparatorChar)
                       .Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// 规范网络链接
        /// </summary>
        /// <param name="url">链接地址</param>
        /// <returns></returns>
        public static string NormalizeNetUrl(string url)
        {
            //确保链接地址以斜杠结尾
            if (!url.EndsWith('/'))
                return url + '/';
            return url;
        }

        /// <summary>
        /// 获取路径类型
        /// </summary>
        /// <param name="path">路径</param>
        public static PathType GetPathType(string path)
        {
            try
            {
                // GetFullPath resolves relative paths against the current directory. Its
                // ArgumentException for an empty path is not caught here.
                FileAttributes attributes = File.GetAttributes(Path.GetFullPath(path));
                return attributes.HasFlag(FileAttributes.Directory) ? PathType.FolderPath : PathType.FilePath;
            }
            catch (FileNotFoundException)
            {
                return PathType.NotFound;
            }
            catch (DirectoryNotFoundException)
            {
                return PathType.NotFound;
            }
            catch (UnauthorizedAccessException)
            {
                return PathType.AccessErrot;
            }
            catch (IOException)
            {
                // Placed after the two not-found cases because both derive from IOException. Any
                // other I/O failure maps to Error.
                return PathType.Error;
            }
        }
    }
}
