/*
 * Runs a per-item async image job over a list with bounded parallelism. A task starts for every
 * request at once, but each waits on a shared semaphore before calling processOne, so at most
 * MaxConcurrency jobs run together. Each job writes into its own array slot, which keeps request
 * order without locking.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WPFPasterEditor.ImagePipeline
{
    /// <summary>
    /// Runs one image job per request with at most MaxConcurrency at once; results keep the order
    /// of the requests, and progress reports (done, total) after each job.
    /// </summary>
    public sealed class BatchProductImageProcessor
    {
        public BatchProductImageProcessor(int maxConcurrency)
        {
            // Zero or negative input becomes 1, since a semaphore with no slots would never admit
            // a job.
            MaxConcurrency = Math.Max(1, maxConcurrency);
        }

        public int MaxConcurrency { get; }

        public async Task<IReadOnlyList<ProductImageResult>> RunAsync(
            IList<ProductImageRequest> requests,
            Func<ProductImageRequest, CancellationToken, Task<ProductImageResult>> processOne,
            Action<int, int> progress,
            CancellationToken cancellationToken)
        {
            var results = new ProductImageResult[requests.Count];
            int done = 0;
            using (var gate = new SemaphoreSlim(MaxConcurrency))
            {
                var tasks = new Task[requests.Count];
                for (int i = 0; i < requests.Count; i++)
                {
                    int index = i;
                    tasks[i] = Task.Run(async () =>
                    {
                        // Cancellation while waiting throws here, and Task.WhenAll then passes it
                        // on to the caller.
                        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            results[index] = await processOne(requests[index], cancellationToken).ConfigureAwait(false);
                        }
                        finally
                        {
                            gate.Release();
                        }
                        // Reported after the slot is released. The count is incremented
                        // atomically, so with 4 requests the values 1 to 4 each appear once, but
                        // calls come from thread-pool threads and a UI handler must marshal them.
                        progress?.Invoke(Interlocked.Increment(ref done), requests.Count);
                    }, cancellationToken);
                }
                // If any job throws, WhenAll rethrows and no results are returned. An empty
                // request list completes at once with an empty array.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            return results;
        }
    }
}
