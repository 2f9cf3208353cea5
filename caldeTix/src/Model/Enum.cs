/*
 * Enumerations for a database's restore progress state, for whether a restore adds or overwrites a
 * database, and for the kind of database file, rows or log.
 */
namespace caldeTix.Model;

public enum EBaseRestore
{
    Notstarted,
    Skip,
    Wait,
    Cancel,
    Restore,
    RestoreLess5,
    Restore5,
    Restore10,
    Restore15,
    Restore20,
    Restore25,
    Restore30,
    Restore35,
    Restore40,
    Restore45,
    Restore50,
    Restore55,
    Restore60,
    Restore65,
    Restore70,
    Restore75,
    Restore80,
    Restore85,
    Restore90,
    Restore95,
    Success,
    Error,
}

public enum EBaseRestoreMode
{
    Add,
    Overwrite,
    Unknown,
}

public enum EBaseFileType
{
    Rows,
    Log
}
