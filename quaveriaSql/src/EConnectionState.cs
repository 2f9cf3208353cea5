/*
 * Connection states, with Unknown (0) as the default value.
 */
namespace quaveriaSql
{
    /// <summary>
    /// コネクションの状態
    /// </summary>
    public enum EConnectionState
    {
        Unknown = 0,
        Disconnect = 1,
        Connect = 2,
        Bisy = 3
    }
}
