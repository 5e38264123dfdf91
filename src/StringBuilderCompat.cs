/*
 * The text builder the activity log and the diagnostics report use: Append adds text as it is,
 * AppendLine adds the text and Environment.NewLine, which the log view later splits on.
 */
using System;
using System.Text;

public sealed class StringBuilderCompat
{
    private readonly StringBuilder builder = new StringBuilder();

    public int Length { get { return builder.Length; } }

    public void Append(string text)
    {
        builder.Append(text);
    }

    public void AppendLine(string text)
    {
        builder.Append(text);
        builder.Append(Environment.NewLine);
    }

    public override string ToString()
    {
        return builder.ToString();
    }
}
