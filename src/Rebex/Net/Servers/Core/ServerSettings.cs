/*
 * Holds SSH server options. The public properties range-check the timing and size limits, and two
 * internal options, NonZeroInitialWindowSize and MaxPacketLength, can be reached by name through
 * INamedOptions. The constructor sets the defaults. The named-option methods go through the
 * private property setters and add their own range check for MaxPacketLength. The receive and send
 * buffer sizes fall back to a fixed large value when UseLargeBuffers is on and no explicit size
 * has been set.
 */
using System;
using ojexk;

namespace Rebex.Net.Servers.Core
{
	public class ServerSettings : INamedOptions
	{
		private const string NonZeroInitialWindowSizeOption = "NonZeroInitialWindowSize";

		private const string MaxPacketLengthOption = "MaxPacketLength";

		private bool nonZeroInitialWindowSize;

		private int maxPacketLength;

		private AuthenticationMethods allowedAuthenticationMethods;

		private int maxAuthenticationAttempts;

		private int maxAuthenticationDuration;

		private string banner;

		private bool keepSessionsAlive;

		private long maxSessionTransferredBytes;

		private int maxSessionDuration;

		private int keepAlivePeriod;

		private int maxIdleDuration;

		private bool ignoreKeepAlive;

		private int maxPendingConnectionsQueueLength;

		private const int DefaultMaxPendingConnectionsQueueLength = 16;

		private bool useLargeBuffers;

		private int? receiveBufferSize;

		private int? sendBufferSize;

		internal ServerSettings()
		{
			// The defaults are 131072 for the packet length, password authentication only, 8
			// attempts, no banner, 1073741824 transferred bytes and 86400 duration per session, a
			// queue length of 16, and 300 for both the keep-alive period and the authentication
			// duration. maxIdleDuration and the buffer sizes keep their field defaults of 0 and
			// null.
			this.MaxPacketLength = 131072;
			this.AllowedAuthenticationMethods = AuthenticationMethods.Password;
			this.MaxAuthenticationAttempts = 8;
			this.Banner = null;
			this.KeepSessionsAlive = false;
			this.maxSessionTransferredBytes = 1073741824L;
			this.maxSessionDuration = 86400;
			this.maxPendingConnectionsQueueLength = DefaultMaxPendingConnectionsQueueLength;
			this.keepAlivePeriod = 300;
			this.maxAuthenticationDuration = 300;
		}

		object INamedOptions.GetOption(string name)
		{
			return this.GetSetting(name);
		}

		/// <summary>
		/// Only the two named options are recognized. A null name or any other name throws
		/// InvalidOperationException. Values come back boxed, so callers must cast them to bool or
		/// int.
		/// </summary>
		internal virtual object GetSetting(string name)
		{
			if (name != null)
			{
				if (!(name == NonZeroInitialWindowSizeOption))
				{
					if (name == MaxPacketLengthOption)
					{
						return this.MaxPacketLength;
					}
				}
				else
				{
					return this.NonZeroInitialWindowSize;
				}
			}
			throw new InvalidOperationException("Unsupported option.");
		}

		void INamedOptions.SetOption(string name, object value)
		{
			this.SetSetting(name, value);
		}

		/// <summary>
		/// A known name with a value of the wrong boxed type also ends in
		/// InvalidOperationException, not ArgumentException. For example, a boxed long 40000 for
		/// MaxPacketLength is not an int and is rejected, while an int 40000 is stored.
		/// </summary>
		internal virtual void SetSetting(string name, object value)
		{
			if (name != null)
			{
				if (!(name == NonZeroInitialWindowSizeOption))
				{
					if (name == MaxPacketLengthOption)
					{
						if (value is int)
						{
							int num = (int)value;
							// The range is 35000 to 16777215, both inclusive. The value 34999
							// throws ArgumentOutOfRangeException, and the default 131072 lies
							// inside the range.
							if (num >= 35000 && num <= 16777215)
							{
								this.MaxPacketLength = num;
								return;
							}
							throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
						}
					}
				}
				else
				{
					if (value is bool)
					{
						this.NonZeroInitialWindowSize = (bool)value;
						return;
					}
				}
			}
			throw new InvalidOperationException("Unsupported option.");
		}

		internal bool NonZeroInitialWindowSize
		{
			get
			{
				return this.nonZeroInitialWindowSize;
			}
			private set
			{
				this.nonZeroInitialWindowSize = value;
			}
		}

		internal int MaxPacketLength
		{
			get
			{
				return this.maxPacketLength;
			}
			private set
			{
				this.maxPacketLength = value;
			}
		}

