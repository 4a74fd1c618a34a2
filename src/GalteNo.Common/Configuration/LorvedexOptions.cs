namespace GalteNo.Common.Configuration;

/// <summary>Bound from the "Lorvedex" configuration section.</summary>
public sealed class LorvedexOptions
{
    public int PublisherId { get; set; }

    public bool IsConfigured => PublisherId > 0;
}
