namespace Dorvinor.Provisioning
{
	/// <summary>
	/// Summary description for LM.
	/// </summary>
	public abstract class LM
	{
		#region Exported Methods

		/// <summary>
		/// Get the string indicated by the key.  If unable to find the key,
		/// throw an error
		/// </summary>
		public static string GetString(string strKey)
		{
			return Dorvinor.Provisioning.Resources.LocalizationManager.GetString(strKey);
		}
		#endregion
	}
}
