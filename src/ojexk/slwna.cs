namespace ojexk
{
	/// <summary>
	/// Something that can be asked for the APIs it offers; null when it offers none of that type.
	/// </summary>
	internal interface slwna
	{
		T hrizg<T>();
	}

	/// <summary>
	/// A path of a node file system, as "provider:path".
	/// </summary>
	internal class gexbj
	{
		public gexbj(string path)
		{
			Path = path;
		}

		internal string Path { get; private set; }
	}
}
