/*
 * Defines the states of an update check and download, and the levels of allowed use for a version.
 * UpdateState runs from idle, through the search outcomes (1–5), to the download outcomes (6–8).
 */
namespace beldeVia.Model
{
    public enum VersionInfoAllowUse
    {
        Yes = 0,
        No = 1,
        Undesirable = 2,
        Beta = 3,
    }

    /// <summary>
    /// The view model's buttons act only in FindYes, FindYesStrongly, DownloanYes and
    /// DownloadError. In every other state, both handlers report NotSupportedException.
    /// </summary>
    public enum UpdateState
    {
        /// <summary>
        /// не стартовало
        /// </summary>
        NotStarted = 0,

        /// <summary>
        /// идет поиск обновления
        /// </summary>
        FindWork = 1,
        /// <summary>
        /// при поиске обновления произошла ошибка
        /// </summary>
        FindError = 2,
        /// <summary>
        /// есть обновление
        /// </summary>
        FindYes = 3,
        /// <summary>
        /// есть обновление с грифом рекомендуется, но ненавязчии
        /// </summary>
        FindYesStrongly = 4,
        /// <summary>
        /// нет обновления
        /// </summary>
        FindNo = 5,

        /// <summary>
        /// идет скачивание обновления
        /// </summary>
        DownloadWork = 6,
        /// <summary>
        /// обновление скачано
        /// </summary>
        DownloanYes = 7,
        /// <summary>
        /// при скачивании обновления произошла ошибка
        /// </summary>
        DownloadError = 8,
    }
}
