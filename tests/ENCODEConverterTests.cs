/*
 * Runs ENCODEConverter end to end against a fresh temporary folder tree for each test, as xUnit
 * builds a new instance per test. Each test queues source paths in an AsyncQueue, builds the
 * converter with UTF-16 as the target encoding, sets ShowprogressStatus and calls ConvertFiles.
 * The tests do not assume the output exists when ConvertFiles returns. They either wait on a
 * ManualResetEventSlim set from the progress callback or spin until the target files read back
 * with the expected bytes, each wait capped at ten seconds.
 */
using EasyNetQ.Internals;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TextTranscoder.Helper;
using Xunit;

namespace TextTranscoder.Tests
{
    /// <summary>
    /// Drives the converter the way MainWindow.InitiateConvertion does: a queue of paths, the
    /// chosen encoding, the target and source folders and a cancellation token source.
    /// </summary>
    public class ENCODEConverterTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp path keeps concurrent runs apart, and Dispose deletes the
        /// whole tree recursively.
        /// </summary>
        readonly string RootFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string SourceFolder;
        readonly string TargetFolder;
        /// <summary>
        /// First throws if no encoding is named "utf-16". The expected bytes are built from this
        /// same EncodingInfo, so they include its preamble.
        /// </summary>
        readonly EncodingInfo encodingInfo = Encoding.GetEncodings().First(en => en.Name == "utf-16");

        public ENCODEConverterTests()
        {
            SourceFolder = Path.Combine(RootFolder, "source");
            TargetFolder = Path.Combine(RootFolder, "target");
            // Creating "sub" also creates the source folder. The target folder is separate, so a
            // recursive listing of it shows only converter output.
            Directory.CreateDirectory(Path.Combine(SourceFolder, "sub"));
            Directory.CreateDirectory(TargetFolder);
        }

        public void Dispose()
        {
            Directory.Delete(RootFolder, true);
        }

        [Fact]
        public void ConvertFiles_WritesEveryQueuedFileUnderTargetInChosenEncoding()
        {
            // Fewer completion-port threads than files, so each task has to convert several files.
            ThreadPool.GetMaxThreads(out int workThreads, out int completionPortThreads);
            // Only the completion-port limit is lowered, to the processor count; the worker-thread
            // limit is passed back unchanged.
            ThreadPool.SetMaxThreads(workThreads, Environment.ProcessorCount);
            try
            {
                const string sText = "Grüße, naïve café – 你好";
                var lstSourceFiles = new List<string>();
                // The count always exceeds the thread limit. For example, 4 processors give 10
                // files, with even indexes in the source root and odd ones in "sub".
                for (int index = 0; index < 2 * Environment.ProcessorCount + 2; index++)
                {
                    lstSourceFiles.Add(Path.Combine(SourceFolder, index % 2 == 0 ? "" : "sub", $"file{index}.txt"));
                    File.WriteAllText(lstSourceFiles[index], sText);
                }

                var encodeQueue = new AsyncQueue<string>();
                // missing.txt is queued but never created. The listing check below requires that
                // it produces no target file and does not stop the other files.
                foreach (var sFileName in lstSourceFiles.Append(Path.Combine(SourceFolder, "missing.txt")))
                {
                    encodeQueue.Enqueue(sFileName);
                }
                var oEncConverter = new ENCODEConverter(encodeQueue, encodingInfo, TargetFolder, SourceFolder, new CancellationTokenSource());
                oEncConverter.ShowprogressStatus = (iValue, sStatus) => { };
                oEncConverter.ConvertFiles();

                var encoding = encodingInfo.GetEncoding();
                var expected = encoding.GetPreamble().Concat(encoding.GetBytes(sText)).ToArray();
                // Each target path keeps the source's relative path, so source/sub/file1.txt is
                // expected at target/sub/file1.txt.
                var lstTargetFiles = lstSourceFiles.Select(s => Path.Combine(TargetFolder, Path.GetRelativePath(SourceFolder, s))).ToList();
                // ReadOrNull gives null while a file is absent or still open, and "== true" treats
                // that null as not yet written.
                Assert.True(SpinWait.SpinUntil(() => lstTargetFiles.All(s => ReadOrNull(s)?.SequenceEqual(expected) == true), TimeSpan.FromSeconds(10)));
                Assert.Equal(lstTargetFiles.Order(), Directory.GetFiles(TargetFolder, "*", SearchOption.AllDirectories).Order());
            }
            finally
            {
                ThreadPool.SetMaxThreads(workThreads, completionPortThreads);
            }
        }

