/*
 * Checks UnixTime on SCP time text. A seconds count parses to a UTC time and converts back to the
 * same count. Negative text fails and leaves the epoch in the out value, and times before 1970
 * clamp to zero seconds.
 */
using System;
using ojexk;
using Xunit;

namespace Security.Tests
{
	public class UnixTimeTests
	{
		[Fact]
		public void ScpTimeTextParsesAsUtcSecondsAndRejectsNegativeText()
		{
			DateTime time;
			Assert.True(UnixTime.TryParse("1700000000", out time));
			Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), time);
			Assert.Equal(1700000000L, UnixTime.ToSeconds(time));

			Assert.False(UnixTime.TryParse("-5", out time));
			Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc), time);
			Assert.Equal(0L, UnixTime.ToNonNegativeSeconds(new DateTime(1960, 1, 1)));
		}
	}
}
