/*
 * Copies a directory tree recursively and creates destination folders as needed. When overwrite is
 * false, an existing file makes File.Copy throw. Files found only at the destination are left
 * alone.
 */
namespace Shared.Common.Util;

public static class DirectoryUtil
{
	public static void CopyDirectory(string sourceDirectory, string destinationDirectory, bool overwrite)
	{
		Directory.CreateDirectory(destinationDirectory);
		foreach (var file in Directory.GetFiles(sourceDirectory))
			File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)), overwrite);
		foreach (var directory in Directory.GetDirectories(sourceDirectory))
			CopyDirectory(directory, Path.Combine(destinationDirectory, Path.GetFileName(directory)), overwrite);
	}
}
