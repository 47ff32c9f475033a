namespace Rebex.Net.Servers {
	using System;
	using System.IO;
	using ojexk;

	/// <summary>
	/// Provides means to interact with a user connected to an SSH interactive session. 
	/// </summary>
	public class SshConsole {

		private readonly ShellCommandProcess channel;
		private readonly ISubsystemContext user;
		/// <summary>
		/// Fixed at construction; it does not follow later changes to the terminal.
		/// </summary>
		private readonly bool hasPseudoTerminal;
		/// <summary>
		/// Snapshot taken when the console was created; later directory changes in the session do
		/// not update it.
		/// </summary>
		private readonly string currentPath;

		internal SshConsole(ShellCommandProcess channel, ISubsystemContext user, bool hasPseudoTerm, string currentPath) {
			this.channel = channel;
			this.user = user;
			this.hasPseudoTerminal = hasPseudoTerm;
			this.currentPath = currentPath;
		}
		/// <summary>
		/// Gets the <see cref="ServerUser"/> instance assigned to the user.
		/// </summary>
		/// <value>The <see cref="ServerUser"/> instance.</value>
		public ServerUser User {
			get {
				// Null when the session's user object is not a ServerUser.
				return (this.user.User as ServerUser);
			}
		}

		/// <summary>
		/// Gets <b>true</b> if a pseudo-terminal was allocated for the current session; otherwise <b>false</b>.
		/// </summary>
		/// <value><b>true</b> if a pseudo-terminal was allocated for the current session; otherwise <b>false</b>.</value>
		public bool HasPseudoTerminal {
			get {
				return this.hasPseudoTerminal;
			}
		}

		/// <summary>
		/// Gets current working directory.
		/// </summary>
		/// <value>The current working directory.</value>
		public string CurrentPath {
			get {
				return this.currentPath;
			}
		}


		/// <summary>
		/// Clears the screen.
		/// </summary>
		public void Clear() {
			try {
				this.channel.Clear();
			} catch (ObjectDisposedException) {
				// A shut-down channel surfaces to shell code as IOException, not
				// ObjectDisposedException; every read and write method below does the same.
				throw CreateShutDownException();
			}
		}

		/// <summary>
		/// Writes the text representation of the specified array of objects to the console output stream using the specified format information.
		/// </summary>
		/// <param name="format">A composite format string.</param>
		/// <param name="args">An <see cref="T:System.Object"/>[] array containing zero or more objects to format and write.</param>
		public void Write(string format, params object[] args) {
			try {
				this.channel.Write(format, args);
			} catch (ObjectDisposedException) {
				throw CreateShutDownException();
			}
		}

		/// <summary>
		/// Writes the text representation of the specified array of objects, followed by the current line terminator, to the standard output stream using the specified format information.
		/// </summary>
		/// <param name="format">A composite format string.</param>
		/// <param name="args">An <see cref="T:System.Object"/>[] array containing zero or more objects to format and write.</param>
		public void WriteLine(string format, params object[] args) {
			try {
				this.channel.WriteLine(format, args);
			} catch (ObjectDisposedException) {
				throw CreateShutDownException();
			}
		}

		/// <summary>
		/// Writes the text representation of the specified object to the console output stream.
		/// </summary>
		/// <param name="value">The value to write.</param>
		public void Write(object value) {
			try {
				this.channel.Write(value);
			} catch (ObjectDisposedException) {
				throw CreateShutDownException();
			}
		}

		/// <summary>
		/// Writes the text representation of the specified object, followed by the current line terminator, to the standard output stream.
		/// </summary>
		/// <param name="value">The value to write.</param>
		public void WriteLine(object value) {
			try {
				this.channel.WriteLine(value);
			} catch (ObjectDisposedException) {
				throw CreateShutDownException();
			}
		}

		/// <summary>
		/// Writes the current line terminator to the standard output stream.
		/// </summary>
		public void WriteLine() {
			try {
				this.channel.WriteLine();
			} catch (ObjectDisposedException) {
				throw CreateShutDownException();
			}
		}


		/// <summary>
		/// Reads the next character from the input stream.
		/// </summary>
		/// <returns>The next character from the input stream.</returns>
		public char? ReadChar() {
			try {
				// Null is a possible result, shown by the nullable return type.
				return this.channel.ReadChar();
			} catch (ObjectDisposedException) {
				throw CreateShutDownException();
			}
		}

		/// <summary>
		/// Reads the next line of characters from the input stream.
		/// </summary>
		/// <returns>The next line of characters from the input stream, or <b>null</b> 
		/// if no more lines are available.</returns>
		public string ReadLine() {
			try {
				// Same as ReadLine(false): typed characters are echoed as they are, not masked.
				return this.channel.ReadLine(false);
			} catch (ObjectDisposedException) {
				throw CreateShutDownException();
			}
		}

		/// <summary>
		/// Reads the next line of characters from the input stream. Characters are echoed back to the output stream.
		/// </summary>
		/// <param name="passwordMode">If <b>true</b> echoes back a star for each character input in the line.</param>
		/// <returns>The next line of characters from the input stream, or <b>null</b> 
		/// if no more lines are available.</returns>
		public string ReadLine(bool passwordMode) {
			try {
				return this.channel.ReadLine(passwordMode);
			} catch (ObjectDisposedException) {
				throw CreateShutDownException();
			}
		}


		/// <summary>
		/// Returned rather than thrown so callers write "throw CreateShutDownException()", which lets the compiler
		/// see that the catch block never falls through.
		/// </summary>
		internal static IOException CreateShutDownException() {
			return new IOException("Channel has been shut down.");
		}

		/// <summary>
		/// Provides stream to read input from the console.
		/// </summary>
		/// <returns>Input stream.</returns>
		public Stream GetInputStream() {
			// The stream accessors have no disposal translation, so errors from a shut-down
			// channel reach the caller as the stream raises them.
			return this.channel.InputStream;
		}

		/// <summary>
		/// Provides stream to write output to the console.
		/// </summary>
		/// <returns>Output stream.</returns>
		public Stream GetOutputStream() {
			return this.channel.OutputStream;
		}

		/// <summary>
		/// Provides stream to write error output to the console.
		/// </summary>
		/// <returns>Error output stream.</returns>
		public Stream GetErrorStream() {
			return this.channel.ErrorStream;
		}

	}
}
