using System;

namespace LorlaTec.Technician;

public static class EndpointConfiguration
{
    /// <summary>
    /// The LorlaTec server: the setting LORLATEC_API_URL (an environment variable), else the
    /// production address.
    /// </summary>
    public static Uri Resolve() =>
        new(Environment.GetEnvironmentVariable("LORLATEC_API_URL") is { Length: > 0 } address ? address : "https://remote-support.example/");
}
