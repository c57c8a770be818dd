/*
 * Exception for a missing entry that can carry an optional description. The description is
 * appended to Message and kept across serialization under the key "MalformedDescription".
 */
using System;
using System.Runtime.Serialization;

namespace Dorvinor.Provisioning.Storage
{

	[Serializable()]
	public class EntryNotFoundException 
    : System.ApplicationException, ISerializable
	{
  	private string description;
		public EntryNotFoundException() : base() { }
    public EntryNotFoundException(string msg) : base(msg) {}
		public EntryNotFoundException(string msg,
			System.Exception innerException) : base (msg, innerException) {}

		public override string Message { 
			get { 
				string s = base.Message;
				// When no description was given, Message is just the base message, with no extra
				// line.
				if (description != null)
					s = s + System.Environment.NewLine +
						" EntryNotFoundException description: " +
						description;
				return s;
			}
		}

		protected EntryNotFoundException(SerializationInfo info,
			StreamingContext context) : base(info, context) {
			// The key read here must match the one written in GetObjectData, or deserialization
			// will not find the stored description.
			description = info.GetString("MalformedDescription");
		}

		void ISerializable.GetObjectData(SerializationInfo info,
			StreamingContext context) {

			info.AddValue("MalformedDescription", description);

			// The base call stores the standard exception fields alongside the description.
			base.GetObjectData(info, context);

		}

		public EntryNotFoundException(string msg,
			string description) :
			this(msg) { this.description = description;}
		public EntryNotFoundException(string msg,
			string description, System.Exception innerException) :
			this(msg, innerException) { this.description = description;}
	}
}
