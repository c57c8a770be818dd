/*
 * Exception that carries the name of an invalid setting, read through Field.
 */
using System;

namespace Dorvinor.Provisioning.Storage
{
	public class InvalidSettingException : Exception
	{
		private string m_strSetting;
		public InvalidSettingException(string setting)
		{
			m_strSetting = setting;
		}
		public string Field
		{
			get {return m_strSetting;}
		}
	}
}
