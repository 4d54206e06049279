/*
 * Wraps one bool whose writes go through SetField; the constructor sets AlwaysNotify first, so it
 * already governs the initial Value write.
 */
namespace RallaLin.Shared.Objects;

public class BoolWrapper : NotifyingObject
{
    private bool _value;

    public bool Value
    {
        get => _value;
        set => SetField(ref _value, value);
    }

    public BoolWrapper(bool value, bool alwaysNotify = false)
    {
        AlwaysNotify = alwaysNotify;
        Value = value;
    }
}
