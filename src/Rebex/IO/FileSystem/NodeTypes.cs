namespace Rebex.IO.FileSystem
{
	// Node types that only the file system contract in sources.cs names.
	internal class NodeAttributes { }
	internal class NodeContent { }
	internal class NodeContentParameters { }
	internal class NodeTimeInfo { }
	internal enum NodeType { All }
}
