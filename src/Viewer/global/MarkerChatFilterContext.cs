/*
 * Keeps a chat filter's search text and message-kind flags, and raises OnChanged only when a
 * setter really changes a value, while Reset raises it every time. Pass joins both tests: when any
 * kind is switched off, the message's kind must be among the flags, and when a search text is set,
 * the text must contain it, ignoring case.
 */
using System;

/// <summary>
/// The filter of an issue's chat: a search text and the kinds of messages shown (all kinds by
/// default). The kinds are stored as one byte (MarkerChatFilterStorage).
/// </summary>
public class MarkerChatFilterContext : IMarkerChatFilterContext
{
    [Flags]
    public enum TypeFilterFlags : byte
    {
        None = 0,
        Comments = 1,
        Attachments = 2,
        Markups = 4,
        Documents = 8,
        Changes = 16,
        All = Comments | Attachments | Markups | Documents | Changes
    }

    private string searchString = string.Empty;
    private TypeFilterFlags typeFlags = TypeFilterFlags.All;

    public event Action OnChanged;

    public bool HasAnyFilter { get { return HasStringFilter || HasTypeFilter; } }

    public bool HasStringFilter { get { return !string.IsNullOrEmpty(searchString); } }

    /// <summary>
    /// True once any of the five kinds is cleared. For example, All without Markups is 31 - 4 = 27,
    /// which differs from All, so it is true. Masking with All ignores any bit above Changes.
    /// </summary>
    public bool HasTypeFilter { get { return (typeFlags & TypeFilterFlags.All) != TypeFilterFlags.All; } }

    public string SearchString
    {
        get { return searchString; }
        set
        {
            // Null is stored as empty, so clearing the search with null or with "" ends in the
            // same state and raises OnChanged once.
            value = value ?? string.Empty;
            if (searchString == value)
                return;
            searchString = value;
            CallChanged();
        }
    }

    public TypeFilterFlags TypeFlags
    {
        get { return typeFlags; }
        set
        {
            if (typeFlags == value)
                return;
            typeFlags = value;
            CallChanged();
        }
    }

    public void SetType(TypeFilterFlags type, bool shown)
    {
        // Goes through TypeFlags so that OnChanged fires only on a real change. For example, 31
        // with Documents hidden gives 31 & ~8 = 23.
        TypeFlags = shown ? (typeFlags | type) : (typeFlags & ~type);
    }

    /// <summary>Whether a message of this kind and text is shown.</summary>
    public bool Pass(TypeFilterFlags type, string text)
    {
        // A kind with any of its bits in the flags passes. A message of kind None is hidden
        // whenever a type filter is on.
        if (HasTypeFilter && (typeFlags & type) == 0)
            return false;
        return !HasStringFilter || (text != null && text.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public void Reset()
    {
        // Writes the fields directly, so OnChanged fires even when the filter was already at its
        // defaults.
        searchString = string.Empty;
        typeFlags = TypeFilterFlags.All;
        CallChanged();
    }

    private void CallChanged()
    {
        if (OnChanged != null)
            OnChanged();
    }
}
