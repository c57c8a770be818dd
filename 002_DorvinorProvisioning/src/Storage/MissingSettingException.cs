using System;

namespace Dorvinor.Provisioning.Storage
{
	public class MissingSettingException : Exception
	{
		private string m_strSetting;
		//The constructor takes the name of the setting that was not found
		public MissingSettingException(string setting)
		{
			m_strSetting = setting;
		}
		/// <summary>
		/// Returns the setting name, although the property is called Field.
		/// </summary>
		public string Field
		{
			get {return m_strSetting;}
		}
	}
}
