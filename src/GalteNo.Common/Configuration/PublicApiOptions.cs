namespace GalteNo.Common.Configuration;

/// <summary>Bound from the "PublicApi" configuration section.</summary>
public sealed class PublicApiOptions
{
}
