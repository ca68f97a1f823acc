/// <summary>
/// Gives the text an element currently holds, as a string.
/// </summary>
public interface ITextElement5
{
    string GetText();
}
