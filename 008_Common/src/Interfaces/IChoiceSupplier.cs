using System;
namespace Common.Interfaces {
    // An interface through which to obtain a choice from the user, or similar creatures.
    public interface IChoiceSupplier {
        // Ad hoc selection; when the user makes a choice resultCallback is invoked with the
        // user's selection.
        void GetChoice(ChoiceOptions allowCustomChoice, Action<string[]> resultCallback, string choiceInformation, string[] choiceList);
        /// <summary>
        /// Callback gets the index of the chosen entry rather than its text.
        /// </summary>
        void GetChoice(Action<int> resultCallback, string choiceInformation, string[] choiceList);
        // Persistent selector; when the user makes a choice the resultCallback is invoked with
        // the index of his/her selection.  No other choice can be made until the
        // ClosePersistant method is called.
        void GetChoicePersistant(Action<int> resultCallback, string choiceInformation, string[] choiceList);
        /// <summary>
        /// Must be called before another persistent choice can be requested.
        /// </summary>
        void ClosePersistant();

    }
}
