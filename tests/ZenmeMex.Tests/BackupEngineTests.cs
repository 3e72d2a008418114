/*
 * Tests of BackupEngine.RunBackup on trees made in a temporary folder: incremental and full runs,
 * a locked source, the four kinds of exclusion rule, a missing source, a cancelled run and the
 * parallel copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZenmeMex.Models;
using ZenmeMex.Services;

namespace ZenmeMex.Tests
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so every test gets its own tree
    /// under a fresh `_root` and loses it in `Dispose`.
    /// </summary>
    public class BackupEngineTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so tests running at the same time
        /// never share a folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "zenmemex_engine_" + Guid.NewGuid().ToString("N"));
        private readonly string _source;
        private readonly string _destination;

        public BackupEngineTests()
        {
            // BackupEngine reads a rule that holds a drive separator as an absolute path; on Linux
            // a folder named C: gives the sources one, as a Windows temporary folder has.
            _source = Path.Combine(_root, Path.DirectorySeparatorChar == '/' ? "C:" : string.Empty, "Documents");
            // The destination lies beside the source folder, not inside it, so no run copies its
            // own output.
            _destination = Path.Combine(_root, "dest");
            // These three files at three depths are where the counts of 3 in the tests come from;
            // later tests add files on top of them.
            Write("a.txt", "alpha");
            Write(Path.Combine("sub", "b.txt"), "bravo");
            Write(Path.Combine("sub", "deep", "c.txt"), "charlie");
        }

        public void Dispose()
        {
            // Cleanup failures, such as a file still held open, are swallowed so that they never
            // fail a test.
            try { Directory.Delete(_root, true); } catch { }
        }

        private void Write(string relative, string text)
        {
            string path = Path.Combine(_source, relative);
            // Creates any missing parent folders first, so callers can pass nested paths such as
            // "sub/deep/c.txt".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Builds a task whose only source is the `Documents` folder; the mode defaults to
        /// incremental.
        /// </summary>
        private BackupTask Task(BackupMode mode = BackupMode.Incremental)
        {
            var task = new BackupTask { Name = "Test", Mode = mode };
            task.SourcePaths.Add(_source);
            return task;
        }

        private static string[] Tree(string folder)
        {
            // Each entry is the path relative to `folder` (leading separator kept) plus "=" and
            // the content, for example "/sub/b.txt=bravo". Ordinal sorting makes two trees compare
            // equal whatever order the files are listed in.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(folder.Length) + "=" + File.ReadAllText(f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// A folder source is expected to land in a subfolder of the destination named after its
        /// last segment.
        /// </summary>
        private string Copied => Path.Combine(_destination, "Documents");

        [Fact]
        public void IncrementalRunsCopyTheTreeThenOnlyWhatChanged()
        {
            var engine = new BackupEngine();

            var first = engine.RunBackup(Task(), _destination, CancellationToken.None);
            Assert.Equal(3, first.FilesCopied);
            Assert.Equal(Tree(_source), Tree(Copied));

            // Only b.txt changes, so the next incremental run should copy 1 file and skip the
            // other 2.
            Write(Path.Combine("sub", "b.txt"), "bravo changed");
            var second = engine.RunBackup(Task(), _destination, CancellationToken.None);

            Assert.Equal(1, second.FilesCopied);
            Assert.Equal(2, second.FilesSkippedUnchanged);
            Assert.Equal(0, second.ErrorsCount);
            Assert.Equal(Tree(_source), Tree(Copied));

            // A changed source that another program holds locked is an error, and its earlier
            // copy stays in the backup.
            Write("a.txt", "alpha changed");
            // FileShare.None stops the engine from opening a.txt. The stream is closed at the end
            // of the using block, before the copy is read below.
            using (new FileStream(Path.Combine(_source, "a.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                var locked = engine.RunBackup(Task(), _destination, CancellationToken.None);
                Assert.Equal(1, locked.ErrorsCount);
            }
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(Copied, "a.txt")));
        }

        [Fact]
        public void FullRunCopiesEveryFileAgain()
        {
            var engine = new BackupEngine();
            // A first incremental run leaves up-to-date copies, so the full run copying all 3
            // again shows that Full ignores them.
            engine.RunBackup(Task(), _destination, CancellationToken.None);

            var full = engine.RunBackup(Task(BackupMode.Full), _destination, CancellationToken.None);

            Assert.Equal(3, full.FilesCopied);
            Assert.Equal(0, full.FilesSkippedUnchanged);
        }

        [Fact]
        public void ExclusionRulesLeaveOutFoldersByNameAndPathAndFilesByExtensionAndWildcard()
        {
            // Of the six added files, four must be left out: lib.js by folder name, old.TMP by
            // "*.tmp" despite the different case, ~$rapport.docx by wildcard, and secret.txt by
            // full folder path.
            Write(Path.Combine("node_modules", "lib.js"), "x");
            Write(Path.Combine("sub", "old.TMP"), "x");
            Write(Path.Combine("sub", "~$rapport.docx"), "x");
            Write(Path.Combine("sub", "rapport.docx"), "keep");
            Write(Path.Combine("private", "secret.txt"), "x");
            // "privateer" starts with "private"; keeping it shows that the path rule matches a
            // whole folder name, not a text prefix.
            Write(Path.Combine("privateer", "open.txt"), "keep");
            var task = Task();
            task.ExcludedFolders.Add("node_modules");
            task.ExcludedFolders.Add(Path.Combine(_source, "private"));
            task.ExcludedExtensions.Add("*.tmp");
            task.ExcludedExtensions.Add("~$*.docx");

            var stats = new BackupEngine().RunBackup(task, _destination, CancellationToken.None);

            // Backslashes are turned into slashes so that the same expected list holds on Windows
            // and Linux.
            Assert.Equal(new[] { "/a.txt=alpha", "/privateer/open.txt=keep", "/sub/b.txt=bravo", "/sub/deep/c.txt=charlie", "/sub/rapport.docx=keep" },
                Tree(Copied).Select(f => f.Replace('\\', '/')));
            Assert.Equal(4, stats.FilesExcluded);
        }

        [Fact]
        public void MissingSourceCountsAnErrorAndTheOtherSourcesAreCopied()
        {
            var task = Task();
            // The missing source is put first, so the test also shows that the sources after it
            // are still processed.
            task.SourcePaths.Insert(0, Path.Combine(_root, "absent"));
            // A single file as source is expected to go straight into the destination root. That
            // is why FilesCopied is 4 (3 from the folder plus this file), and why a.txt is read
            // from `_destination` below.
            task.SourcePaths.Add(Path.Combine(_source, "a.txt"));
            var errors = new List<BackupErrorItem>();
            var engine = new BackupEngine();
            // The method group `errors.Add` collects every error item the engine raises.
            engine.ErrorEmitted += errors.Add;

            var stats = engine.RunBackup(task, _destination, CancellationToken.None);

            Assert.Equal(1, stats.ErrorsCount);
            Assert.Equal(Path.Combine(_root, "absent"), Assert.Single(errors).SourcePath);
            Assert.Equal(4, stats.FilesCopied);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_destination, "a.txt")));
        }

        [Fact]
        public void CancelledRunLeavesNoPartialFile()
        {
            // 4 MiB of zeros (4,194,304 bytes), so cancelling after the first 512 KB stops the
            // copy an eighth of the way in.
            File.WriteAllBytes(Path.Combine(_source, "big.bin"), new byte[4 * 1024 * 1024]);
            var task = new BackupTask { Name = "Big" };
            task.SourcePaths.Add(Path.Combine(_source, "big.bin"));
            var cancellation = new CancellationTokenSource();
            var engine = new BackupEngine();
            // The first report inside the file comes after 512 KB have been written.
            engine.DetailedProgressUpdated += info => cancellation.Cancel();

            var stats = engine.RunBackup(task, _destination, cancellation.Token);

            Assert.True(cancellation.IsCancellationRequested);
            // The file source would land in the destination root, so checking there shows that no
            // partial file was left behind.
            Assert.False(File.Exists(Path.Combine(_destination, "big.bin")));
            Assert.Equal(0, stats.FilesCopied);
            // A cancelled file counts neither as copied nor as an error.
            Assert.Equal(0, stats.ErrorsCount);
        }

        [Fact]
        public void ParallelCopyGivesTheSameTree()
        {
            // 40 more files plus the 3 from the constructor make the 43 copies expected below.
            for (int i = 0; i < 40; i++) Write(Path.Combine("many", "f" + i + ".txt"), "file " + i);
            var task = Task();
            task.EnableParallelCopy = true;

            var stats = new BackupEngine().RunBackup(task, _destination, CancellationToken.None);

            Assert.Equal(43, stats.FilesCopied);
            Assert.Equal(Tree(_source), Tree(Copied));
        }
    }
}
