// ****************************************************************************
// Class - PSAPI
//
// Perform native processing.
//
// ****************************************************************************
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Dorvinor.Provisioning.Resources
{
	/// <summary>
	/// Performs native processing.
	/// </summary>
	public class PSAPI	
	{
		/// <summary>
		/// The Process Status APIs (PSAPI) helper function EmptyWorkingSet.
		/// </summary>
		/// <param name="module">The module to operate on.</param>
		/// <returns>1 - success, 0 - fail</returns>
		[DllImport("psapi.dll")]
		public static extern int EmptyWorkingSet(IntPtr module);
		
		// Normal constructor requires no instance.
		private PSAPI()
		{
		}

		/// <summary>
		/// Returns the current amount of allocated memory for the current process.
		/// </summary>
		/// <returns>the current amount of allocated memory for the current process</returns>
		public static long GetProcessAllocatedMemory()
		{
			// The Process handle is closed right after the value is read, so no handle is kept per
			// call.
			Process proc = Process.GetCurrentProcess();
			// This returns the working set, not the private allocation. It can drop after
			// EmptyWorkingSet.
			long mem = proc.WorkingSet64;
			proc.Close();
			return mem;
		}
	}
}
