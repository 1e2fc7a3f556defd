/*
 * Holds one static semaphore with a count of one, so each acquirer gets exclusive access until it
 * releases.
 */
namespace PrivoTra.Services;

internal static class LibraryMutationCoordinator
{
    internal static SemaphoreSlim Gate { get; } = new(1, 1);
}
