/*
 * Contract for reading a snapshot of runtime information on demand.
 */
namespace Scanner.Application.Features.Support;

public interface IRuntimeInfoProvider
{
    RuntimeSnapshot Read();
}
