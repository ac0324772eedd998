/*
 * Locates a book's PDF on disk and keeps stored book paths in step with where the files actually
 * are. It searches a library root folder in a fixed order: the stored path, then paths built from
 * the book's name, category and parent, then the stored path re-rooted under the library folder.
 * As a last resort it uses a shared, lock-guarded, case-insensitive index of every PDF found under
 * that root, rebuilt when the root changes or after two minutes. ResolvePdfPath and RelinkAllBooks
 * write any path they find back to the database. IsBookPdfAvailableFast answers from the index and
 * the stored path without searching.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using ObsaRex.Database;
using ObsaRex.Models;

namespace ObsaRex
{
    public static class PdfPathHelper
    {
        /// <summary>
        /// Root folder the index was built for. EnsureCache compares this with an exact ordinal
        /// string test, so "C:\PDF" and "C:\PDF\" count as different roots and force a rebuild.
        /// </summary>
        private static string _cachedBaseFolder = string.Empty;
        /// <summary>
        /// When the index was last rebuilt. DateTime.MinValue makes the next EnsureCache call
        /// rebuild it.
        /// </summary>
        private static DateTime _cacheTime = DateTime.MinValue;
        /// <summary>
        /// Maps both "name.pdf" and "name" to a full path, ignoring case. When two files share a
        /// name, the first one the traversal reaches keeps the entry.
        /// </summary>
        private static readonly Dictionary<string, string> _fileNameToFullPathMap = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards all three fields above. Monitor locks are re-entrant, so EnsureCache can call
        /// RefreshCache while it already holds this lock.
        /// </summary>
        private static readonly object _lock = new();

        /// <summary>
        /// مسح ذاكرة التخزين المؤقت
        /// </summary>
        public static void ClearCache()
        {
            lock (_lock)
            {
                // Resetting the folder and time as well as the map makes the next lookup rebuild
                // the index for whatever root it is given.
                _fileNameToFullPathMap.Clear();
                _cachedBaseFolder = string.Empty;
                _cacheTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// تحديث ذاكرة التخزين المؤقت
        /// </summary>
        public static void RefreshCache(string baseFolder)
        {
            lock (_lock)
            {
                _fileNameToFullPathMap.Clear();
                _cachedBaseFolder = baseFolder;
                // The folder and time are set before the existence check, so a missing folder is
                // cached as an empty index for two minutes rather than being rescanned on every
                // call.
                _cacheTime = DateTime.Now;

                if (string.IsNullOrWhiteSpace(baseFolder) || !Directory.Exists(baseFolder))
                    return;

                try
                {
                    // The scan goes up to six directory levels below the root. The lock is held
                    // for the whole scan, so lookups from other threads wait until it finishes.
                    foreach (var file in SafeEnumeratePdfFiles(baseFolder, 6))
                    {
                        string fileName = Path.GetFileName(file);
                        // Keys are added only if absent, so a later duplicate never overwrites the
                        // first path found.
                        if (!_fileNameToFullPathMap.ContainsKey(fileName))
                            _fileNameToFullPathMap[fileName] = file;

                        string fileNameWithoutExt = Path.GetFileNameWithoutExtension(file);
                        if (!_fileNameToFullPathMap.ContainsKey(fileNameWithoutExt))
                            _fileNameToFullPathMap[fileNameWithoutExt] = file;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// المرور الآمن على ملفات PDF مع تخطي مجلدات النظام
        /// </summary>
        private static IEnumerable<string> SafeEnumeratePdfFiles(string rootPath, int maxDepth = 6)
        {
            // An explicit stack is used instead of recursion. Directories are processed
            // depth-first, and siblings come out in the reverse of the order GetDirectories listed
            // them.
            var stack = new Stack<(string path, int depth)>();
            stack.Push((rootPath, 0));

            while (stack.Count > 0)
            {
                var (currentDir, depth) = stack.Pop();
                string[]? files = null;
                try
                {
                    // Folders that cannot be read are skipped silently. The walk still tries to
                    // descend into them below.
                    files = Directory.GetFiles(currentDir, "*.pdf");
                }
                catch { }

                if (files != null)
                {
                    foreach (var file in files)
                        yield return file;
                }

                // The root is depth 0. A directory at maxDepth still has its own PDFs listed but
                // is not descended into, so with 6 the files six levels down are the deepest
                // included.
                if (depth >= maxDepth)
                    continue;

                string[]? subDirs = null;
                try
                {
                    subDirs = Directory.GetDirectories(currentDir);
                }
                catch { }

                if (subDirs != null)
                {
                    foreach (var subDir in subDirs)
                    {
                        try
                        {
                            var dirInfo = new DirectoryInfo(subDir);
                            // Hidden and system directories are pruned, along with names beginning
                            // with "$" and the volume-information folder. Nothing beneath them is
                            // visited.
                            if ((dirInfo.Attributes & FileAttributes.Hidden) != 0 ||
                                (dirInfo.Attributes & FileAttributes.System) != 0 ||
                                dirInfo.Name.StartsWith("$") ||
                                dirInfo.Name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            stack.Push((subDir, depth + 1));
                        }
                        catch { }
                    }
                }
            }
        }

        private static void EnsureCache(string baseFolder)
        {
            lock (_lock)
            {
                // تحديث الذاكرة المؤقتة إذا تغيرت القاعدة أو مرت أكثر من دقيقتين
                if (_cachedBaseFolder != baseFolder || (DateTime.Now - _cacheTime).TotalSeconds > 120)
                {
                    RefreshCache(baseFolder);
                }
            }
        }

        /// <summary>
        /// يحاول العثور على ملف PDF للكتاب بثقة وقوة مع تحديث تلقائي للمسار
        /// </summary>
        public static string ResolvePdfPath(Book book, VelvivioDatabase database)
        {
            if (book == null) return string.Empty;

            // 1. إذا كان المسار المسجل في الكتاب يعمل، استخدمه مباشرة
            if (!string.IsNullOrWhiteSpace(book.Path) && File.Exists(book.Path))
            {
                return book.Path;
            }

            // 2. تحديد المجلد الجذر للمكتبة
            string baseFolder = database.GetSetting("PdfFolderPath");
            if (string.IsNullOrWhiteSpace(baseFolder) || !Directory.Exists(baseFolder))
            {
                // When the setting is empty or points to a missing folder, the search falls back
                // to a "PDF" folder beside the application.
                baseFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDF");
            }

            if (!Directory.Exists(baseFolder))
            {
                return string.Empty;
            }

            // 3. البحث الذكي عن الملف
            string foundPath = FindBookInFolder(book, baseFolder);

            if (!string.IsNullOrEmpty(foundPath) && File.Exists(foundPath))
            {
                // تحديث قاعدة البيانات بالمسار المكتشف الجديد (الإصلاح الذاتي)
                book.Path = foundPath;
                database.UpdateBookPath(book.Id, foundPath);
                return foundPath;
            }

            return string.Empty;
        }

        /// <summary>
        /// البحث عن ملف الكتاب داخل المجلد حسب نطاق أنماط الاسم والمجلدات علي معايير محددة
        /// </summary>
        public static string FindBookInFolder(Book book, string baseFolder)
        {
            if (book == null || string.IsNullOrWhiteSpace(baseFolder) || !Directory.Exists(baseFolder))
                return string.Empty;

            // Only the file name of the stored path is used here. A stored "E:\Old\Fiqh\a.pdf"
            // gives "a.pdf".
            string fileNameWithExt = !string.IsNullOrWhiteSpace(book.Path) ? Path.GetFileName(book.Path) : string.Empty;
            string bookName = book.Name?.Trim() ?? string.Empty;
            // A book named "Tafsir" is looked up as "Tafsir.pdf". A name already ending in ".PDF"
            // in any case is kept unchanged.
            string nameWithPdf = !string.IsNullOrEmpty(bookName) && !bookName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                ? bookName + ".pdf"
                : bookName;

            // 1. التحقق من الاسم المطابق المباشر في الجذر
            if (!string.IsNullOrEmpty(fileNameWithExt))
            {
                string p = Path.Combine(baseFolder, fileNameWithExt);
                if (File.Exists(p)) return p;
            }
            if (!string.IsNullOrEmpty(nameWithPdf))
            {
                string p = Path.Combine(baseFolder, nameWithPdf);
                if (File.Exists(p)) return p;
            }

            // 2. التحقق من مسار المجلدات الموجودة في بيانات الكتاب (Category / Parent)
            string category = book.Category?.Trim() ?? string.Empty;
            string parent = book.Parent?.Trim() ?? string.Empty;

            if (!string.IsNullOrEmpty(category))
            {
                if (!string.IsNullOrEmpty(parent))
                {
                    if (!string.IsNullOrEmpty(nameWithPdf))
                    {
                        // The most specific layout is tried first: root, then category, then
                        // parent, then the file.
                        string p = Path.Combine(baseFolder, category, parent, nameWithPdf);
                        if (File.Exists(p)) return p;
                    }
                    if (!string.IsNullOrEmpty(fileNameWithExt))
                    {
                        string p = Path.Combine(baseFolder, category, parent, fileNameWithExt);
                        if (File.Exists(p)) return p;
                    }
                }

                if (!string.IsNullOrEmpty(nameWithPdf))
                {
                    string p = Path.Combine(baseFolder, category, nameWithPdf);
                    if (File.Exists(p)) return p;
                }
                if (!string.IsNullOrEmpty(fileNameWithExt))
                {
                    string p = Path.Combine(baseFolder, category, fileNameWithExt);
                    if (File.Exists(p)) return p;
                }
            }

            // Parent is also tried directly under the root, with no category folder in between.
            if (!string.IsNullOrEmpty(parent))
            {
                if (!string.IsNullOrEmpty(nameWithPdf))
                {
                    string p = Path.Combine(baseFolder, parent, nameWithPdf);
                    if (File.Exists(p)) return p;
                }
                if (!string.IsNullOrEmpty(fileNameWithExt))
                {
                    string p = Path.Combine(baseFolder, parent, fileNameWithExt);
                    if (File.Exists(p)) return p;
                }
            }

            // 3. التحقق من مسار المجلدات النسبي للمسار المخزن أصلاً
            if (!string.IsNullOrWhiteSpace(book.Path))
            {
                try
                {
                    string rootDir = Path.GetPathRoot(book.Path);
                    string relative = !string.IsNullOrEmpty(rootDir)
                        ? book.Path.Substring(rootDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        : book.Path;

                    if (!string.IsNullOrEmpty(relative))
                    {
                        string p = Path.Combine(baseFolder, relative);
                        if (File.Exists(p)) return p;
                    }
                }
                catch { }
            }

            // 4. استخدام ذاكرة التخزين المؤقت الشاملة (Cache) السريعة لمطابقة الاسم في المجلدات
            EnsureCache(baseFolder);

            lock (_lock)
            {
                // Each index hit is re-checked on disk, because the index can be up to two minutes
                // old.
                if (!string.IsNullOrEmpty(fileNameWithExt) && _fileNameToFullPathMap.TryGetValue(fileNameWithExt, out string foundCached) && File.Exists(foundCached))
                    return foundCached;

                if (!string.IsNullOrEmpty(nameWithPdf) && _fileNameToFullPathMap.TryGetValue(nameWithPdf, out string foundCached2) && File.Exists(foundCached2))
                    return foundCached2;

                // The bare name matches the extension-less keys, so "Tafsir" can find "Tafsir.pdf"
                // wherever the file sits in the tree.
                if (!string.IsNullOrEmpty(bookName) && _fileNameToFullPathMap.TryGetValue(bookName, out string foundCached3) && File.Exists(foundCached3))
                    return foundCached3;

                // 5. البحث الاحتياطي باستخدام المعرف (BookID.pdf)
                if (book.Id > 0)
                {
                    // The last fallback is a file named after the numeric id, for example
                    // "42.pdf", tried only for positive ids.
                    if (_fileNameToFullPathMap.TryGetValue($"{book.Id}.pdf", out string foundById) && File.Exists(foundById))
                        return foundById;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// الحصول على المجلد الملزم النشط لتنزيل وحفظ الكتب
        /// </summary>
        public static string GetTargetPdfFolder(VelvivioDatabase database)
        {
            // A null database or an unset setting both lead to the default folder below.
            string configured = database?.GetSetting("PdfFolderPath")?.Trim();
            if (!string.IsNullOrWhiteSpace(configured))
            {
                if (Directory.Exists(configured))
                    return configured;

                // فحص صلاحية الدرايف ونظام الملفات
                try
                {
                    string root = Path.GetPathRoot(configured);
                    // A configured folder that does not exist is created only if its drive root
                    // exists and it is not the one fixed path listed here. Otherwise the default
                    // is used.
                    if (!string.Equals(configured, @"D:\Maktabat\Velvivio\PDF", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrEmpty(root) && Directory.Exists(root))
                    {
                        Directory.CreateDirectory(configured);
                        return configured;
                    }
                }
                catch { }
            }

            string defaultFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDF");
            try
            {
                Directory.CreateDirectory(defaultFolder);
            }
            catch { }
            // The default folder is returned even if creating it failed.
            return defaultFolder;
        }

        /// <summary>
        /// التحقق السريع من توفر ملف PDF للكتاب عبر ذاكرة التخزين المؤقت
        /// </summary>
        public static bool IsBookPdfAvailableFast(Book book, string baseFolder, Dictionary<string, bool>? existingDirsCache = null)
        {
            if (book == null) return false;

            if (!string.IsNullOrWhiteSpace(baseFolder))
            {
                EnsureCache(baseFolder);

                string fileName = !string.IsNullOrEmpty(book.Path) ? Path.GetFileName(book.Path) : string.Empty;
                string bookName = book.Name ?? string.Empty;
                string nameWithPdf = !string.IsNullOrEmpty(bookName) && !bookName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                    ? bookName + ".pdf"
                    : bookName;

                lock (_lock)
                {
                    if (!string.IsNullOrEmpty(fileName) && _fileNameToFullPathMap.ContainsKey(fileName))
                        return true;

                    if (!string.IsNullOrEmpty(nameWithPdf) && _fileNameToFullPathMap.ContainsKey(nameWithPdf))
                        return true;

                    if (!string.IsNullOrEmpty(bookName) && _fileNameToFullPathMap.ContainsKey(bookName))
                        return true;

                    if (book.Id > 0)
                    {
                        if (_fileNameToFullPathMap.ContainsKey($"{book.Id}.pdf"))
                            return true;
                    }
                }
            }

            // فحص المسار المخزن الأصلي مع استخدام ذاكرة تخزين المجلدات المؤقتة في القوائم الكبيرة
            if (!string.IsNullOrWhiteSpace(book.Path))
            {
                try
                {
                    string? dir = Path.GetDirectoryName(book.Path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        bool dirExists;
                        // The caller-owned dictionary memoises Directory.Exists per directory
                        // across many books, so a long list that shares a few missing folders
                        // probes each folder once. Its key comparison is whatever the caller
                        // chose.
                        if (existingDirsCache != null)
                        {
                            if (!existingDirsCache.TryGetValue(dir, out dirExists))
                            {
                                dirExists = Directory.Exists(dir);
                                existingDirsCache[dir] = dirExists;
                            }
                        }
                        else
                        {
                            dirExists = Directory.Exists(dir);
                        }

                        // When the directory is missing, File.Exists is skipped.
                        if (dirExists && File.Exists(book.Path))
                            return true;
                    }
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// إعادة الربط الشامل للكتب (مجموعة بيانات ضخمة)
        /// </summary>
        public static (int relinkedCount, int totalBooks) RelinkAllBooks(VelvivioDatabase database, string newBasePath, Action<int, int>? progressCallback = null)
        {
            if (string.IsNullOrWhiteSpace(newBasePath) || !Directory.Exists(newBasePath))
                return (0, 0);

            // Rebuilding up front means the EnsureCache inside each FindBookInFolder call finds
            // the same root and reuses this index. A run longer than two minutes will still
            // trigger a rebuild partway through.
            RefreshCache(newBasePath);

            var books = database.GetAllBooksFlat();
            int relinked = 0;

            var batchUpdate = new List<(int id, string newPath)>();

            for (int i = 0; i < books.Count; i++)
            {
                var book = books[i];
                string found = FindBookInFolder(book, newBasePath);

                if (!string.IsNullOrEmpty(found) && File.Exists(found))
                {
                    // The in-memory books are updated as they are found, but the database is
                    // written only once, after the loop.
                    book.Path = found;
                    batchUpdate.Add((book.Id, found));
                    relinked++;
                }

                // Progress is reported every 50 books and on the last one. For 120 books the
                // callback receives 50, 100 and 120. An empty list produces no callbacks and
                // returns (0, 0).
                if ((i + 1) % 50 == 0 || i == books.Count - 1)
                {
                    progressCallback?.Invoke(i + 1, books.Count);
                }
            }

            if (batchUpdate.Count > 0)
            {
                database.UpdateBookPathsBatch(batchUpdate);
            }

            return (relinked, books.Count);
        }
    }
}