        [Fact]
        public void ConvertFiles_WritesNothingWhenCancelledBeforeStart()
        {
            var sFileName = Path.Combine(SourceFolder, "file.txt");
            File.WriteAllText(sFileName, "text");
            var encodeQueue = new AsyncQueue<string>();
            encodeQueue.Enqueue(sFileName);
            var cancellationTokenSource = new CancellationTokenSource();
            // The token is already cancelled before the converter is constructed.
            cancellationTokenSource.Cancel();
            var reported = new ManualResetEventSlim();

            var oEncConverter = new ENCODEConverter(encodeQueue, encodingInfo, TargetFolder, SourceFolder, cancellationTokenSource);
            oEncConverter.ShowprogressStatus = (iValue, sStatus) => reported.Set();
            oEncConverter.ConvertFiles();

            // Waiting for a progress report first means the converter has got as far as reporting,
            // so the empty-folder check is not made before any write could happen.
            Assert.True(reported.Wait(TimeSpan.FromSeconds(10)));
            Assert.Empty(Directory.GetFiles(TargetFolder, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void ConvertFiles_ReportsAFileThatCannotBeRead()
        {
            var sFileName = Path.Combine(SourceFolder, "locked.txt");
            File.WriteAllText(sFileName, "text");
            var reported = new ManualResetEventSlim();

            // FileShare.None keeps the file exclusively open until the using block ends. The wait
            // is inside the block, so the lock is still held while the converter tries to read.
            using (new FileStream(sFileName, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                ConvertFile(sFileName, SourceFolder, (iValue, sStatus) => { if (sStatus.Contains("locked.txt")) { reported.Set(); } });

                Assert.True(reported.Wait(TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public void ConvertFiles_ReadsTextThatIsNotUtf8InTheAnsiCodePage()
        {
            // The caller's culture is saved here and restored in the finally block, so other tests
            // are not affected.
            var culture = CultureInfo.CurrentCulture;
            // en-US uses code page 1252, where 0xFC is 'ü' and 0xDF is 'ß'.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            try
            {
                // The expected text is "Grüße", which the converter must get by reading these
                // bytes in the ANSI code page of the current culture.
                File.WriteAllBytes(Path.Combine(SourceFolder, "legacy.txt"), new byte[] { 0x47, 0x72, 0xFC, 0xDF, 0x65 });
                ConvertFile(Path.Combine(SourceFolder, "legacy.txt"), SourceFolder, (iValue, sStatus) => { });

                var encoding = encodingInfo.GetEncoding();
                var expected = encoding.GetPreamble().Concat(encoding.GetBytes("Grüße")).ToArray();
                Assert.True(SpinWait.SpinUntil(() => ReadOrNull(Path.Combine(TargetFolder, "legacy.txt"))?.SequenceEqual(expected) == true, TimeSpan.FromSeconds(10)));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ConvertFiles_KeepsTheRelativePathWhenTheSourceEndsInASeparator()
        {
            // A drive root such as E:\ is chosen with its separator.
            File.WriteAllText(Path.Combine(SourceFolder, "sub", "file.txt"), "text");
            // The separator is appended to the source folder, and the target must still appear
            // under "sub" and not one level off.
            ConvertFile(Path.Combine(SourceFolder, "sub", "file.txt"), SourceFolder + Path.DirectorySeparatorChar, (iValue, sStatus) => { });

            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(TargetFolder, "sub", "file.txt")), TimeSpan.FromSeconds(10)));
        }

        // Converts one file the way MainWindow.InitiateConvertion does.
        void ConvertFile(string sFileName, string sSourceFolder, ENCODEConverter.ShowProgressStatus showProgressStatus)
        {
            var encodeQueue = new AsyncQueue<string>();
            encodeQueue.Enqueue(sFileName);
            var oEncConverter = new ENCODEConverter(encodeQueue, encodingInfo, TargetFolder, sSourceFolder, new CancellationTokenSource());
            oEncConverter.ShowprogressStatus = showProgressStatus;
            oEncConverter.ConvertFiles();
        }

        // A file that is missing or still held open by its writer is not there yet.
        static byte[]? ReadOrNull(string sPath)
        {
            try
            {
                return File.ReadAllBytes(sPath);
            }
            catch (IOException)
            {
                // Only IOException is caught, so other failures such as access denial still fail
                // the test.
                return null;
            }
        }
    }
}
