/*
 * Builds the application host from a design-mode flag and command-line arguments.
 */
using Microsoft.Extensions.Hosting;

namespace Eryph.App.Framework;

public interface IBootstrapper
{
    IHost Bootstrap(bool designMode, string[] args);
}
