// The stand-in host: a view manager whose answers the caller queues and which records every popup.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace StubHost
{
    public sealed class ViewManager : IViewManager
    {
        public Queue<bool> YesNoAnswers { get; } = new Queue<bool>();
        /// <summary>Indexes for ShowChooserPopup, -1 = cancelled.</summary>
        public Queue<int> ChooserAnswers { get; } = new Queue<int>();
        /// <summary>Texts for ShowKeyboard, null = cancelled.</summary>
        public Queue<string> KeyboardAnswers { get; } = new Queue<string>();
        /// <summary>Results for ShowExtendedKeyboardDialog, null = cancelled.</summary>
        public Queue<InputDialogResult> DialogAnswers { get; } = new Queue<InputDialogResult>();
        /// <summary>Every popup shown. Error popups have no title; a chooser's message is its items joined by '\n'.</summary>
        public List<(string Title, string Message)> Popups { get; } = new List<(string, string)>();

        public bool ShowYesNoPopup(string title, string message) => Answer(YesNoAnswers, title, message);
        public void ShowErrorPopup(string message) => Record(null, message);
        public void ShowClosePopup(string title, string message) => Record(title, message);
        public void ShowOkPopup(string title, string message) => Record(title, message);
        public int ShowChooserPopup(string title, IReadOnlyList<string> items) => Answer(ChooserAnswers, title, string.Join("\n", items));
        public string ShowKeyboard(string headerText, string defaultText, bool maskedInput) => Answer(KeyboardAnswers, headerText, defaultText);
        public InputDialogResult ShowExtendedKeyboardDialog(string title) => Answer(DialogAnswers, title, null);

        void Record(string title, string message)
        {
            lock (Popups) Popups.Add((title, message));
        }

        T Answer<T>(Queue<T> answers, string title, string message)
        {
            Record(title, message);
            lock (answers)
            {
                if (answers.Count == 0) throw new InvalidOperationException("No answer queued for popup \"" + title + "\"");
                return answers.Dequeue();
            }
        }
    }
}
