/*
 * Names the SQL Server edition and engine version as two enums, each ending in Other for anything
 * not listed.
 */
namespace welvoVex
{
	/// <summary>
	/// Identifies the installed SQL Server license (Personal, Standard, Enterprise)
	/// </summary>
	public enum EEngineEdition
	{
		/// <summary>
		/// Being first, this member has value zero, so an unset field of this type reads as
		/// Personal.
		/// </summary>
		Personal,
		Standard,
		Enterprise,
		Express,
		Azure,
		Other
	}


	/// <summary>
	/// Identifies the major, minor version of the installed SQL Server engine.
	/// Only most recent versions listed.
	/// </summary>
	public enum EServerVersion
	{
		/// <summary>
		/// Value zero, so an unset version reads as Version2005.
		/// </summary>
		Version2005,
		Version2008,
		Version2008R2,
		Version2012,
		Other
	}
}
