namespace ZalneRex.Parent;

/// <summary>
/// Picks a time of day only; the date part of Value is ignored.
/// </summary>
internal sealed class FriendlyTimePicker : DateTimePicker
{
    public FriendlyTimePicker()
    {
        Format = DateTimePickerFormat.Custom;
        CustomFormat = "h:mm tt";
        ShowUpDown = true;
        Width = 110;
    }
}
