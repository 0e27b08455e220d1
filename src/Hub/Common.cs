using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http;

namespace CYLAREX.VALRINEX.Hub
{
    /// <summary>
    /// Runs an action once, when disposed.
    /// </summary>
    public class ScopedDisposable : IDisposable
    {
        private Action? onDispose;

        public ScopedDisposable(Action onDispose)
        {
            this.onDispose = onDispose;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref onDispose, null)?.Invoke();
        }
    }

    /// <summary>
    /// A stopwatch that gives the time of each lap.
    /// </summary>
    public class LapTimeWatch
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private long lastLap;

        private LapTimeWatch()
        {
        }

        public static LapTimeWatch StartNew()
        {
            return new LapTimeWatch();
        }

        /// <summary>
        /// Milliseconds since the previous lap (or since the start for the first lap).
        /// </summary>
        public long LapMilliseconds()
        {
            var now = stopwatch.ElapsedMilliseconds;
            var lap = now - lastLap;
            lastLap = now;
            return lap;
        }
    }

    public static class CommonExtensions
    {
        public static T DeserializeJsonString<T>(this string json)
        {
            return JsonSerializer.Deserialize<T>(json)!;
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? src)
        {
            return src == null || !src.Any();
        }

        /// <summary>
        /// Pairs the keys of a and b: a key of a comes with itself when b also has it, or with
        /// null; then each key only in b comes as (null, key). Keys of a come first; null keys
        /// and repeats are skipped.
        /// </summary>
        public static IEnumerable<(T? l, T? r)> ComparedZip<T>(this IEnumerable<T?>? a, IEnumerable<T?>? b)
        {
            var left = (a ?? []).Where(x => x is not null).Distinct().ToList();
            var right = (b ?? []).Where(x => x is not null).Distinct().ToList();
            var rightSet = right.ToHashSet();
            var leftSet = left.ToHashSet();
            foreach (var x in left)
            {
                yield return (x, rightSet.Contains(x) ? x : default);
            }
            foreach (var x in right.Where(x => !leftSet.Contains(x)))
            {
                yield return (default, x);
            }
        }

        /// <summary>
        /// Runs action for each item of src with its index, at most concurrency at a time. src is
        /// enumerated by one producer, at most bufferSize items ahead of the actions. The first
        /// exception (of the enumeration or of an action) is rethrown.
        /// </summary>
        public static void PipelineTask<T>(this IEnumerable<T> src, int bufferSize, Action<T, int> action, int concurrency)
        {
            src.PipelineTaskAsync(bufferSize, action, concurrency).GetAwaiter().GetResult();
        }

        public static async Task PipelineTaskAsync<T>(this IEnumerable<T> src, int bufferSize, Action<T, int> action, int concurrency)
        {
            var channel = Channel.CreateBounded<(T item, int index)>(Math.Max(1, bufferSize));
            using var cts = new CancellationTokenSource();
            var workers = Enumerable.Range(0, Math.Max(1, concurrency)).Select(_ => Task.Run(async () =>
            {
                try
                {
                    await foreach (var (item, index) in channel.Reader.ReadAllAsync(cts.Token).ConfigureAwait(false))
                    {
                        action(item, index);
                    }
                }
                catch
                {
                    cts.Cancel();
                    throw;
                }
            })).ToArray();

            Exception? error = null;
            try
            {
                var i = 0;
                foreach (var item in src)
                {
                    await channel.Writer.WriteAsync((item, i++), cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // an action failed; its exception is rethrown below
            }
            catch (Exception ex)
            {
                error = ex;
                cts.Cancel();
            }
            channel.Writer.TryComplete();

            try
            {
                await Task.WhenAll(workers).ConfigureAwait(false);
            }
            catch
            {
                // picked below: the enumeration's exception, else the first failed action's
            }
            error ??= workers.FirstOrDefault(x => x.IsFaulted)?.Exception!.InnerException;
            if (error != null)
            {
                ExceptionDispatchInfo.Throw(error);
            }
        }

        /// <summary>
        /// The "sid" claim of the request's user; null without a request or claim.
        /// </summary>
        public static string? GetSidFromJwt(this HttpContext? ctx)
        {
            return ctx?.User?.FindFirst("sid")?.Value;
        }
    }
}
