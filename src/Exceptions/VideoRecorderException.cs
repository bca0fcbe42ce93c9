/*
 * Exception the recorders throw, carrying the underlying error as the inner exception where one
 * exists.
 */
using System;

namespace Ralveto.Media.Exceptions
{
	public class VideoRecorderException : Exception
	{
		public VideoRecorderException(string message)
			: base(message)
		{

		}

		public VideoRecorderException(string message, Exception innerException)
			: base(message, innerException)
		{

		}
	}
}
