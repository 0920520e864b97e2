// Stand-in for the host's plug-in API, written for this project.
namespace Brarovo.Front.Api.Data.View;

public enum InputDialogTypes
{
    Number = 0,
}

/// <summary>What the user entered in an input dialog.</summary>
public abstract class InputDialogResult
{
}

public sealed class NumberInputDialogResult : InputDialogResult
{
    public NumberInputDialogResult(int number)
    {
        Number = number;
    }

    public int Number { get; }
}
