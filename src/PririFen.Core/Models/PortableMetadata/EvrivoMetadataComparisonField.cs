/*
 * Represents one metadata field with its database value and its file value side by side, plus a
 * selection flag. Only IsSelected raises PropertyChanged, and only when its value actually
 * changes, so bound views see selection toggles but not later edits to the other properties.
 */
using System.ComponentModel;

namespace PririFen.Models.PortableMetadata;

public sealed class EvrivoMetadataComparisonField : INotifyPropertyChanged
{
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Key { get; set; } = "";
    public string LabelKey { get; set; } = "";
    public string DatabaseValue { get; set; } = "";
    public string FileValue { get; set; } = "";
    public bool DatabaseValueIsEmpty { get; set; }
    public string DisplayName { get; set; } = "";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