		public AuthenticationMethods AllowedAuthenticationMethods
		{
			get
			{
				return this.allowedAuthenticationMethods;
			}
			set
			{
				this.allowedAuthenticationMethods = value;
			}
		}

		public int MaxAuthenticationAttempts
		{
			get
			{
				return this.maxAuthenticationAttempts;
			}
			set
			{
				this.maxAuthenticationAttempts = value;
			}
		}

		public int MaxAuthenticationDuration
		{
			get
			{
				return this.maxAuthenticationDuration;
			}
			set
			{
				// Accepts 0, -1, or any value of 60 or more. For example, 59 or -2 throws
				// ArgumentOutOfRangeException.
				if (value >= 60 || value == 0 || value == -1)
				{
					this.maxAuthenticationDuration = value;
					return;
				}
				throw new ArgumentOutOfRangeException("value", value, "Invalid value.");
			}
		}

		public string Banner
		{
			get
			{
				return this.banner;
			}
			set
			{
				this.banner = value;
			}
		}

		public bool KeepSessionsAlive
		{
			get
			{
				return this.keepSessionsAlive;
			}
			set
			{
				this.keepSessionsAlive = value;
			}
		}

		public long MaxSessionTransferredBytes
		{
			get
			{
				return this.maxSessionTransferredBytes;
			}
			set
			{
				// Same pattern with a floor of 16777216: 0 and -1 are accepted, while 1 through
				// 16777215 throw.
				if (value >= 16777216L || value == 0L || value == -1L)
				{
					this.maxSessionTransferredBytes = value;
					return;
				}
				throw new ArgumentOutOfRangeException("value", value, "Invalid value.");
			}
		}

		public int MaxSessionDuration
		{
			get
			{
				return this.maxSessionDuration;
			}
			set
			{
				// Same pattern with a floor of 300; 0 and -1 are also accepted.
				if (value >= 300 || value == 0 || value == -1)
				{
					this.maxSessionDuration = value;
					return;
				}
				throw new ArgumentOutOfRangeException("value", value, "Invalid value.");
			}
		}

		public int KeepAlivePeriod
		{
			get
			{
				return this.keepAlivePeriod;
			}
			set
			{
				// The floor is 30, and 0 and -1 are also accepted. MaxIdleDuration uses the same
				// rule.
				if (value >= 30 || value == 0 || value == -1)
				{
					this.keepAlivePeriod = value;
					return;
				}
				throw new ArgumentOutOfRangeException("value", value, "Invalid value.");
			}
		}

		public int MaxIdleDuration
		{
			get
			{
				return this.maxIdleDuration;
			}
			set
			{
				if (value >= 30 || value == 0 || value == -1)
				{
					this.maxIdleDuration = value;
					return;
				}
				throw new ArgumentOutOfRangeException("value", value, "Invalid value.");
			}
		}

		public bool IgnoreKeepAlive
		{
			get
			{
				return this.ignoreKeepAlive;
			}
			set
			{
				this.ignoreKeepAlive = value;
			}
		}

		public int MaxPendingConnectionsQueueLength
		{
			get
			{
				return this.maxPendingConnectionsQueueLength;
			}
			set
			{
				// The valid range is 1 to 65535 inclusive. Unlike the timing limits, 0 and -1 are
				// rejected here.
				if (value < 1 || value > 65535)
				{
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				}
				this.maxPendingConnectionsQueueLength = value;
			}
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.ComponentModel.Browsable(false)]
		public bool UseLargeBuffers
		{
			get
			{
				return this.useLargeBuffers;
			}
			set
			{
				this.useLargeBuffers = value;
			}
		}

		public int? ReceiveBufferSize
		{
			get
			{
				// An explicit value always wins, including one set after UseLargeBuffers was
				// turned on. UseLargeBuffers substitutes 1048576 only while the field is null, so
				// setting null brings the fallback back.
				if (this.receiveBufferSize == null && this.UseLargeBuffers)
				{
					return new int?(1048576);
				}
				return this.receiveBufferSize;
			}
			set
			{
				this.receiveBufferSize = value;
			}
		}

		public int? SendBufferSize
		{
			get
			{
				// Uses the same fallback rule as ReceiveBufferSize.
				if (this.sendBufferSize == null && this.UseLargeBuffers)
				{
					return new int?(1048576);
				}
				return this.sendBufferSize;
			}
			set
			{
				this.sendBufferSize = value;
			}
		}
	}
}
