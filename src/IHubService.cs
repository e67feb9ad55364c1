/*
 * A startable service contract whose lifetime ends through IDisposable.
 */
namespace Link.Backend.Services;

public interface IHubService : IDisposable
{
    void Start();
}
