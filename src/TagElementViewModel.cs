/*
 * Holds one editable tag element and keeps its validation error in step with its value and
 * presence, raising change notifications so a bound view refreshes. The constructor and the
 * IsPresent and Value setters all go through Validate, which applies the required rule before any
 * field validator. SetValidationError raises ValidationError and HasError only when the message
 * changes. An absent element carries no error, so turning presence off clears it and turning it
 * back on revalidates the kept value.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TagWatch;

/// A single editable tag element row: value, presence flag for optional elements,
/// and the validation error for the current value.

public class TagElementViewModel : INotifyPropertyChanged
{
    private readonly Func<string, string?>? _validator;
    private bool _isPresent;
    private string _value;
    private string? _validationError;

    public string  Key         { get; }
    public string  DisplayName { get; }
    public bool    IsRequired  { get; }

    public TagElementViewModel(string key, string displayName, string? value,
        Func<string, string?>? validator = null, bool isRequired = false)
    {
        Key         = key;
        DisplayName = displayName;
        _validator  = validator;
        IsRequired  = isRequired;
        // Required elements are always present; optional ones start present only when a value was
        // supplied, so a null value gives an absent element with empty text.
        _isPresent  = isRequired || value is not null;
        _value      = value ?? "";
        _validationError = _isPresent ? Validate(_value) : null;
    }

    public bool IsPresent
    {
        get => _isPresent;
        set
        {
            // Required elements ignore every presence change, and an unchanged flag raises no
            // notifications.
            if (IsRequired || _isPresent == value) return;
            _isPresent = value;
            SetValidationError(value ? Validate(_value) : null);
            OnPropertyChanged();
            // ValueEnabled is derived from presence, so it has to be announced here too.
            OnPropertyChanged(nameof(ValueEnabled));
        }
    }

    public bool IsLocked { get; init; }

    public bool ValueEnabled => _isPresent && !IsLocked;

    public virtual string Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            // While the element is absent, edits are stored but not validated; any error was
            // already cleared when presence went off.
            if (_isPresent)
                SetValidationError(Validate(value));
            OnPropertyChanged();
        }
    }

    public string? ValidationError
    {
        get => _validationError;
        private set { if (_validationError != value) { _validationError = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasError)); } }
    }

    public virtual bool HasError => _validationError is not null;

    private string? Validate(string value)
    {
        // The required check runs first, so an empty required value reports Required without
        // calling the field validator; with no validator, any other value is valid.
        if (IsRequired && value.Length == 0) return "Required";
        return _validator?.Invoke(value);
    }

    private void SetValidationError(string? error)
    {
        if (_validationError == error) return;
        _validationError = error;
        OnPropertyChanged(nameof(ValidationError));
        OnPropertyChanged(nameof(HasError));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
