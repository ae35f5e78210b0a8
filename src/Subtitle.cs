/// <summary>
/// One timed line of a subtitle file.
/// </summary>
public sealed class Subtitle
{
    /// <summary>
    /// Values are stored as given: nothing checks that end follows start or that the strings are
    /// non-null, and content becomes Text.
    /// </summary>
    public Subtitle(int index, float start, float end, string title, string content)
    {
        Index = index;
        StartTime = start;
        EndTime = end;
        Title = title;
        Text = content;
    }

    public int Index { get; private set; }
    public float StartTime { get; private set; }
    public float EndTime { get; private set; }
    public string Title { get; private set; }
    public string Text { get; private set; }
}
