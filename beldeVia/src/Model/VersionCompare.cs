/*
 * Names the outcome of comparing two versions: equal, or which side, left or right, is newer.
 */
namespace beldeVia.Model
{
    public enum VersionCompare
    {
        /// <summary>
        /// равны
        /// </summary>
        Equal = 0,
        /// <summary>
        /// версия слева более новая
        /// </summary>
        LeftMore = 1,
        /// <summary>
        /// версия справа более новая
        /// </summary>
        RightMore = 2,
    }
}
