using GalteNo.Api;

namespace GalteNo.UI.ViewModels;

/// <summary>One shared translation as the library's list shows it: Title is
/// the contributor's name with their score and Detail the meta line.</summary>
public sealed class CommunityTranslationRow
{
    public CommunityTranslationRow(SharedTranslationInfo info, string dateText)
    {
        Info = info;
        // A score of 4.0 shows as "4" and 4.56 as "4.6". Counts use the current culture's group
        // separators.
        Title = $"{info.Contributor} · امتیاز {info.Score:0.#}";
        Detail = $"{info.LineCount:N0} جمله ({info.ManualLineCount:N0} دست‌ساز) · "
            + $"{info.GlossaryCount:N0} واژه"
            + (info.HasAtmosphere ? " · فضا و لحن" : string.Empty)
            + $" · {EngineName(info.ProviderId)} · {dateText} · {info.DownloadCount:N0} دریافت";
    }

    public SharedTranslationInfo Info { get; }

    public string Title { get; }

    public string Detail { get; }

    /// <summary>
    /// Unknown provider ids are shown as they are.
    /// </summary>
    private static string EngineName(string id) => id switch
    {
        "gemini" => "Gemini",
        "openai" => "GPT / OpenAI",
        "gapgpt" => "GapGPT",
        "google-free" => "گوگل (رایگان)",
        _ => id,
    };
}
