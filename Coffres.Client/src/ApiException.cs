using System.Net;

namespace Coffres.Client;

/// <summary>Erreur renvoyée par le site, avec son code HTTP quand il y en a un.</summary>
public sealed class ApiException(string message, HttpStatusCode? status = null) : Exception(message)
{
    public HttpStatusCode? Status { get; } = status;
}
