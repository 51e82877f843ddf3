/*
 * Downloads one URL to a file path inside a coroutine, creating the target folder first if it is
 * missing. A WebClient runs the transfer asynchronously while the iterator yields once per frame
 * until its completion event sets a shared flag. Progress and errors are reported as text through
 * the progress handler, keyed by the caller's token. The outcome is written into an optional
 * DownloadResult, since an iterator cannot return a value.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net;
using CalsaNor.Installer.Runtime.Utility;

namespace CalsaNor.Installer.Model
{
    public static class DownloadFile
    {
        /// <summary>
        /// Filled in only after the coroutine finishes; callers read didSucceed once their yield on
        /// downloadFile returns.
        /// </summary>
        public class DownloadResult
        {
            public bool didSucceed;
        }
        
        public static IEnumerator downloadFile(string url, string destinationFilePath,
            string downloadToken, DownloadProgressUpdatedEventHandler downloadProgressEventHandler = null, DownloadCompletedEventHandler downloadFinishedEventHandler = null, DownloadResult downloadResult = null)
        {
            string destinationFolderPath =
                PathExtensions.getPlatformSafeParentFolderPath(destinationFilePath);

            if (!Directory.Exists(destinationFolderPath))
            {
                Directory.CreateDirectory(destinationFolderPath);
            }

            bool completed = false;
            using WebClient client = new WebClient();

            if (downloadProgressEventHandler != null)
            {
                client.DownloadProgressChanged +=
                    (object sender, DownloadProgressChangedEventArgs args) =>
                    {
                        downloadProgressEventHandler?.Invoke(downloadToken,
                            $"Downloading ({args.ProgressPercentage}%)");
                    };
            }

            bool downloadSucceeded = false;

            client.DownloadFileCompleted += (object sender, AsyncCompletedEventArgs args) =>
            {
                completed = true;
                // On error the message goes to the progress handler and the finished handler is
                // not called.
                if (args.Error != null)
                {
                    downloadSucceeded = false;
                    downloadProgressEventHandler?.Invoke(downloadToken,
                        args.Error.Message);
                }
                else
                {
                    downloadSucceeded = true;
                    if (downloadFinishedEventHandler != null)
                    {
                        downloadFinishedEventHandler(downloadToken, args);
                    }
                }
            };

            client.DownloadFileAsync(new Uri(url), destinationFilePath);

            // Polls the flag the completion callback sets, yielding null so the caller's frame
            // loop keeps running meanwhile.
            while (!completed)
            {
                yield return null;
            }

            if (downloadResult != null)
            {
                downloadResult.didSucceed = downloadSucceeded;
            }
        }
    }
}
