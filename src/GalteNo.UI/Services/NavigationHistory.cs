namespace GalteNo.UI.Services;

/// <summary>
/// Back/forward history with a cursor. A push drops the forward entries; past the capacity the
/// oldest entry goes.
/// </summary>
public sealed class NavigationHistory<T>(int capacity)
{
    private readonly List<T> _entries = [];
    private int _cursor = -1;

    public bool CanGoBack => _cursor > 0;

    public bool CanGoForward => _cursor < _entries.Count - 1;

    public void Push(T place)
    {
        _entries.RemoveRange(_cursor + 1, _entries.Count - _cursor - 1);
        _entries.Add(place);
        if (_entries.Count > capacity)
        {
            _entries.RemoveAt(0);
        }
        _cursor = _entries.Count - 1;
    }

    /// <summary>Replaces the current entry, or pushes when the history is empty.</summary>
    public void ReplaceCurrent(T place)
    {
        if (_cursor < 0)
        {
            Push(place);
            return;
        }
        _entries[_cursor] = place;
    }

    public bool TryGoBack(out T place) => TryMove(-1, out place);

    public bool TryGoForward(out T place) => TryMove(1, out place);

    private bool TryMove(int step, out T place)
    {
        var target = _cursor + step;
        if (target < 0 || target >= _entries.Count)
        {
            place = default!;
            return false;
        }
        _cursor = target;
        place = _entries[target];
        return true;
    }
}
