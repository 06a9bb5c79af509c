namespace ZenveFen;

/// <summary>
/// What a typing engine asks the program to do after a key: delete <see cref="Backspaces"/>
/// characters before the caret, then type <see cref="TextToSend"/>. Unhandled keys pass on.
/// </summary>
public sealed class TypingResult
{
    public static readonly TypingResult None = new(false, 0, "");

    private TypingResult(bool handled, int backspaces, string textToSend)
    {
        Handled = handled;
        Backspaces = backspaces;
        TextToSend = textToSend;
    }

    public bool Handled { get; }
    public int Backspaces { get; }
    public string TextToSend { get; }

    public static TypingResult Output(int deleteLength, string textToInsert) => new(true, deleteLength, textToInsert ?? "");
}
