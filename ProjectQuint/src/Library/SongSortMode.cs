/*
 * Lists four song sort orders; DifficultyAscending is the zero default value here.
 */
namespace ProjectQuint.Library
{
    public enum SongSortMode
    {
        DifficultyAscending,
        DifficultyDescending,
        Title,
        FavoritesFirst
    }
}
