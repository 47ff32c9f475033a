using System;
using System.Text;
using Rebex.Security.Cryptography;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Represents the server user.
	/// </summary>
	public class ServerUser
	{
		private string m_name;
		private readonly ServerUser m_originalUser;
		private byte[] m_salt;
		private byte[] m_passwordHash;

		/// <summary>
		/// Gets the user name.
		/// </summary>
		public string Name
		{
			get { return m_name; }
			private set { m_name = value; }
		}

		internal ServerUser ToOriginalUser()
		{
			return m_originalUser ?? this;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ServerUser"/> class.
		/// </summary>
		/// <param name="userName">The user name.</param>
		/// <param name="password">The plain text password.</param>
		public ServerUser(string userName, string password)
		{
			if (userName == null) throw new ArgumentNullException("userName");

			Name = userName;
			// With a null password no hash is set, and CheckPassword then always returns false.
			if (password != null)
			{
				SetPassword(password);
			}
		}

		/// <summary>
		/// A copy shares the salt and hash arrays with the original and remembers it, so
		/// ToOriginalUser can return the original.
		/// </summary>
		internal ServerUser(ServerUser originalUser)
		{
			m_originalUser = originalUser;
			Name = originalUser.Name;
			m_salt = originalUser.m_salt;
			m_passwordHash = originalUser.m_passwordHash;
		}

		private const HashingAlgorithmId HashAlgorithm = HashingAlgorithmId.SHA256;

		internal void SetPassword(string plainText)
		{
			var plain = Encoding.UTF8.GetBytes(plainText);

			// init new salt
			using (var h = new HashingAlgorithm(HashingAlgorithmId.SHA256))
			{
				// A new 64-byte random salt is made on every call, so setting the same password
				// twice gives different hashes.
				m_salt = CryptoHelper.GetRandomBytes(64);

				// Password are not kept in plain text
				h.KeyMode = HashingAlgorithmKeyMode.HMAC;
				h.SetKey(m_salt);
				m_passwordHash = h.ComputeHash(plain);
			}
		}

		/// <summary>
		/// Checks the password.
		/// </summary>
		/// <param name="password">The plain text password to check.</param>
		/// <returns><c>true</c> if the passwords match; otherwise <c>false</c>.</returns>
		public bool CheckPassword(string password)
		{
			// A null password or a user without a stored hash never matches.
			if (password == null) return false;

			var salt = m_salt;
			var control = m_passwordHash;
			if (control == null)
			{
				return false;
			}

			var plain = Encoding.UTF8.GetBytes(password);

			using (var h = new HashingAlgorithm(HashingAlgorithmId.SHA256))
			{

				// Password are not kept in plain text
				h.KeyMode = HashingAlgorithmKeyMode.HMAC;
				h.SetKey(salt);
				var test = h.ComputeHash(plain);

				// The loop stops at the first differing byte. Both hashes come from SHA-256, so
				// both are 32 bytes long.
				for (var i = 0; i < test.Length; i++)
				{
					if (control[i] != test[i]) return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Returns the user name.
		/// </summary>
		public override string ToString()
		{
			return Name;
		}
	}
}
