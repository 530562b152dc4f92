using EasyNetQ.Internals;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TextTranscoder.Helper
{
    /// <summary>
    /// Copies each queued source file into the target tree, re-encoded with the chosen encoding,
    /// across several thread-pool tasks that share one queue.
    /// </summary>
    class ENCODEConverter
    {
        EncodingInfo encodingInfo;
        string SourceFolder;
        string TargetFolder;

        public delegate void ShowProgressStatus(int iValue, string sText);
        AsyncQueue<string> _encodeQueue;
        readonly System.Threading.CancellationTokenSource _cancellationTokenSource;
        public ShowProgressStatus ShowprogressStatus;
        int FilesTotalCount;
        int CompletePercentage;

        public ENCODEConverter(AsyncQueue<string> encodeQueue, EncodingInfo encodingInfo, string sTargetFolder, string sSourceFolder,
            System.Threading.CancellationTokenSource cancellationTokenSource)
        {
            _encodeQueue = encodeQueue;
            // Captured once here; progress is measured against this starting count, so items added
            // later are not counted.
            FilesTotalCount = encodeQueue.Count;
            this.encodingInfo = encodingInfo;
            TargetFolder = sTargetFolder;
            SourceFolder = sSourceFolder;
            _cancellationTokenSource = cancellationTokenSource;
        }

        public void ConvertFiles()
        {
            ThreadPool.GetAvailableThreads(out int workThreads, out int availableThreads);
            // Starts at most two thirds of the free completion-port threads, and no more tasks
            // than there are queued files.
            availableThreads = (int)(availableThreads * (2.0 / 3.0));
            var taskList = new List<Task>();
            for (int index = 0; index < availableThreads && _encodeQueue.Count > 0; index++)
            {
                taskList.Add(Task.Run(async () => { await DoThreadActionAsync(); }));
            }
            // A task that throws, for example on a locked or unreadable file, stops there; once
            // every task has ended, the error is reported on the status line.
            Task.WhenAll(taskList).ContinueWith(t => ShowprogressStatus(CompletePercentage, "Conversion Failed: " + t.Exception!.InnerException!.Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        async Task DoThreadActionAsync()
        {
            while (_encodeQueue.Count != 0)
            {
                if (_cancellationTokenSource.IsCancellationRequested) { break; }

                // Another task may have taken the last file since Count was read.
                if (!_encodeQueue.TryDequeue(out var sSourceFilePath)) { break; }
                // Keeps the path relative to the source folder, also for a drive root such as E:\
                // that ends in a separator.
                var sTargetFilePath = Path.Combine(TargetFolder, Path.GetRelativePath(SourceFolder, sSourceFilePath));
                var sTargetDirectory = Path.GetDirectoryName(sTargetFilePath);

                // Paths that no longer exist as files are dequeued and skipped without writing
                // anything.
                if (File.Exists(sSourceFilePath))
                {
                    string sText;
                    try
                    {
                        // Text without a byte order mark is read as UTF-8 when it is valid UTF-8,
                        // and otherwise in the system's legacy ANSI code page.
                        sText = File.ReadAllText(sSourceFilePath, new UTF8Encoding(false, true));
                    }
                    catch (DecoderFallbackException)
                    {
                        sText = File.ReadAllText(sSourceFilePath, CodePagesEncodingProvider.Instance.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage)!);
                    }
                    if (!Directory.Exists(sTargetDirectory))
                    {
                        Directory.CreateDirectory(sTargetDirectory);
                    }

                    File.WriteAllText(sTargetFilePath, sText, encodingInfo.GetEncoding());
                }
            }

            lock (this)
            {
                // Float math keeps the ratio fractional before scaling; for example 10 total with
                // 7 left gives 30.
                CompletePercentage = (int)(((float)FilesTotalCount - _encodeQueue.Count) / FilesTotalCount * 100);
            }

            Dispatcher.CurrentDispatcher.Invoke(() =>
                ShowprogressStatus(CompletePercentage, $"{FilesTotalCount - _encodeQueue.Count} of {FilesTotalCount} is completed... Press 'Esc' Key to cancel..."));

            await Task.Delay(100);
        }
    }
}
