// Stand-in for the host's plug-in API, written for this project: the terminal's screen and printers.
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.StandIn;

/// <summary>A dish printer; what it prints goes to <see cref="Host.Prints"/>.</summary>
public sealed class Printer : IPrinterQueueRef
{
    internal Printer(IRestaurantSection section)
    {
        Section = section;
    }

    /// <summary>The section the printer serves; null for the default printer.</summary>
    public IRestaurantSection Section { get; }
}

/// <summary>Answers every dialog with <see cref="Answer"/> and records error popups.</summary>
internal sealed class ViewManager : IViewManager
{
    private readonly object _gate = new();
    private readonly List<string> _errorPopups = new();

    /// <summary>The number typed into an input dialog or the index chosen; null cancels.</summary>
    public int? Answer { get; set; }

    /// <summary>The chooser item picked, by its text; null: <see cref="Answer"/> is the index.</summary>
    public string Choice { get; set; }

    public IReadOnlyList<string> ErrorPopups
    {
        get { lock (_gate) return _errorPopups.ToArray(); }
    }

    public InputDialogResult ShowInputDialog(string title, InputDialogTypes type) =>
        Answer is { } number ? new NumberInputDialogResult(number) : null;

    public void ShowErrorPopup(string message)
    {
        lock (_gate) _errorPopups.Add(message);
    }

    public int ShowChooserPopup(string title, string[] items) =>
        Choice != null ? Array.IndexOf(items, Choice) : Answer ?? -1;

    public void Reset()
    {
        Answer = null;
        Choice = null;
        lock (_gate) _errorPopups.Clear();
    }
}

internal sealed class ReceiptPrinter : IReceiptPrinter
{
}

internal sealed class EditSession : IEditSession
{
}
