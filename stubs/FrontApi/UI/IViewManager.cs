// Stand-in for the host's plug-in API, written for this project.
using Brarovo.Front.Api.Data.View;

namespace Brarovo.Front.Api.UI;

/// <summary>Dialogs shown to the user of the terminal.</summary>
public interface IViewManager
{
    /// <summary>The value entered, or null if the dialog was cancelled.</summary>
    InputDialogResult ShowInputDialog(string title, InputDialogTypes type);

    void ShowErrorPopup(string message);

    /// <summary>The index of the chosen entry; negative if the dialog was cancelled.</summary>
    int ShowChooserPopup(string title, string[] items);
}

/// <summary>The receipt printer of the terminal a menu button was pressed on.</summary>
public interface IReceiptPrinter
{
}
