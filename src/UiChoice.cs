/*
 * One entry of a choice list: the stored Value and the Display text the combo box shows.
 */
public sealed class UiChoice
{
    private readonly string value;
    private readonly string display;

    public UiChoice(string value, string display)
    {
        this.value = value;
        this.display = display;
    }

    public string Value { get { return value; } }
    public string Display { get { return display; } }

    public override string ToString()
    {
        return display;
    }
}
