namespace Rebex.Net.Servers {
	using System;
	using System.IO;
	using System.Collections.Generic;
	using Rebex.IO.FileSystem;

	/// <summary>
	/// Represents configuration of a FileServer user.
	/// </summary>
	public class FileServerUser : ServerUser, ojexk.INamedOptions {

		private ojexk.IFileSystem fileSystemApi;
		private string rootPath;
		private string initialPath;
		private ShellType shellType;

		private System.Func<System.Func<object>, object> runImpersonatedFunc;
		private bool skipVirtualRootPathCheck;
		private System.Func<System.Func<string, bool?>> getMfaProviderFunc;
		private IDictionary<string, object> mfaOptions;
		private IDictionary<string, object> mfaSettings;
		private const string RunImpersonatedFuncOption = "RunImpersonatedFunc";
		private const string SkipVirtualRootPathCheckOption = "SkipVirtualRootPathCheck";
		private const string GetMfaProviderFuncOption = "GetMfaProviderFunc";
		private const string MfaOptionsOption = "MfaOptions";
		private const string MfaSettingsOption = "MfaSettings";

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerUser"/> class.
		/// </summary>
		/// <param name="userName">Name of the user, e.g. "foo".</param>
		/// <param name="password">Password, e.g. "pass".</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="userName"/> or <paramref name="password"/> is <b>null</b>.</exception>
		public FileServerUser(string userName, string password)
			: this(userName, password, (string)null, (string)null, ShellType.Default) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerUser"/> class.
		/// </summary>
		/// <param name="userName">Name of the user, e.g. "foo".</param>
		/// <param name="password">Password, e.g. "pass".</param>
		/// <param name="virtualRootPath">OS path to virtual folder which represents root ("/") for this user, e.g. "C:\temp"</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="userName"/> or <paramref name="password"/> is <b>null</b>.</exception>
		public FileServerUser(string userName, string password, string virtualRootPath)
			: this(userName, password, virtualRootPath, null, ShellType.Default) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerUser"/> class.
		/// </summary>
		/// <param name="userName">Name of the user, e.g. "foo".</param>
		/// <param name="password">Password, e.g. "pass".</param>
		/// <param name="provider">File sytem provider that represents the exported file system.</param>
		/// <param name="virtualRootPath">Path to virtual folder which represents root ("/") for this user, e.g. "C:\temp" or "/".</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="userName"/> or <paramref name="password"/> is <b>null</b>.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="provider"/> is <b>null</b> when <paramref name="virtualRootPath"/> is unspecified.</exception>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="virtualRootPath"/>.</exception>
		public FileServerUser(string userName, string password, FileSystemProvider provider, string virtualRootPath)
			: this(userName, password, provider, virtualRootPath, null, ShellType.Default) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerUser"/> class.
		/// </summary>
		/// <param name="userName">Name of the user, e.g. "foo".</param>
		/// <param name="password">Password, e.g. "pass" or <c>null</c>.</param>
		/// <param name="shellType">The command shell that should be used to process the interactive commands for the user..</param>
		/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="shellType"/> is invalid.</exception>
		public FileServerUser(string userName, string password, ShellType shellType)
			: this(userName, password, (string)null, (string)null, shellType) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerUser"/> class.
		/// </summary>
		/// <param name="userName">Name of the user, e.g. "foo".</param>
		/// <param name="password">Password, e.g. "pass" or <c>null</c>.</param>
		/// <param name="virtualRootPath">OS path to virtual folder which represents root ("/") for this user, e.g. "C:\temp" or "/".</param>
		/// <param name="shellType">The command shell that should be used to process the interactive commands for the user.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="userName"/> or <paramref name="password"/> is <b>null</b>.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="shellType"/> is invalid.</exception>
		public FileServerUser(string userName, string password, string virtualRootPath, ShellType shellType)
			: this(userName, password, virtualRootPath, null, shellType) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerUser"/> class.
		/// </summary>
		/// <param name="userName">Name of the user, e.g. "foo".</param>
		/// <param name="password">Password, e.g. "pass" or <c>null</c>.</param>
		/// <param name="provider">File sytem provider that represents the exported file system.</param>
		/// <param name="virtualRootPath">Path to virtual folder which represents root ("/") for this user, e.g. "C:\temp" or "/".</param>
		/// <param name="shellType">The command shell that should be used to process the interactive commands for the user.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="userName"/> or <paramref name="password"/> is <b>null</b>.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="provider"/> is <b>null</b> when <paramref name="virtualRootPath"/> is unspecified.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="shellType"/> is invalid.</exception>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="virtualRootPath"/>.</exception>
		public FileServerUser(string userName, string password, FileSystemProvider provider, string virtualRootPath, ShellType shellType)
			: this(userName, password, provider, virtualRootPath, null, shellType) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerUser"/> class.
		/// </summary>
		/// <param name="userName">Name of the user, e.g. "foo".</param>
		/// <param name="password">Password, e.g. "pass" or <c>null</c>.</param>
		/// <param name="virtualRootPath">OS path to virtual folder which represents root ("/") for this user, e.g. "C:\temp".</param>
		/// <param name="initialVirtualPath">Default path (relative to the virtual root path) where the user is authenticated, e.g. "foo/".</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="userName"/> or <paramref name="password"/> is <b>null</b>.</exception>
		public FileServerUser(string userName, string password,
			string virtualRootPath, string initialVirtualPath)
			: this(userName, password, null, virtualRootPath, initialVirtualPath, ShellType.Default) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerUser"/> class.
		/// </summary>
		/// <param name="userName">Name of the user, e.g. "foo".</param>
		/// <param name="password">Password, e.g. "pass" or <c>null</c>.</param>
		/// <param name="provider">File sytem provider that represents the exported file system.</param>
		/// <param name="virtualRootPath">OS path to virtual folder which represents root ("/") for this user, e.g. "C:\temp" or "/".</param>
		/// <param name="initialVirtualPath">Default path (relative to the virtual root path) where the user is authenticated, e.g. "foo/".</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="userName"/> or <paramref name="password"/> is <b>null</b>.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="provider"/> is <b>null</b> when <paramref name="virtualRootPath"/> is unspecified.</exception>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="virtualRootPath"/>.</exception>
		public FileServerUser(string userName, string password, FileSystemProvider provider,
			string virtualRootPath, string initialVirtualPath)
			: this(userName, password, provider, virtualRootPath, initialVirtualPath, ShellType.Default) {
		}

