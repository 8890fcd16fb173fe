/*
 * Three scopes a board can cover: round, match and day.
 */
namespace BelreLio.Kit.Core
{
    public enum BoardScope { Round, Match, Day }
}
