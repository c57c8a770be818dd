/*
 * An exception for malformed XML that adds nothing of its own beyond identifying itself. Every
 * constructor forwards unchanged to ProvisioningException. Two overrides supply the base with the
 * name "MalformedException" and the tag "Malformed description: " through its ExceptionName and
 * ExceptionTag properties.
 */
using System;
using System.Resources;
using System.Runtime.Serialization;

namespace UPWebService
{
	/// <summary>
	/// Exceptiion for Malformed xml.
	/// </summary>
	[Serializable()]
	public class MalformedException : ProvisioningException {

		/// <summary>
		/// Static, so one value is shared by all instances, and the overrides below return these
		/// fixed strings for every instance.
		/// </summary>
		private static string EXCEPTION_NAME = "MalformedException";
		private static string EXCEPTION_TAG = "Malformed description: ";

		#region constructors

		public MalformedException() {}
		public MalformedException(string msg) : base(msg) {}
		public MalformedException(string msg, Exception innerException) : base(msg, innerException) {}
		public MalformedException(string msg, string description) : base(msg, description) {}
		public MalformedException(string msg, string description, Exception innerException) : base(msg, description, innerException) {}

		#endregion

		#region Serializer ctor
		/// <summary>
		/// Creates a new instance with Serialization
		/// </summary>
		/// <param name="info">The SerializationInfo.</param> 
		/// <param name="context">The StreamingContext.</param> 
		protected MalformedException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		#endregion

		protected override string ExceptionName
		{
			get {return EXCEPTION_NAME;}
		}

		protected override string ExceptionTag
		{
			get {return EXCEPTION_TAG;}
		}

	}
}
