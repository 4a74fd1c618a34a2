/*
 * Presents one card in the download list for a group of download parts that share a key. Group
 * values are recomputed on every read: byte counts, speed and status are combined across the
 * parts, and content details come from the first part. Update swaps in the new part list, adds the
 * current speed to a rolling 60-sample history for the graph, and raises a change notification for
 * every property. SetOperationState keeps a separate operation state that, together with Status,
 * drives the three stage properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;

namespace GalteNo.UI.ViewModels;

public sealed class DownloadGroupCardViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private const int HistoryLength = 60;
    private const double GraphWidth = 100;
    private const double GraphHeight = 46;
    /// <summary>
    /// Lowest vertical scale for the graph, 1 MiB/s, so a slow download does not fill the whole
    /// graph height.
    /// </summary>
    private const double MinGraphScaleBytes = 1024 * 1024;

    /// <summary>
    /// Starts with 60 zeros so the graph always spans its full width and the point spacing never
    /// divides by zero.
    /// </summary>
    private readonly Queue<double> _speedHistory = new(Enumerable.Repeat(0.0, HistoryLength));
    private IReadOnlyList<DownloadTaskView> _parts;

    public DownloadGroupCardViewModel(string groupKey, IReadOnlyList<DownloadTaskView> parts)
    {
        GroupKey = groupKey;
        _parts = parts;
    }

    public string GroupKey { get; }
    public IReadOnlyList<Guid> PartIds => _parts.Select(static part => part.Id).ToList();

    public void Update(IReadOnlyList<DownloadTaskView> parts)
    {
        _parts = parts;
        // A group that is not active records 0, so its graph line falls to the baseline.
        // Enqueueing and then trimming keeps exactly 60 samples.
        _speedHistory.Enqueue(Status == "Active" ? SpeedBytesPerSecond : 0);
        while (_speedHistory.Count > HistoryLength) _speedHistory.Dequeue();
        // An empty property name tells bindings that all properties changed, because nearly every
        // property here depends on the parts.
        OnPropertyChanged(string.Empty);
    }

    public System.Windows.Media.PointCollection SpeedAreaPoints
    {
        get
        {
            var line = SpeedLinePoints;
            // The area starts at the bottom-left corner, follows the speed line and closes at the
            // bottom-right corner, giving a filled shape under the line.
            var area = new System.Windows.Media.PointCollection { new(0, GraphHeight) };
            foreach (var point in line)
            {
                area.Add(point);
            }
            area.Add(new System.Windows.Point(GraphWidth, GraphHeight));
            return area;
        }
    }

    private string? _operationState;
    private bool _installedFromThisBox;

    public void SetOperationState(string? operationState, bool installedFromThisBox = false)
    {
        // Returns early when nothing changed, which avoids redundant stage notifications.
        if (_operationState == operationState && _installedFromThisBox == installedFromThisBox) return;
        _operationState = operationState;
        _installedFromThisBox = installedFromThisBox;
        OnPropertyChanged(nameof(DownloadStage));
        OnPropertyChanged(nameof(ExtractStage));
        OnPropertyChanged(nameof(InstallStage));
    }

    private StageStrip Stages => DownloadAutomationLogic.StagesFor(Status, _operationState, _installedFromThisBox);

    public string DownloadStage => Stages.Download.ToString();
    public string ExtractStage => Stages.Extract.ToString();
    public string InstallStage => Stages.Install.ToString();

    /// <summary>
    /// Whether the user has dismissed this card in the download list.
    /// </summary>
    public bool IsHidden => _parts.Count > 0 && _parts.All(static p => p.HiddenFromList);

    public bool IsTucked => Status == "Complete" || IsHidden;
    public bool CanVerify => _parts.Count > 0 && _parts.All(static p => p.Status == "Complete");
    /// <summary>
    /// A complete group always reports 0. Otherwise the result is clamped so it is never negative
    /// when completed bytes exceed the total.
    /// </summary>
    public long RemainingBytes => Status == "Complete" ? 0 : Math.Max(0, TotalBytes - CompletedBytes);

    public bool HasSpeedGraph => _speedHistory.Any(static value => value > 0);

    public System.Windows.Media.PointCollection SpeedLinePoints
    {
        get
        {
            var values = _speedHistory.ToList();
            // Example: with a peak of 512 KiB/s the scale stays at 1 MiB, so the peak is drawn at
            // y = 46 - 0.5 * 40 = 26. Samples span at most 40 of the 46 units, which leaves a
            // 6-unit margin at the top.
            var maxValue = Math.Max(values.Max(), MinGraphScaleBytes);
            // With 60 samples the step is 100 / 59 ≈ 1.69, so the last point lands exactly at x =
            // 100.
            var step = GraphWidth / (values.Count - 1);
            var points = new System.Windows.Media.PointCollection();
            for (var index = 0; index < values.Count; index++)
                points.Add(new System.Windows.Point(index * step, GraphHeight - (values[index] / maxValue * 40)));
            return points;
        }
    }

    /// <summary>
    /// Uses the newest creation time among the parts. An empty group gets DateTime.MinValue.
    /// </summary>
    public DateTime AddedAtUtc => _parts.Count > 0 ? _parts.Max(static p => p.CreatedAtUtc) : DateTime.MinValue;
    public string DateBucketLabel => ListGroupingLogic.Label(ListGroupingLogic.BucketOf(AddedAtUtc, DateTime.Now));

    /// <summary>
    /// These content fields are read from the first part only.
    /// </summary>
    public string? CoverImageUrl => _parts.Count > 0 ? _parts[0].CoverImageUrl : null;
    public string ContentTitle => _parts.Count > 0 ? _parts[0].ContentTitle : string.Empty;
    public int ContentId => _parts.Count > 0 ? _parts[0].ContentId : 0;
    public string BoxTitle => _parts.Count > 0 ? _parts[0].BoxTitle : string.Empty;
    public string DestinationDirectory => _parts.Count > 0 ? _parts[0].DestinationDirectory : string.Empty;
    public bool? AutoInstallOverride => _parts.Count > 0 ? _parts[0].AutoInstallOverride : null;
    public bool IsFromBackup => _parts.Count > 0 && _parts[0].InstallSource == "Backup";
    public bool CanChangeAutoInstall => Status != "Complete";

    public long TotalBytes => _parts.Sum(static p => p.TotalBytes);
    public long CompletedBytes => _parts.Sum(static p => p.CompletedBytes);
    public long SpeedBytesPerSecond => _parts.Where(static p => p.Status == "Active").Sum(static p => p.SpeedBytesPerSecond);
    /// <summary>
    /// Example: 250 of 1000 bytes gives 25.0. The result is rounded to one decimal place.
    /// </summary>
    public double ProgressPercent => TotalBytes <= 0 ? 0 : Math.Round(CompletedBytes * 100.0 / TotalBytes, 1);

    public string Status
    {
        get
        {
            // The checks run in priority order, so a group with one active part and one errored
            // part reports Active.
            if (_parts.Count == 0) return "Unknown";
            if (_parts.Any(static p => p.Status == "Active")) return "Active";
            if (_parts.Any(static p => p.Status == "Error")) return "Error";
            if (_parts.All(static p => p.Status == "Complete")) return "Complete";
            if (_parts.Any(static p => p.Status == "Interrupted")) return "Interrupted";
            if (_parts.Any(static p => p.Status == "Paused")) return "Paused";
            // Reached only when no part is active, errored, interrupted or paused and not all are
            // complete, so the status of the first part that is not complete stands for the group.
            return _parts.First(static p => p.Status != "Complete").Status;
        }
    }

    public bool IsActive => Status == "Active";
    public string StatusLabel => DownloadFormatting.GetStatusLabel(Status);
    public Wpf.Ui.Controls.SymbolRegular StatusIcon => DownloadFormatting.GetStatusIcon(Status);
    public string? ErrorDetail => _parts.FirstOrDefault(static p => p.Status == "Error")?.ErrorMessage;

    /// <summary>
    /// The percentage is shown without decimals. Speed is appended only while it is positive.
    /// </summary>
    public string PosterCaption => SpeedBytesPerSecond <= 0
        ? PersianFormat.Number(ProgressPercent, 0) + "٪"
        : PersianFormat.Number(ProgressPercent, 0) + "٪ · " + SpeedText;
    public string SpeedText => SpeedBytesPerSecond <= 0 ? string.Empty : $"{DownloadFormatting.FormatBytes(SpeedBytesPerSecond)}/ثانیه";
    public string SizeText => $"{DownloadFormatting.FormatBytes(CompletedBytes)} / {DownloadFormatting.FormatBytes(TotalBytes)}";
    /// <summary>
    /// Example: 600 MB remaining at 10 MB/s passes 60 seconds to FormatDuration.
    /// </summary>
    public string EtaText => Status != "Active" || SpeedBytesPerSecond <= 0 || TotalBytes <= CompletedBytes
        ? string.Empty
        : DownloadFormatting.FormatDuration((TotalBytes - CompletedBytes) / (double)SpeedBytesPerSecond);

    public string RetryCountText
    {
        get
        {
            var retryCount = _parts.Count > 0 ? _parts.Max(static p => p.RetryCount) : 0;
            // The highest retry count among the parts, plus one, is shown as the attempt number.
            // For example, a count of 2 shows attempt 3.
            return retryCount <= 0 ? string.Empty : $"تلاش شماره {retryCount + 1}";
        }
    }

    public bool CanPause => _parts.Any(static p => p.Status == "Active");
    /// <summary>
    /// Resume is offered only when no part is active and at least one part is paused, interrupted
    /// or errored.
    /// </summary>
    public bool CanResume => CanPause is false && _parts.Any(static p => p.Status is "Paused" or "Interrupted" or "Error");
    public string ResumeButtonLabel => Status == "Error" ? "تلاش مجدد" : "ادامه";
    public bool CanRemove => _parts.Count > 0;
    public bool CanDeleteFiles => _parts.Count > 0 && IsActive is false;
    public bool HasStarted => CompletedBytes > 0;
    public bool IsQueued => Status == "Queued";
}
