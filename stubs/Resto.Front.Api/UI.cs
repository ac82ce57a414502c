// Stands in for the host SDK Resto.Front.Api: the host's popups and dialogs.
using System.Collections.Generic;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        bool ShowYesNoPopup(string title, string message);
        void ShowErrorPopup(string message);
        void ShowClosePopup(string title, string message);
        void ShowOkPopup(string title, string message);
        /// <summary>Index of the chosen item, -1 when cancelled.</summary>
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
        /// <summary>The entered text, null when cancelled.</summary>
        string ShowKeyboard(string headerText, string defaultText, bool maskedInput);
        /// <summary>A scanned barcode or typed text, null when cancelled.</summary>
        InputDialogResult ShowExtendedKeyboardDialog(string title);
    }
}
