/*
 * Records when database initialization has finished, both as a flag for polling and as a task that
 * callers can await until it completes.
 */
namespace OBTARIX.WebCore;

internal class AppInitializationState : IAppInitializationState
{
    private readonly TaskCompletionSource<bool> _databaseInitializationTcs;

    public AppInitializationState()
    {
        _databaseInitializationTcs = new TaskCompletionSource<bool>();
    }

    public bool IsDatabaseInitialized { get; private set; }
    public Task DatabaseInitializationTask => _databaseInitializationTcs.Task;

    public void MarkDatabaseInitialized()
    {
        IsDatabaseInitialized = true;
        // TrySetResult rather than SetResult, so a second call to MarkDatabaseInitialized does not
        // throw.
        _databaseInitializationTcs.TrySetResult(true);
    }
}
