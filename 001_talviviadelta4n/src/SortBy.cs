/*
 * Lists the three keys, ID, name and path, that an internal ordering can use.
 */
namespace talvivia.delta4n
{
    internal enum SortBy
    {
        ID,
        Name,
        Path
    }
}
