/*
 * Adds, finds, removes and enumerates users kept in a dictionary keyed by name, handing each entry
 * out as T. Reads through the indexer, CopyTo and the enumerator convert entries of another type
 * with ConvertToUser. Contains(T) and Remove(T) instead match by reference against
 * ToOriginalUser(). Every write goes straight to the dictionary passed to the constructor, so any
 * other holder of that dictionary sees the change.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rebex.Net.Servers.Core
{
	/// <summary>
	/// Typed view over a shared dictionary keyed by user name. Stored users of another ServerUser
	/// type are converted by ConvertToUser when read.
	/// </summary>
	public abstract class UserCollection<T> : ICollection<T>, IEnumerable<T>, IEnumerable where T : ServerUser
	{
		private readonly IDictionary<string, ServerUser> users;

		internal UserCollection(IDictionary<string, ServerUser> users)
		{
			this.users = users;
		}

		public void Add(T user)
		{
			if (user == null)
			{
				throw new ArgumentNullException("user");
			}
			// Duplicate names are rejected here with InvalidOperationException before the
			// dictionary's own Add is reached.
			if (users.ContainsKey(user.Name))
			{
				throw new InvalidOperationException("The user with specified name already exists.");
			}
			users.Add(user.Name, user);
		}

		public void Clear()
		{
			users.Clear();
		}

		public T this[string userName]
		{
			get
			{
				ServerUser serverUser;
				users.TryGetValue(userName, out serverUser);
				// A name that is not found leaves serverUser null, so the indexer returns null
				// instead of throwing.
				if (serverUser == null)
				{
					return default(T);
				}
				T t = serverUser as T;
				if (t == null)
				{
					t = this.ConvertToUser(serverUser);
				}
				return t;
			}
		}

		internal abstract T ConvertToUser(ServerUser user);

		public bool Contains(string userName)
		{
			// A null name returns false instead of reaching ContainsKey.
			return !(userName == null) && users.ContainsKey(userName);
		}

		public bool Contains(T user)
		{
			if (user == null)
			{
				return false;
			}
			ServerUser storedUser;
			if (!users.TryGetValue(user.Name, out storedUser))
			{
				return false;
			}
			// Matching is by reference: the stored entry must be ToOriginalUser() of this user, not just
			// any user with the same name.
			return user.ToOriginalUser() == storedUser;
		}

		void ICollection<T>.CopyTo(T[] array, int arrayIndex)
		{
			// Entries are converted like the indexer does.
			foreach (T user in this)
			{
				// Array indexing throws if the array is too short to hold Count entries starting
				// at arrayIndex. The copy order follows the dictionary's value order.
				array[arrayIndex++] = user;
			}
		}

		public int Count
		{
			get
			{
				// Counts all stored entries, whatever their type.
				return users.Count;
			}
		}

		bool ICollection<T>.IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public bool Remove(string userName)
		{
			if (userName == null)
			{
				throw new ArgumentNullException("userName");
			}
			return users.Remove(userName);
		}

		public bool Remove(T user)
		{
			if (user == null)
			{
				throw new ArgumentNullException("user");
			}
			ServerUser serverUser;
			// Removal succeeds only when the name maps to exactly the instance that
			// ToOriginalUser() returns. A different user with the same name is left in place, and
			// false is returned.
			if (!users.TryGetValue(user.Name, out serverUser))
			{
				return false;
			}
			if (user.ToOriginalUser() != serverUser)
			{
				return false;
			}
			users.Remove(user.Name);
			return true;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return new UserCollection<T>.Enumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		private class Enumerator : IEnumerator<T>, IDisposable, IEnumerator
		{
			private readonly UserCollection<T> owner;

			private readonly IEnumerator<ServerUser> inner;

			T IEnumerator<T>.Current
			{
				get
				{
					// Each read of Current calls ConvertToUser again for entries that are not T.
					// The non-generic Current returns the stored entry without converting it.
					T t = this.inner.Current as T;
					if (t == null)
					{
						t = this.owner.ConvertToUser(this.inner.Current);
					}
					return t;
				}
			}

			public Enumerator(UserCollection<T> owner)
			{
				this.owner = owner;
				// Enumerates the live Values of the dictionary, so changing the collection during
				// enumeration is subject to the dictionary's own rules.
				this.inner = this.owner.users.Values.GetEnumerator();
			}

			void IDisposable.Dispose()
			{
				this.inner.Dispose();
			}

			object IEnumerator.Current
			{
				get
				{
					return this.inner.Current;
				}
			}

			bool IEnumerator.MoveNext()
			{
				return this.inner.MoveNext();
			}

			void IEnumerator.Reset()
			{
				this.inner.Reset();
			}
		}
	}
}
