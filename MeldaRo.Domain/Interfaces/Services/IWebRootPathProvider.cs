/*
 * Supplies the web root directory path as a string.
 */
namespace MeldaRo.Domain.Interfaces.Services;

public interface IWebRootPathProvider
{
    string WebRootPath { get; }
}
