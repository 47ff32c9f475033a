/*
 * Exception raised for packet framing errors, sends on a closed channel and send timeouts.
 */
using System;

namespace ojexk
{
	internal class ChannelException : Exception
	{
		public ChannelException(string message) : base(message)
		{
		}
	}
}
