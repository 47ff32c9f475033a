namespace Rebex.IO.FileSystem
{
	/// <summary>
	/// A file system a user can be given instead of a folder on disk. This version holds no API
	/// for writing one, so a provider is served only when it offers the node and path APIs that
	/// FileServerUser.SetFileSystem asks it for.
	/// </summary>
	public abstract class FileSystemProvider
	{
	}
}
