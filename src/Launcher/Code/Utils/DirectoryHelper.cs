/*
 * Copies a directory tree asynchronously with byte-level progress, and grants write access on a
 * folder. CopyDirectoryAsync first sums the source size with the recursive CalculateDirectorySize
 * and reports (0, total). It then walks the tree breadth-first with a queue of source/destination
 * pairs, passing each destination folder to PathHelper.CheckAndCompletePath before copying its
 * files through FileHelper.CopyFileAsync. Cancellation goes through a CancellationTokenSource,
 * which is taken from CancellationTokenSourcePool when the caller passes null and handed back in
 * the finally block.
 */
namespace Launcher.Code.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.AccessControl;
    using System.Threading;
    using System.Threading.Tasks;

    public static class DirectoryHelper
    {
        /// <summary>
        /// 将指定路径的文件夹拷贝到目标路径
        /// </summary>
        /// <param name="sourceDir">源文件夹路径</param>
        /// <param name="targetDir">目标文件夹路径</param>
        /// <param name="cts">取消令牌源，置为null会自动创建（结束时会自动释放）</param>
        /// <param name="onProgress">进度回调</param>
        /// <param name="filesPerMillsecond">每30ms拷贝文件数量</param>
        /// <exception cref="DirectoryNotFoundException"></exception>
        /// <exception cref="OperationCanceledException"></exception>
        /// <exception cref="Exception"></exception>
        public static async Task CopyDirectoryAsync(string sourceDir, string targetDir, CancellationTokenSource cts, Action<long, long> onProgress = null, int filesPerMillsecond = 30)
        {
            sourceDir = Path.GetFullPath(sourceDir).TrimEnd(Path.DirectorySeparatorChar);
            targetDir = Path.GetFullPath(targetDir);

            if (!Directory.Exists(sourceDir))
            {
                throw new DirectoryNotFoundException(nameof(sourceDir));
            }

            bool _createCts = false;
            // A caller-supplied source is neither registered nor returned here. Only a source
            // created at this point is returned in finally, even when the copy fails or is
            // cancelled.
            if (cts == null)
            {
                cts = CancellationTokenSourcePool.TakeCts();
                _createCts = true;
            }
            
            // The total is measured before copying starts and is passed unchanged with every
            // progress report.
            long _totalBytes = CalculateDirectorySize(sourceDir);
            long _copiedBytes = 0;

            onProgress?.Invoke(0, _totalBytes);
            PathHelper.CheckAndCompletePath(targetDir, false);

            Queue<(string, string)> _queue = new Queue<(string, string)>();
            _queue.Enqueue((sourceDir, targetDir));
            
            int _processedThisSecond = 0;

            try
            {
                while (_queue.Count > 0)
                {
                    // Cancellation is checked here once per directory. Within a directory it
                    // relies on the token passed to each file copy.
                    cts.Token.ThrowIfCancellationRequested();
                                
                    var (currentSource, currentDest) = _queue.Dequeue();
                    PathHelper.CheckAndCompletePath(currentDest, false);
                                
                    // Subdirectories are queued rather than recursed into, so every file of one
                    // level is copied before any file of the next: root files first, then those of
                    // a/ and b/, then their children.
                    foreach (string subDir in Directory.GetDirectories(currentSource))
                    {
                        string subDirName = Path.GetFileName(subDir);
                        _queue.Enqueue((subDir, Path.Combine(currentDest, subDirName)));
                    }
                                
                    foreach (string file in Directory.GetFiles(currentSource))
                    {
                        string destFile = Path.Combine(currentDest, Path.GetFileName(file));
                        long _fileSize = new FileInfo(file).Length;
                                    
                        await FileHelper.CopyFileAsync(file, destFile, cts, bytesCopied =>
                        {
                            // Each value reported by the file copy is added to the running total
                            // before the caller is told the new pair.
                            _copiedBytes += bytesCopied;
                            onProgress?.Invoke(_copiedBytes, _totalBytes);
                        });
                                    
                        // After every filesPerMillsecond files the loop yields for 30 ms, so with
                        // the default of 30, files 30, 60 and 90 each trigger a pause. A value of
                        // zero or below pauses after every file.
                        if (++_processedThisSecond >= filesPerMillsecond)
                        {
                            _processedThisSecond = 0;
                            await Task.Delay(30);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw; // 保持异常透明度
            }
            catch (Exception)
            {
                throw; // 重新抛出以便上层处理
            }
            finally
            {
                if (_createCts)
                {
                    CancellationTokenSourcePool.ReturnCts(cts);
                }
            }
        }

        /// <summary>
        /// Adds an Allow rule granting Write to the Everyone group, applying to the folder, its
        /// subfolders and its files, on top of the rules already present.
        /// </summary>
        public static void SetFolderWritable(string path)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            DirectorySecurity dirSecurity = dirInfo.GetAccessControl();
            FileSystemAccessRule rule = new FileSystemAccessRule(
                "Everyone",
                FileSystemRights.Write,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);
            dirSecurity.AddAccessRule(rule);
            dirInfo.SetAccessControl(dirSecurity);
        }
        
        /// <summary>
        /// Sums the file lengths in this folder and recurses into each subfolder; an empty tree
        /// yields 0.
        /// </summary>
        private static long CalculateDirectorySize(string path)
        {
            long totalSize = 0;
            foreach (string file in Directory.GetFiles(path))
            {
                totalSize += new FileInfo(file).Length;
            }
            foreach (string subDir in Directory.GetDirectories(path))
            {
                totalSize += CalculateDirectorySize(subDir);
            }
            return totalSize;
        }
    }
}
