/*
 * Configuration exception that can carry an optional description. The description is appended to
 * Message on its own line and is serialized under "MalformedDescription", the same key
 * EntryNotFoundException uses.
 */
using System;
using System.Runtime.Serialization;

namespace Dorvinor.Provisioning.Storage
{
  [Serializable()]
  public class RepositoryConfigurationException 
    : System.ApplicationException, ISerializable
  {
  	private string description;
    public RepositoryConfigurationException() : base() { }
    public RepositoryConfigurationException(string msg) : base(msg) {}
		public RepositoryConfigurationException(string msg,
			System.Exception innerException) : base (msg, innerException) {}

		public override string Message { 
			get { 
				string s = base.Message;
				// For example, msg "Bad path" with description "no root" yields "Bad path", a
				// newline, then the tagged description.
				if (description != null)
					s = s + System.Environment.NewLine +
						" RepositoryConfigurationException description: " +
						description;
				return s;
			}
		}

		protected RepositoryConfigurationException(SerializationInfo info,
			StreamingContext context) : base(info, context) {
			// This reads the key written by GetObjectData; the two must stay identical.
			description = info.GetString("MalformedDescription");
		}

		void ISerializable.GetObjectData(SerializationInfo info,
			StreamingContext context) {

			info.AddValue("MalformedDescription", description);

			base.GetObjectData(info, context);

		}

		/// <summary>
		/// Description-only overloads chain to the message constructors and then set the field.
		/// </summary>
		public RepositoryConfigurationException(string msg,
			string description) :
			this(msg) { this.description = description;}
		public RepositoryConfigurationException(string msg,
			string description, System.Exception innerException) :
			this(msg, innerException) { this.description = description;}

  }
}
