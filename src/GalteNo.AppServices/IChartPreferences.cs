namespace GalteNo.AppServices;

/// <summary>
/// The play-time charts' style and ranges.
/// </summary>
public interface IChartPreferences
{
    ChartPrefs Current { get; }

    Task LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(ChartPrefs prefs, CancellationToken cancellationToken = default);
}
