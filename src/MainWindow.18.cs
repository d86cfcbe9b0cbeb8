/*
 * Fetches one requested music source into a fresh temporary folder and uploads it to the room.
 * Both the download and the upload share one 65-second limit. Any error is swallowed, so the
 * method never throws to its caller. The folder is always removed. If the attempt fails and the
 * caller has not cancelled, a failure report is sent to the server.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        private async Task RequestMusicDownloadAsync(ApiClient api, string roomId, MusicSourceRequestDto request, CancellationToken cancellationToken)
        {
            string staging = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A new GUID folder per attempt keeps concurrent attempts apart. It is built from
                // the full temp path so the directory comparison below matches exactly.
                staging = Path.Combine(Path.GetFullPath(Path.GetTempPath()), "QuaroNiaMusic-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                using (var timedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timedCts.CancelAfter(TimeSpan.FromSeconds(65));
                    string localPath = await MusicSourceDownloader.DownloadAsync(request.video_id, staging, timedCts.Token).ConfigureAwait(false);
                    localPath = Path.GetFullPath(localPath);
                    // The downloaded file must sit directly in this attempt's folder and must not
                    // be a reparse point. Otherwise the IOException sends control to the failure
                    // path.
                    if (!string.Equals(Path.GetDirectoryName(localPath), staging, StringComparison.OrdinalIgnoreCase)
                        || (File.GetAttributes(localPath) & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new IOException("O arquivo de áudio não pertence à pasta desta tentativa.");
                    }
                    using (FileStream stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    {
                        await api.UploadMusicSourceAsync(roomId, request.entry_id, stream, timedCts.Token).ConfigureAwait(false);
                    }
                }
                // Returning here skips the failure report, while the finally block still deletes
                // the folder.
                return;
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    // The folder is deleted recursively only if it is not a reparse point. IO and
                    // access errors are ignored so that cleanup never changes the outcome.
                    if (staging != null && Directory.Exists(staging)
                        && (File.GetAttributes(staging) & FileAttributes.ReparsePoint) == 0)
                    {
                        Directory.Delete(staging, true);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            // This is reached only after a failure. A timeout from the 65-second limit still
            // counts as a failure here, because only the caller's token is checked.
            if (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using (CancellationTokenSource failureCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        // The report gets its own 5-second limit, and any error it raises is
                        // ignored.
                        failureCancel.CancelAfter(TimeSpan.FromSeconds(5));
                        await api.ReportMusicSourceFailureAsync(roomId, request.entry_id, failureCancel.Token).ConfigureAwait(false);
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
