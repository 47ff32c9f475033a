using System;
using System.IO;
using System.Text;
using ArchitectureChecker;
using Rebex.Net.Servers.Core;
using Rebex.Security.Cryptography;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Configures the <see cref="FileServer"/>.
	/// </summary>
	public class FileServerSettings : ServerSettings
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FileServerSettings"/> class.
		/// </summary>
		internal FileServerSettings(FileServer parent)
		{
			// Each settings object belongs to one server, and the SshParameters and
			// DiffieHellmanParametersCache setters call back into it so a running server picks up
			// the change.
			m_parent = parent;
			m_sshParameters = new SshParameters();

			// The cache has to exist before the loop below, which asks it for the accepted key
			// size range and fills it.
			m_diffieHellmanParametersCache = new DiffieHellmanParametersCache();

			UseNativeFilesystem = true;
			FileShareMode = FileShare.Read | FileShare.Delete;

			// These go through the property setters, so the defaults pass the same encoding check
			// as values set later.
			ShellEncoding = Encoding.UTF8;
			SftpEncoding = Encoding.UTF8;

			ShowHiddenItems = true;
			// 5 is the highest value the SftpMaxVersion setter accepts (range 3 to 5).
			m_sftpMaxVersion = 5;
			// 524288 bytes (512 KiB) falls inside the 131072 to 67108864 range that the
			// SftpChannelBufferSize setter enforces.
			m_sftpChannelBufferSize = 524288;
			// Permission defaults sit in the 0 to 511 range the setters enforce. In octal, 256 is
			// 0400, 128 is 0200 and 320 is 0500.
			m_sftpReadPermissions = 256;
			m_sftpWritePermissions = 128;
			m_sftpDirectoryPermissions = 320;

			// One instance is reused for every Add call, so each pair is assigned just before it
			// is added.
			var parameters = new DiffieHellmanParameters();
			var rangeMergedParameters = ProductDataProvider.DiffieHellmanParameters;
			int minSize, maxSize;
			m_diffieHellmanParametersCache.GetDiffieHellmanKeySizeRange(out minSize, out maxSize);
			// The array alternates P then G, so it is read in pairs and must have an even length,
			// or i + 1 goes out of bounds.
			for (var i = 0; i < rangeMergedParameters.Length; i += 2)
			{
				var p = rangeMergedParameters[i];
				var g = rangeMergedParameters[i + 1];
				// The bit size is the byte length times 8. For example, a 256-byte P counts as
				// 2048 bits.
				var size = p.Length * 8; // size in bits
				// Groups outside the cache's min/max key size range are skipped and are not added.
				if (size >= minSize && size <= maxSize)
				{
					parameters.P = p;
					parameters.G = g;
					m_diffieHellmanParametersCache.addParamInternal(parameters, size);
				}
			}
		}

		#region Internal services

		private readonly FileServer m_parent;

		internal FileServer Parent
		{
			get { return m_parent; }
		}

		#endregion Internal services

		#region Filesystem

		/// <summary>
		/// Gets or sets whether to use native Windows filesystem to store the files.
		/// </summary>
		public bool UseNativeFilesystem
		{
			get { return m_useNativeFilesystem; }
			set { m_useNativeFilesystem = value; }
		}

		/// <summary>
		/// FileShare used when opening files for reading and/or writing.
		/// The default value is <see cref="FileShare.Read"/> and <see cref="FileShare.Delete"/>.
		/// </summary>
		public FileShare FileShareMode
		{
			get { return m_fileShareMode; }

			set { m_fileShareMode = value; }
		}

		internal FileShare FileShareMode_Private
		{
			get { return m_fileShareMode_private; }
			set { m_fileShareMode_private = value; }
		}

		#endregion Filesystem

		#region Shell

		/// <summary>
		/// Gets or sets network name of the computer where the server is running.
		/// </summary>
		public string ShellHostName
		{
			get { return m_shellHostName; }
			set { m_shellHostName = value; }
		}

		/// <summary>
		/// Gets or sets the welcome message sent when user logs on.
		/// </summary>
		public string ShellWelcomeMessage
		{
			get { return m_shellWelcomeMessage; }
			set { m_shellWelcomeMessage = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether welcome message should be sent to user on logon
		/// even when client did not request it.
		/// </summary>
		public bool ForceShellWelcomeMessage
		{
			get { return m_forceShellWelcomeMessage; }
			set { m_forceShellWelcomeMessage = value; }
		}

		/// <summary>
		/// Gets or sets the command prompt.
		/// </summary>
		public string ShellPrompt
		{
			get { return m_shellPrompt; }
			set { m_shellPrompt = value; }
		}

		/// <summary>
		/// Name of the server application.
		/// </summary>
		public string ShellName
		{
			get { return m_shellName; }
			set { m_shellName = value; }
		}

		/// <summary>
		/// Server OS type that can be returned for commands such as <c>uname -s</c>.
		/// </summary>
		public string ShellSystemType
		{
			get { return m_shellSystemType; }
			set { m_shellSystemType = value; }
		}

		/// <summary>
		/// Server OS version that can be returned for commands such as <c>uname -v</c>.
		/// </summary>
		public string ShellSystemVersion
		{
			get { return m_shellSystemVersion; }
			set { m_shellSystemVersion = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether to report hidden and system items in directory listing.
		/// </summary>
		public bool ShowHiddenItems
		{
			get { return m_showHiddenItems; }
			set { m_showHiddenItems = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether to accept Windows paths with backslashes and drive letters.
		/// By default, this option is turned off.
		/// </summary>
		public bool AcceptWindowsPaths
		{
			get { return m_acceptWindowsPaths; }
			set { m_acceptWindowsPaths = value; }
		}

		/// <summary>
		/// Gets or sets a value that determines whether permission to list the parent directory is required to get the item attributes.
		/// The default value is <c>false</c>.
		/// </summary>
		public bool GetItemInfoRequiresListPermission
		{
			get { return m_GetItemInfoRequiresListPermission; }
			set { m_GetItemInfoRequiresListPermission = value; }
		}

		/// <summary>
		/// This name is the key that GetSetting_static and SetSetting_static use for the internal
		/// buffer size setting.
		/// </summary>
		const string SftpChannelBufferSizeSetting = "SftpChannelBufferSize";
		int m_sftpChannelBufferSize;
		bool m_enableEventsForFailedTransfers;

		/// <summary>
		/// Enables or disables the generating of the file and directory events for failed transfers.
		/// </summary>
		public bool EnableEventsForFailedTransfers
		{
			get { return m_enableEventsForFailedTransfers; }
			set { m_enableEventsForFailedTransfers = value; }
		}

		/// <summary>
		/// Enables or disables SSH reverse tunneling (TCP port forwarding) support.
		/// </summary>
		public bool EnableReverseTunneling
		{
			get { return m_enableReverseTunneling; }
			set { m_enableReverseTunneling = value; }
		}
		#endregion Shell

		#region SFTP

		/// <summary>
		/// Gets or sets the maximum SFTP version (3 to 5).
		/// </summary>
		public int SftpMaxVersion
		{
			get { return m_sftpMaxVersion; }

			set
			{
				// Only SFTP versions 3, 4 and 5 are accepted, and anything else throws before the
				// stored value changes.
				if (value < 3 || value > 5)
				{
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				}
				m_sftpMaxVersion = value;
			}
		}

		/// <summary>
		///	Gets or sets the maximum SFTP send queue length.
		/// </summary>
		public int SftpMaxSendQueueLength
		{
			get { return m_sftpMaxSendQueueLength; }
			set
			{
				// -1 is the lowest accepted value. Every negative number below it is rejected.
				if (value < -1)
				{
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				}
				m_sftpMaxSendQueueLength = value;
			}
		}

		internal int SftpChannelBufferSize
		{
			get { return m_sftpChannelBufferSize; }
			set
			{
				// Accepted range is 128 KiB (131072) through 64 MiB (67108864), inclusive.
				if (value < 131072 || value > 67108864)
				{
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				}
				m_sftpChannelBufferSize = value;
			}
		}


		const string AllowAuthenticationWithAnyKeySetting = "AllowAuthenticationWithAnyKey";
		bool m_allowAuthenticationWithAnyKey;

		internal bool AllowAuthenticationWithAnyKey
		{
			get { return m_allowAuthenticationWithAnyKey; }

			set { m_allowAuthenticationWithAnyKey = value; }
		}

		const string SftpReadPermissionsSetting = "SftpReadPermissions";
		const string SftpWritePermissionsSetting = "SftpWritePermissions";
		const string SftpDirectoryPermissionsSetting = "SftpDirectoryPermissions";
		int m_sftpReadPermissions;
		int m_sftpWritePermissions;
		int m_sftpDirectoryPermissions;

		internal int SftpReadPermissions
		{
			get { return m_sftpReadPermissions; }
			set
			{
				// 511 is octal 0777, the largest value that fits in nine permission bits.
				if (value < 0 || value > 511)
				{
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				}
				m_sftpReadPermissions = value;
			}
		}

		internal int SftpWritePermissions
		{
			get { return m_sftpWritePermissions; }
			set
			{
				if (value < 0 || value > 511)
				{
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				}
				m_sftpWritePermissions = value;
			}
		}

		internal int SftpDirectoryPermissions
		{
			get { return m_sftpDirectoryPermissions; }
			set
			{
				if (value < 0 || value > 511)
				{
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				}
				m_sftpDirectoryPermissions = value;
			}
		}

		#endregion SFTP

		#region Character Encoding

		/// <summary>
		/// Gets or sets the encoding to convert text in Shell Channel to and from bytes. This concerns shell data only (not SFTP).
		/// </summary>
		public Encoding ShellEncoding
		{
			get { return m_shellEncoding; }
			set { m_shellEncoding = CheckEncoding(value); }
		}

		/// <summary>
		/// Null is rejected first. An encoding is then accepted if either the server or the client
		/// tools support it.
		/// </summary>
		static Encoding CheckEncoding(Encoding value)
		{
			if (value == null) throw new ArgumentNullException("value");
			if (!EncodingTools.IsSupportedByServer(value) && !EncodingTools.IsSupportedByClient(value))
			{
				throw new NotSupportedException("Specified charset is not supported.");
			}
			return value;
		}

		/// <summary>
		/// Gets or sets the encoding to convert text in SFTP channel to and from bytes. This concerns SFTP names and status messages (not shell).
		/// </summary>
		public Encoding SftpEncoding
		{
			get { return m_sftpEncoding; }
			set { m_sftpEncoding = CheckEncoding(value); }
		}

		bool m_useNativeFilesystem, m_showHiddenItems;
		FileShare m_fileShareMode, m_fileShareMode_private;
		string m_shellHostName, m_shellWelcomeMessage, m_shellPrompt, m_shellName, m_shellSystemType, m_shellSystemVersion;
		bool m_forceShellWelcomeMessage;
		Encoding m_shellEncoding, m_sftpEncoding;
		bool m_acceptWindowsPaths, m_GetItemInfoRequiresListPermission;
		SshParameters m_sshParameters;
		bool m_enableReverseTunneling;
		int m_sftpMaxVersion;
		int m_sftpMaxSendQueueLength;

		#endregion Character Encoding

		#region SSH Parameters

		/// <summary>
		/// Gets or sets the SSH parameters.
		/// </summary>
		public SshParameters SshParameters
		{
			get { return m_sshParameters; }
			set
			{
				if (value == null) throw new ArgumentNullException("value");
				m_sshParameters = value;
				// Replacing the parameters restarts a started server so new connections negotiate
				// with them.
				m_parent.UpdateHostSettings();
			}
		}

		string m_hostKeyPem;

		/// <summary>
		/// Gets or sets the PEM-encoded host key.
		/// </summary>
		internal string HostKeyPEM
		{
			get { return m_hostKeyPem; }
			set { m_hostKeyPem = value; }
		}

		DiffieHellmanParametersCache m_diffieHellmanParametersCache;

		/// <summary>
		/// Gets or sets the set of <see cref="DiffieHellmanParameters"/> that can be used by the server for key agreements.
		/// </summary>
		public DiffieHellmanParametersCache DiffieHellmanParametersCache
		{
			get { return m_diffieHellmanParametersCache; }

			set
			{
				if (value == null) throw new ArgumentNullException("value");
				m_diffieHellmanParametersCache = value;
				// As with SshParameters, a new cache restarts a started server so key agreement
				// uses it.
				m_parent.UpdateHostSettings();
			}
		}

		#endregion SSH Parameters

		#region Role

		/// <summary>
		/// The names handled here reach internal settings by string key. Any other name falls
		/// through to the base class.
		/// </summary>
		internal override object GetSetting(string name)
		{
			switch (name)
			{
				case SftpChannelBufferSizeSetting: return SftpChannelBufferSize;
				case SftpReadPermissionsSetting: return SftpReadPermissions;
				case SftpWritePermissionsSetting: return SftpWritePermissions;
				case SftpDirectoryPermissionsSetting: return SftpDirectoryPermissions;
				case AllowAuthenticationWithAnyKeySetting: return AllowAuthenticationWithAnyKey;
				default: return base.GetSetting(name);
			}
		}

		internal override void SetSetting(string name, object value)
		{
			switch (name)
			{
				// The int setters run their own range checks after the type check, so a bad value
				// can throw either ArgumentException or ArgumentOutOfRangeException.
				case SftpChannelBufferSizeSetting: SftpChannelBufferSize = CheckInt32Setting(value); return;
				case SftpReadPermissionsSetting: SftpReadPermissions = CheckInt32Setting(value); return;
				case SftpWritePermissionsSetting: SftpWritePermissions = CheckInt32Setting(value); return;
				case SftpDirectoryPermissionsSetting: SftpDirectoryPermissions = CheckInt32Setting(value); return;
				// A value that is not a bool turns the setting off rather than throwing.
				case AllowAuthenticationWithAnyKeySetting: AllowAuthenticationWithAnyKey = value is bool && (bool)value; return;
				default: base.SetSetting(name, value); return;
			}
		}

		/// <summary>
		/// Only a boxed int passes. A long or a numeric string is rejected even when its value
		/// would fit.
		/// </summary>
		static int CheckInt32Setting(object value)
		{
			if (!(value is int))
			{
				throw new ArgumentException("Invalid argument.");
			}
			return (int)value;
		}

		#endregion Role
	}
}
