/*
 * Immutable row records for catlets (id, name, status) and clients (id, name).
 */
namespace Eryph.App.ViewModels.Data;

public record CatletData(string Id, string Name, string Status);

public record ClientData(string Id, string Name);
