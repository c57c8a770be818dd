/*
 * Exception with no message or data; callers identify it only by type.
 */
using System;

namespace Dorvinor.Provisioning.Storage
{
	public class InvalidUserFormatException : Exception
	{
		public InvalidUserFormatException() : base() {}
	}
}
