/*
 * Pairs the sessions of one enumeration with those of the previous one, so a wrapper and its Id
 * outlive a refresh. The system gives sessions no id of their own; the k-th session of an app id
 * pairs with the k-th session of the same app id before, and a session with no such partner is new.
 */
namespace Reprise.Platform.Windows.Media;

/// <param name="AppId">The session's source app user model id.</param>
/// <param name="Source">The projected session object it was read from.</param>
internal sealed record WindowsSessionIdentity(string AppId, object Source)
{
    /// <summary>
    /// Returns the index in previous of the partner of current[index], or -1 when it has none.
    /// </summary>
    internal static int Match(
        IReadOnlyList<WindowsSessionIdentity> previous,
        IReadOnlyList<WindowsSessionIdentity> current,
        int index)
    {
        var appId = current[index].AppId;
        var rank = 0;
        for (var i = 0; i < index; i++)
        {
            if (current[i].AppId == appId) rank++;
        }
        for (var i = 0; i < previous.Count; i++)
        {
            if (previous[i].AppId == appId && rank-- == 0) return i;
        }
        return -1;
    }
}
