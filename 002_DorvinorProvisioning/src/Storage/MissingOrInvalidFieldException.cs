using System;

namespace Dorvinor.Provisioning.Storage
{
  /// <summary>
  /// Carries the name of the missing or invalid field, exposed as Field.
  /// </summary>
  public class MissingOrInvalidFieldException : Exception
  {
    private string m_strField;
  		
    //The constructor takes the name of the field that was not found
    public MissingOrInvalidFieldException(string field)
    {
      m_strField = field;
    }
  		
    public string Field
    {
      get { return m_strField; }
    }
  }
}
