namespace ojexk
{
	/// <summary>
	/// Something that can be asked for the APIs it offers; null when it offers none of that type.
	/// </summary>
	internal interface IApiProvider
	{
		T GetApi<T>();
	}

	/// <summary>
	/// A path of a node file system, as "provider:path".
	/// </summary>
	internal class NodePath
	{
		public NodePath(string path)
		{
			Path = path;
		}

		internal string Path { get; private set; }
	}
}
