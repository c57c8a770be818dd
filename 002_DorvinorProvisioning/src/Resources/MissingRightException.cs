/*
 * An application exception for a missing right that can carry an optional description beside the
 * usual message. When set, the description is appended to Message. It also survives serialization
 * under the name MissingRightDescription, which GetObjectData writes and the protected constructor
 * reads back.
 */
using System;
using System.Resources;
using System.Runtime.Serialization;

namespace Dorvinor.Provisioning.Resources
{
	/// <summary>
	/// Exception for a missing right.
	/// </summary>
	[Serializable()]
	public class MissingRightException : ApplicationException, ISerializable
	{
		/// <summary>
		/// Stays null unless one of the description constructors sets it; while null, Message is
		/// just the base message.
		/// </summary>
		private string description = null;

		#region constructors

		public MissingRightException() {}
		public MissingRightException(string msg) : base(msg) {}
		public MissingRightException(string msg, Exception innerException) : base(msg, innerException) {}

		public override string Message
		{
			get
			{
				// For example, message "Denied" with description "X" gives "Denied", a newline,
				// then " MissingRightException description: X".
				string oldmsg = base.Message;
				if (description != null)
				{
					oldmsg += Environment.NewLine + " MissingRightException description: " + description;

				}
				return oldmsg;
			}
		}
		#endregion

		#region Serializer ctor
		/// <summary>
		/// Creates a new instance with Serialization
		/// </summary>
		/// <param name="info">The SerializationInfo.</param> 
		/// <param name="context">The StreamingContext.</param> 
		protected MissingRightException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			description = info.GetString("MissingRightDescription");
		}
		#endregion

		#region ISerializable Members

		/// <summary>
		/// Adds the description before the base data. The name must match the one the serialization
		/// constructor reads, or GetString fails when the exception is deserialized.
		/// </summary>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("MissingRightDescription", description);
			base.GetObjectData(info, context);
		}

		#endregion
		public MissingRightException(string msg, string description) : this(msg)
		{
			this.description = description;
		}
		public MissingRightException(string msg, string description, Exception innerException) : this(msg, innerException)
		{
			this.description = description;
		}
	}
}
