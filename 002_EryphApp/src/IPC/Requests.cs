/*
 * Payload types carried in MessageEnvelope.Data; property names go on the wire as written, since
 * PipeMessages uses default JSON options.
 */
using Eryph.App.Services;

namespace Eryph.App.IPC;

public class SystemInfoRequest
{
    public bool PendingRestart { get; set; }
    public bool Collect { get; set; }
}

public class SystemInfoResponse
{
    public SystemInfo? SystemInfo { get; set; }
    public bool PendingRestart { get; set; }
}

public class ProductInfoRequest
{
    public string Product { get; set; } = "";
    public string? Component { get; set; }
    public string? Version { get; set; }
}

public class ProductInfoResponse
{
    public ProductInfo? Product { get; set; }
}

/// <summary>
/// Serializes as {} for requests that carry no data.
/// </summary>
public class EmptyRequest;

public class BooleanResponse
{
    public bool Value { get; set; }
}

public class ProductStatesResponse
{
    public ProductState[] ProductStates { get; set; } = [];
}

public class UpdateProductStateRequest
{
    public bool LocalState { get; set; }
}

public class InstallModeChangeRequest
{
    public bool InstallMode { get; set; }
}

/// <summary>
/// Data of a reply named "error"; InterProcessConnection throws its text.
/// </summary>
public class ErrorResponse
{
    public string Error { get; set; } = "";
}
