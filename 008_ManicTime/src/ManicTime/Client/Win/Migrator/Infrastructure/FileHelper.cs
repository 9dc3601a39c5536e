/*
 * Copies a file asynchronously, reporting the running byte count to a callback and honouring
 * cancellation. CopyAsync opens both files and hands the streams to the CopyToAsync extension,
 * which moves data chunk by chunk.
 */
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System;

namespace ManicTime.Client.Win.Migrator.Infrastructure
{
    public static class FileHelper
    {
        public static async Task CopyAsync(string sourceFileName, string destinationFileName, bool overwrite, Action<long> progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // FileShare.ReadWrite lets the source open even while another process still has it
            // open for writing.
            using (var source = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // With overwrite, FileMode.Create truncates an existing destination; without it,
                // CreateNew throws an IOException if the file already exists.
                using (var destination = overwrite ? new FileStream(destinationFileName, FileMode.Create) : new FileStream(destinationFileName, FileMode.CreateNew))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await source.CopyToAsync(destination, progress, cancellationToken);
                }
            }
        }

        public static async Task CopyToAsync(this Stream source, Stream destination, Action<long> progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // 81920 bytes is the largest amount requested per read.
            var buffer = new byte[81920];
            var totalBytes = 0L;
            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalBytes += bytesRead;
                // The callback gets the cumulative total, not the chunk size: a 200,000-byte file
                // read in full chunks reports 81920, 163840, then 200000.
                progress?.Invoke(totalBytes);
            }
        }
    }
}
