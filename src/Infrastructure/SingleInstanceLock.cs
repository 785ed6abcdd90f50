/*
 * Holds server.lock in the app directory open with no sharing. A second copy's open then fails,
 * and that copy reports no ownership until the first disposes the lock.
 */
namespace Server.Infrastructure;

public sealed class SingleInstanceLock : IDisposable
{
	private readonly FileStream? _lockFile;

	private SingleInstanceLock(FileStream? lockFile) => _lockFile = lockFile;

	public bool HasOwnership => _lockFile is not null;

	public static SingleInstanceLock CreateForAppDirectory()
	{
		try
		{
			return new SingleInstanceLock(new FileStream(Path.Combine(AppContext.BaseDirectory, "server.lock"),
				FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
		}
		catch (IOException)
		{
			return new SingleInstanceLock(null);
		}
	}

	public void Dispose() => _lockFile?.Dispose();
}
