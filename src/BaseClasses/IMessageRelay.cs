using System;

namespace Cydemex.TalroZa.Server.Acl.BaseClasses
{
	/// <summary>Interface for classes that are relaying loggable messages.</summary>
	public interface IMessageRelay
	{
		/// <summary>Method that relays exceptions to the implementing class
		/// error handling.</summary>
		/// <param name="format">Message format string.</param>
		/// <param name="e">Exception involved</param>
		/// <param name="args">Method arguments. ({0} {1} etc)</param>
		void ForwardOnError(String format, Exception e, params object[] args);

		/// <summary>Method that relays warnings to the implementing class
		/// error handling.</summary>
		/// <param name="format">Message format string.</param>
		/// <param name="e">Exception involved</param>
		/// <param name="args">Method arguments. ({0} {1} etc)</param>
		void ForwardOnWarn(String format, Exception e, params object[] args);

		/// <summary>Method that relays verbose messages to the implementing class
		/// error handling.</summary>
		/// <param name="format">Message format string.</param>
		/// <param name="args">Method arguments. ({0} {1} etc)</param>
		void ForwardOnInfo(String format, params object[] args);
		/// <summary>
		/// These overloads take no format arguments, so the text is passed through as it is instead
		/// of being used as a format string.
		/// </summary>
		void ForwardOnError(String format, Exception e);
		void ForwardOnWarn(String format, Exception e);
		void ForwardOnInfo(String message);

		/// <summary>Method that relays debug messages to the implementing class
		/// error handling.</summary>
		/// <param name="format">Format string.</param>
		/// <param name="args">Method arguments. ({0} {1} etc)</param>
		void ForwardOnDebug(String format, params object[] args);

		/// <summary>Method that relays debug messages to the implementing class
		/// error handling.</summary>
		/// <param name="message">Message string to relay.</param>
		void ForwardOnDebug(String message);
	}
}
