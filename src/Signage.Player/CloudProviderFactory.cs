using System;
using System.Net.Http;

namespace Signage.Player
{
    /// <summary>Creates a cloud provider registration from a shared HTTP client and a log callback.</summary>
    public delegate CloudProviderRegistration CloudProviderFactory(HttpClient http, Action<string, string> log);
}
