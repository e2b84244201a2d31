/*
 * Declares an asynchronous, cancellable query for the current Windows media sessions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Reprise.Platform.Windows.Media;

internal interface IWindowsMediaSessionSource
{
    Task<IReadOnlyList<IWindowsMediaSession>> GetSessionsAsync(CancellationToken cancellationToken);
}
