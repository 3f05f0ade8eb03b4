namespace PriteVik.Shared;

public static class SessionRefreshLock
{
    private const string SemaphoreName = @"Local\PriteVik.Solvar.SessionRefresh.v1";

    public static async System.Threading.Tasks.Task<IDisposable> AcquireAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        var semaphore = new System.Threading.Semaphore(1, 1, SemaphoreName);
        try
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                do
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                while (!semaphore.WaitOne(TimeSpan.FromMilliseconds(200)));
            }, cancellationToken).ConfigureAwait(false);
            return new Lease(semaphore);
        }
        catch
        {
            semaphore.Dispose();
            throw;
        }
    }

    private sealed class Lease : IDisposable
    {
        private System.Threading.Semaphore? _semaphore;

        public Lease(System.Threading.Semaphore semaphore) => _semaphore = semaphore;

        public void Dispose()
        {
            var semaphore = System.Threading.Interlocked.Exchange(ref _semaphore, null);
            if (semaphore is null) return;
            try { semaphore.Release(); }
            catch (ObjectDisposedException) { }
            semaphore.Dispose();
        }
    }
}
