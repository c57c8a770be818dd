/*
 * Lookup exception that can carry an optional description. The description is appended to Message
 * and round-trips through serialization under "UserNotFoundDescription".
 */
using System;
using System.Runtime.Serialization;

namespace Dorvinor.Provisioning.Storage
{
	[Serializable()]
	public class UserNotFoundException 
    : System.ApplicationException, ISerializable
	{
  	private string description;
		public UserNotFoundException() : base() { }
		public UserNotFoundException(string msg) : base(msg) {}
		public UserNotFoundException(string msg,
			System.Exception innerException) : base (msg, innerException) {}

		public override string Message { 
			get { 
				string s = base.Message;
				// A null description leaves Message unchanged from the base message.
				if (description != null)
					s = s + System.Environment.NewLine +
						" UserNotFoundException description: " +
						description;
				return s;
			}
		}

		protected UserNotFoundException(SerializationInfo info,
			StreamingContext context) : base(info, context) {
			// This key must match the one GetObjectData writes.
			description = info.GetString("UserNotFoundDescription");
		}

		void ISerializable.GetObjectData(SerializationInfo info,
			StreamingContext context) {

			info.AddValue("UserNotFoundDescription", description);

			base.GetObjectData(info, context);

		}

		public UserNotFoundException(string msg,
			string description) :
			this(msg) { this.description = description;}
		public UserNotFoundException(string msg,
			string description, System.Exception innerException) :
			this(msg, innerException) { this.description = description;}
	}
}
