/*
 * ProvisioningException carries an optional description, which it appends to Message after a tag
 * and serializes under a name. Both the tag and the name come from virtual properties.
 * InstructionStateException reuses all of the storage and formatting and only overrides the two
 * properties. As a result, each subclass gets its own Message label and its own serialization key
 * without repeating that code.
 */
using System;
using System.Runtime.Serialization;

namespace UPWebService
{
  [Serializable()]
  public class ProvisioningException
    : System.ApplicationException, ISerializable
  {
    private static string EXCEPTION_NAME = "ProvisioningException";
    private static string EXCEPTION_TAG = "Provisioning description: ";

    private string description;
    
    public ProvisioningException() : base() { }
    public ProvisioningException(string msg) : base(msg) {}
    public ProvisioningException(string msg,
      System.Exception innerException) :
      base (msg, innerException) {}

    public ProvisioningException(string msg, string description) : this(msg)
        { this.description = description;}

    public ProvisioningException(string msg,
      string description, System.Exception innerException) :
      this(msg, innerException) { this.description = description;}

    protected ProvisioningException(SerializationInfo info,
      StreamingContext context) : base(info, context) {
      // ExceptionName is a virtual call made from a constructor, so it dispatches to the runtime
      // type's override. When an InstructionStateException is deserialized, this reads the
      // "InstructionStateException" key, the same key its GetObjectData wrote.
      description = info.GetString(ExceptionName);
    }

  	/// <summary>
  	/// Subclasses override this to change the serialization key for the description.
  	/// </summary>
  	protected virtual string ExceptionName { get { return EXCEPTION_NAME; } }
    /// <summary>
    /// Subclasses override this to change the label that precedes the description in Message.
    /// </summary>
    protected virtual string ExceptionTag { get { return EXCEPTION_TAG; } }

    /// <summary>
    /// For example, InstructionStateException("Bad", "step 3") gives Message "Bad", a newline, then
    /// "InstructionState description: step 3".
    /// </summary>
    public override string Message { 
      get { 
        string s = base.Message;
        if (description != null)
          s = s + System.Environment.NewLine +
            ExceptionTag +
            description;
        return s;
      }
    }

    void ISerializable.GetObjectData(SerializationInfo info,
      StreamingContext context) {

      // Because the key comes from the runtime type's ExceptionName, the deserializing constructor
      // above must resolve to the same override.
      info.AddValue(ExceptionName, description);

      base.GetObjectData(info, context);

    }

  }

  [Serializable()]
  public class InstructionStateException
    : ProvisioningException
  {
    private static string EXCEPTION_NAME = "InstructionStateException";
    private static string EXCEPTION_TAG = "InstructionState description: ";

		public InstructionStateException() : base() { }
    public InstructionStateException(string msg) : base(msg) {}
    public InstructionStateException(string msg,
      System.Exception innerException) :
      base (msg, innerException) {}

    public InstructionStateException(string msg, string description) : base(msg, description)
        { }

    public InstructionStateException(string msg,
      string description, System.Exception innerException) :
      base(msg, description, innerException) { }

    /// <summary>
    /// The description is restored by the base constructor through the overridden ExceptionName, so
    /// this constructor needs no body.
    /// </summary>
    protected InstructionStateException(SerializationInfo info,
      StreamingContext context) : base(info, context) { }

    protected override string ExceptionName { get { return EXCEPTION_NAME; } }
    protected override string ExceptionTag { get { return EXCEPTION_TAG; } }

  }
}
