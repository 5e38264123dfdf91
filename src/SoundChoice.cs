/*
 * One entry of a stage's sound list: the path as the profile stores it (relative to the program
 * folder for built-in and imported sounds), the text the combo box shows, and whether the entry
 * stands for a saved file that is no longer there.
 */
public sealed class SoundChoice
{
    public string StoredPath { get; set; }
    public string DisplayName { get; set; }
    public bool IsMissing { get; set; }

    public override string ToString()
    {
        return DisplayName;
    }
}