		internal FileServerUser(string userName, string password, string virtualRootPath,
			string initialVirtualPath, ShellType shellType)
			: this(userName, password, null, virtualRootPath, initialVirtualPath, shellType) {
		}

		readonly object syncRoot = new object();
		internal FileServerUser(string userName, string password,
			FileSystemProvider provider, string virtualRootPath, string initialVirtualPath, ShellType shellType)
			: base(userName, password) {

			// Without a provider or a root path the user gets no file system and no start folder,
			// and the shell type later resolves to Empty no matter what was asked for here.
			if (virtualRootPath != null || provider != null) {
				SetFileSystem(provider, virtualRootPath);

				// A null or empty start folder becomes "/"; backslashes become forward slashes, so
				// "foo\bar" is stored as "/foo/bar" once the next step adds the leading slash.
				this.initialPath = String.IsNullOrEmpty(initialVirtualPath)
					? "/"
					: initialVirtualPath.Replace("\\", "/");

				// The start folder is always kept absolute within the virtual root, so "foo/"
				// becomes "/foo/".
				if (!this.initialPath.StartsWith("/")) {
					this.initialPath = "/" + this.initialPath;
				}
			}

			// Only these three values are accepted from callers; Empty is never stored, it is only
			// derived by EffectiveShellType when no root path is set.
			switch (shellType) {
				case ShellType.Default:
				case ShellType.FileSystem:
				case ShellType.Scp:
					this.shellType = shellType;
					break;
				default:
					throw new ArgumentOutOfRangeException("shellType", shellType, "Unsupported shell type.");
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerUser"/> class as a copy
		/// of the given instance.
		/// </summary>
		/// <param name="that">Original <see cref="FileServerUser"/> instance.</param>
		private FileServerUser(ServerUser that)
			: base(that) {
		}

		/// <summary>
		/// An existing FileServerUser is returned as is, so settings already made on it are kept;
		/// any other ServerUser is wrapped in a new instance with no root path.
		/// </summary>
		internal static FileServerUser FromUser(ServerUser that) {
			return that as FileServerUser ?? new FileServerUser(that);
		}

		/// <summary>
		/// Returns null for null input; otherwise the path must be rooted, resolve to a full path
		/// and pass the existence check, or an ArgumentException is thrown.
		/// </summary>
		static string GetFullExistingPath(string virtualRootPath) {
			if (virtualRootPath == null) return null;
			if (!System.IO.Path.IsPathRooted(virtualRootPath)) {
				throw new ArgumentException("Full path required.");
			}
			// A UNC path needs a server part and a non-empty part after it: "\\srv\share" passes,
			// while "\\srv" and "\\srv\" are rejected.
			if (virtualRootPath.StartsWith(@"\\")) {
				var ssends = virtualRootPath.IndexOf(@"\", 2);
				if (ssends < 0 || ssends == (virtualRootPath.Length - 1)) {
					throw new ArgumentException("Invalid UNC path.", "virtualRootPath");
				}
			}
			// Normalizing runs after the rooted and UNC checks, so those checks see the path as
			// given, and the existence check sees the resolved form.
			virtualRootPath = System.IO.Path.GetFullPath(virtualRootPath);
			if (!System.IO.Directory.Exists(virtualRootPath)) {
				throw new ArgumentException("Existing path required.", "virtualRootPath");
			}
			return virtualRootPath;
		}

		/// <summary>
		/// Sets the virtual file system.
		/// </summary>
		/// <param name="provider">Virtual file system.</param>
		/// <param name="virtualRootPath">Path inside the <b>provider</b> relative to which the virtual root is sought.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="provider"/> and <paramref name="virtualRootPath"/> are both <c>null</c>.</exception>
		/// <exception cref="System.ArgumentException">Invalid <paramref name="virtualRootPath"/>.</exception>
		/// <exception cref="System.InvalidOperationException"><paramref name="provider"/> is <c>null</c>, or does not support the required API.</exception>
		public void SetFileSystem(FileSystemProvider provider, string virtualRootPath = null) {
			// Stays null when no provider is given; GetFileSystem then falls back to the file server's own
			// file system API.
			ojexk.IFileSystem fsa = null;
			if (provider == null) {
				if (virtualRootPath == null) {
					throw new ArgumentException("Either the provider or the virtual root path must be non-null.", "provider");
				}
				virtualRootPath = GetFullExistingPath(virtualRootPath);
			} else {
				// With a provider, a missing root path means the provider's root "/".
				virtualRootPath = virtualRootPath ?? "/";
				if (provider is ojexk.IApiProvider) {
					var ppi = ((ojexk.IApiProvider)provider).GetApi<ojexk.INodePathApi>();
					var fsapi = ((ojexk.IApiProvider)provider).GetApi<ojexk.IFileSystemSource>();
					if (ppi != null && fsapi != null) {
						// The existence check can be turned off with the SkipVirtualRootPathCheck
						// option, which must be set before this call because the constructors call
						// this method too.
						if (!skipVirtualRootPathCheck) {
							if (!ppi.Exists(new ojexk.NodePath(ppi.ProviderName + ":" + virtualRootPath))) {
								throw new ArgumentException("Existing path required.", "virtualRootPath");
							}
						}
						fsa = fsapi.FileSystem;
					}
				}
				// A provider lacking either of the two APIs is rejected here, so a non-null
				// provider always leaves a non-null API.
				if (fsa == null) {
					throw new InvalidOperationException("The specified file system provider does not support the required API.");
				}
			}
			// Both fields are swapped under one lock so that GetFileSystem never reads an API paired with
			// another call's root path.
			lock (syncRoot) {
				this.fileSystemApi = fsa;
				this.rootPath = virtualRootPath;
			}
		}

		internal ojexk.IFileSystem GetFileSystem(FileServer fileServer, ServerSession session, ojexk.ISubsystemContext user) {
			ojexk.IFileSystem fsa;
			string vrp;
			// A consistent pair is copied under the lock; the work after it uses only the local
			// copies.
			lock (syncRoot) {
				fsa = this.fileSystemApi;
				vrp = this.rootPath;
			}
			// No root path means no file system for this session; null is returned instead of
			// throwing.
			if (vrp == null) {
				return null;
			}
			if (fsa == null) {
				fsa = fileServer.CreateFileSystem();
				if (fsa == null) {
					return null;
				}
			}
			var runImpersonated = this.runImpersonatedFunc;
			// When set, every file system call is routed through the impersonation delegate by
			// wrapping the API.
			if (runImpersonated != null) {
				fsa = new ArchitectureChecker.UserFileSystemRunAs(fsa, runImpersonated);
			}
			return new ojexk.SessionFileSystem(fileServer, session, fsa, vrp, this, user);
		}

		/// <summary>
		/// Read side of the named options; any name outside the five constants throws
		/// InvalidOperationException.
		/// </summary>
		object ojexk.INamedOptions.GetOption(string name) {
			switch (name) {
				case RunImpersonatedFuncOption:
					return this.runImpersonatedFunc;
				case SkipVirtualRootPathCheckOption:
					return this.skipVirtualRootPathCheck;
				case GetMfaProviderFuncOption:
					return this.getMfaProviderFunc;
				case MfaOptionsOption:
					return this.mfaOptions;
				case MfaSettingsOption:
					return this.mfaSettings;
				default:
					throw new InvalidOperationException("Unsupported option.");
			}
		}

		void ojexk.INamedOptions.SetOption(string name, object value) {
			switch (name) {
				case RunImpersonatedFuncOption:
					// Null clears the delegate; any value of another type is rejected rather than
					// ignored.
					var runImpersonated = value as Func<System.Func<object>, object>;
					if (runImpersonated == null) {
						if (value == null) {
							this.runImpersonatedFunc = null;
						} else {
							throw new ArgumentException("Invalid argument.", "value");
						}
					} else {
						this.runImpersonatedFunc = runImpersonated;
					}
					break;
				case SkipVirtualRootPathCheckOption:
					// Any non-bool value, null included, turns the check back on, since it reads
					// as false.
					this.skipVirtualRootPathCheck = value is bool && (bool)value;
					break;
				case GetMfaProviderFuncOption:
					var getMfaProvider = value as System.Func<System.Func<string, bool?>>;
					if (value == null) {
						this.getMfaProviderFunc = null;
					} else {
						if (getMfaProvider == null)
							throw new ArgumentException("Invalid argument.", "value");
						this.getMfaProviderFunc = getMfaProvider;
					}
					break;
				case MfaOptionsOption:
					// Unlike the two delegate options, null is rejected here, so once set these
					// dictionaries can be replaced but never cleared.
					var options = value as IDictionary<string, object>;
					if (options == null)
						throw new ArgumentException("Invalid argument.", "value");
					this.mfaOptions = options;
					break;
				case MfaSettingsOption:
					var settings = value as IDictionary<string, object>;
					if (settings == null)
						throw new ArgumentException("Invalid argument.", "value");
					this.mfaSettings = settings;
					break;
				default:
					throw new InvalidOperationException("Unsupported option.");
			}
		}

		/// <summary>
		/// The synchronous provider takes precedence and pairs with mfaOptions; only without it is
		/// the "getCallbackFunc" entry in mfaSettings tried, pairing with mfaSettings. Both null
		/// when neither yields a callback.
		/// </summary>
		internal Func<string, bool?> GetMfaProvider(out IDictionary<string, object> settings) {
			var getProvider = this.getMfaProviderFunc;
			if (getProvider != null) {
				settings = this.mfaOptions;
				return getProvider();
			}
			var gcf1 = this.GetMfaSetting<Func<System.Func<string, System.Threading.Tasks.Task<bool?>>>>("getCallbackFunc");
			if (gcf1 != null) {
				var cbf2 = gcf1();
				if (cbf2 != null) {
					settings = this.mfaSettings;
					// The asynchronous callback is adapted to the synchronous signature by jxavq
					// on each call.
					return s => cbf2(s).GetAwaiter().GetResult();
				}
			}
			settings = null;
			return null;
		}

		/// <summary>
		/// Reads only the "getCallbackFunc" entry and ignores the synchronous provider set through
		/// GetMfaProviderFunc.
		/// </summary>
		internal Func<string, System.Threading.Tasks.Task<bool?>> GetMfaCallback() {
			var gcf1 = this.GetMfaSetting<Func<System.Func<string, System.Threading.Tasks.Task<bool?>>>>("getCallbackFunc");
			if (gcf1 != null) return gcf1();
			return null;
		}

		/// <summary>
		/// Null when no settings are set or the name is absent, so a stored null and a missing key
		/// look alike.
		/// </summary>
		internal object GetMfaSetting(string name) {
			object r;
			return (this.mfaSettings != null && this.mfaSettings.TryGetValue(name, out r)) ? r : null;
		}

		/// <summary>
		/// Also null when the stored value is of another type than T.
		/// </summary>
		internal T GetMfaSetting<T>(string name) where T : class {
			return GetMfaSetting(name) as T;
		}

		/// <summary>
		/// Users built without a root path have no start folder and get "/".
		/// </summary>
		internal string GetInitialPath() {
			return this.initialPath ?? "/";
		}

		/// <summary>
		/// Default becomes Scp once a root path exists; without a root path the shell is Empty
		/// whatever type was chosen.
		/// </summary>
		internal ShellType EffectiveShellType {
			get {
				ShellType st = this.shellType;
				if (this.rootPath != null) {
					if (st == ShellType.Default) {
						st = ShellType.Scp;
					}
				} else {
					st = ShellType.Empty;
				}
				return st;
			}
		}
	}
}
