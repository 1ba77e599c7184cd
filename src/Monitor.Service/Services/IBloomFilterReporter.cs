/*
 * Contract with one cancellable async method for reporting pending data.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Monitor.Services;

internal interface IBloomFilterReporter
{
    Task TryReportPendingAsync(CancellationToken cancellationToken);
}
