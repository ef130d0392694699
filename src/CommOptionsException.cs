/*
 * Exception type with an optional message, thrown by CommOptionsObj when validation fails.
 */
using System;

namespace Mivanix
{
    class CommOptionsException : Exception
    {
        public CommOptionsException()
		{
		}

		public CommOptionsException(string message)
				:base(message)
		{
		}
    }
}
