/*
 * Declares the contract a storage back end fulfils: IStorage creates, finds and searches users and
 * answers application, rights and validation queries, while each IUser it returns carries a user's
 * path, logons and instructions. SearchOptions flags tell Search what to load up front.
 */
using System;
using System.Collections;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning.Storage {

	public interface IStorage {
		IUser CreateUser(string user);
		IUser GetUser(string user);
		IUserCollection Search(SearchCriteria[] criteria, SearchOptions options);
		ApplicationCollection GetApplicationList();
		ApplicationCollection GetApplicationList(string path);
		ApplicationCollection GetApplicationList(string path, string user);
		string GetUserRoot(string user);
		/// <summary>
		/// The ref parameter lets an implementation hand back an altered name.
		/// </summary>
		bool IsValidName(ref string user, char[] invalidChars);
		bool IsValidSetup(RegistryValueCollection oValues);
		string IsValidUser(string strName, string strPass);
		bool IsValidGroup(string strName, string strGroup);
		ArrayList GetRightsCollection(string strAppName);
		bool GetDeleteUserRight();
		Application GetApplication(string path, string strAppName);
	}

	public interface IUser {
		string UserPath { get; }
		string UserId { get; }
		bool Exists { get; }
		SSODataCollection Logons { get; }
		SSODataCollection Instructions { get; }
		void AddInstruction(SSOData data);
		SSOData ReadInstruction(Guid instruction_id);
		void Delete();
		void CancelInstruction(Guid instruction_id);
	}

	[Flags]
	public enum SearchOptions
	{
		None = 0,
		PreloadLogons = 0x01,
		PreloadInstructions = 0x02,
		/// <summary>
		/// Equals 0x03, so both preload bits are set.
		/// </summary>
		PreloadAll = PreloadLogons | PreloadInstructions
	}
}
