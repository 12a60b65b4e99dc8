using ApkLauncher.External;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace ApkLauncher {
    [Guid("45D42D4C-5482-4CF1-A557-2F5A95AD9A46")]
    public partial class GdbConsole : UserControl {
        /// <summary>
        /// Shown in front of each echoed command in the output pane and as the fixed text of the
        /// prompt box.
        /// </summary>
        const string PROMPT_STRING = "> ";
        public GdbClientConnection ClientConnection { get; set; }
        /// <summary>
        /// Consecutive duplicates and empty commands are never stored here, so the list holds only
        /// distinct neighbours.
        /// </summary>
        private List<string> mCommandHistory = new List<string>();
        /// <summary>
        /// Ranges from -1 to Count; Count means past the newest entry, so Up shows the newest and
        /// Down shows blank.
        /// </summary>
        private int mCurCommandHistoryIndex = -1;//We use this instead of a number from the end of the history stack because the stack can change as we are browsing the history
        private List<string> mPendingCommands = new List<string>();
        /// <summary>
        /// Set when the tool window frame is activated so a click on the output pane sends focus to
        /// the prompt; cleared once the prompt has focus or is clicked.
        /// </summary>
        private bool mFrameSelected = false;

        public GdbConsole() {
            InitializeComponent();
        }

        /// <summary>
        /// Callable from any thread; the focus change is queued onto the UI dispatcher.
        /// </summary>
        public void SafeOnFrameSelected()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnFrameSelected));
        }

        public void OnFrameSelected() {
            mtbxText.Focus();
            mFrameSelected = true;
        }

        /// <summary>
        /// Callable from any thread, such as debugger output callbacks; the text is appended on the
        /// UI thread in queue order.
        /// </summary>
        public void SafeOutputText(string message) {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<string>(OutputText), message);
        }

        public static bool CaretIsAtEnd(TextBox textBox) {
            return textBox.Text.Length == textBox.CaretIndex; 
        }

        /// <summary>
        /// Auto-scrolls only if the caret was already at the end, so a user reading or selecting
        /// earlier output is not pulled to the bottom.
        /// </summary>
        public void OutputText(string message) {
            bool wasCaretAtEnd = CaretIsAtEnd(mtbxOutput);
            mtbxOutput.AppendText(message);
            if (wasCaretAtEnd) {
                mtbxOutput.Select(mtbxOutput.Text.Length, 0);
                mtbxOutput.ScrollToEnd();
            }
        }

        public void SafeOutputTextLn(string message) {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<string>(OutputTextLn), message);
        }

        public void OutputTextLn(string message) {
            OutputText(message + "\n");
        }

        /// <summary>
        /// Up, Down, Tab and Return are marked handled so the text box never moves the caret,
        /// inserts a tab or adds a newline for them.
        /// </summary>
        private void mtbxText_PreviewKeyDown(object sender, KeyEventArgs e) {
            switch (e.Key) {
            case Key.Up:
                DisplayPreviousCommand();
                e.Handled = true;
                break;
            case Key.Down:
                e.Handled = true;
                DisplayNextCommand();
                break;
            case Key.Tab:
                TabComplete();
                e.Handled = true;
                break;
            case Key.Return:
                EnterCommand();
                e.Handled = true;
                break;
                //We dont care about cursor movement until we get an auto complete window up, and they don't either until they type a key
            case Key.Right:
                break;
            }
            base.OnPreviewKeyDown(e);
        }

        private void DisplayPreviousCommand() {
            // Index below zero means Up already went past the oldest entry, so the box stays
            // blank.
            if (mCommandHistory.Count == 0 || mCurCommandHistoryIndex < 0) {//Empty history, or already displayed everything, so display blank
                DisplayCommand("");
            }
            else {
                // From Count (just entered a command), this lands on the newest entry, e.g. Count
                // 3 gives index 2.
                --mCurCommandHistoryIndex;
                if (mCurCommandHistoryIndex >= mCommandHistory.Count)//Could have gone too far in an earlier iteration, so fix it
                    mCurCommandHistoryIndex = mCommandHistory.Count - 1;
                if (mCurCommandHistoryIndex >= 0)//mCurCommandHistoryIndex could be negative if we went too high, if so, do nothing
                    DisplayCommand(mCommandHistory[mCurCommandHistoryIndex]);
            }
        }

        private void DisplayNextCommand() {
            // At Count the user is already past the newest entry, so further Down presses keep the
            // box blank.
            if (mCommandHistory.Count == 0 || mCurCommandHistoryIndex >= mCommandHistory.Count) {//Empty history, or already displayed everything, so display blank
                DisplayCommand("");
            }
            else {
                ++mCurCommandHistoryIndex;
                // Reaching Count here shows a blank line, matching the state after a command is
                // entered.
                if (mCurCommandHistoryIndex >= mCommandHistory.Count)//If we get too high, display blank
                    DisplayCommand("");
                else//Display the next one
                    DisplayCommand(mCommandHistory[mCurCommandHistoryIndex]);
            }
        }

        private void DisplayCommand(string commandText) {
            mtbxText.Text = commandText;
            mtbxText.Select(mtbxText.Text.Length, 0);
        }

        /// <summary>
        /// Every path resets the index to Count so the next Up starts from the newest entry.
        /// </summary>
        private void AddCommandToHistory(string commandText) {
            if (string.IsNullOrEmpty(commandText)) {//Dont add the command if the user just pressed enter with no command
                mCurCommandHistoryIndex = mCommandHistory.Count;
                return;
            }
            else if (mCommandHistory.Count > 0) {//Only check the last one if we have more than one
                // Ordinal comparison is not used; CompareTo is culture sensitive, so strings equal
                // under the current culture count as duplicates.
                if (mCommandHistory[mCommandHistory.Count - 1].CompareTo(commandText) == 0) {//If they entered the last command, dont bother adding it again
                    mCurCommandHistoryIndex = mCommandHistory.Count;
                    return;
                }
            }
            mCommandHistory.Add(commandText);
            mCurCommandHistoryIndex = mCommandHistory.Count;
        }

        private void TabComplete()
        {
            // Only the last line is sent, trimmed, with a trailing tab so the debugger returns
            // completions instead of running it.
            string commandText = mtbxText.GetLineText(mtbxText.LineCount - 1).Trim();
            if(ClientConnection != null)
            {
                ClientConnection.executeCommand(string.Format("{0}\t", commandText));
            }
        }

        private void EnterCommand() {
            // History is updated before the box is cleared, since clearing loses the text.
            string commandText = mtbxText.GetLineText(mtbxText.LineCount - 1).Trim();
            AddCommandToHistory(commandText);
            
            // The command is echoed with the prompt so output shows what produced it; the output
            // always scrolls to the end here.
            mtbxOutput.AppendText(PROMPT_STRING + commandText + '\n');
            mtbxOutput.Select(mtbxOutput.Text.Length, 0);
            mtbxOutput.ScrollToEnd();
            mtbxText.Text = "";

            if(ClientConnection != null)
            {
                // With no connection the command is still echoed and recorded, but nothing runs.
                ClientConnection.executeCommand(commandText);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            mtbxPrompt.Text = PROMPT_STRING;
        }

        public void UpdatePrompt() {
            mtbxPrompt.Text = PROMPT_STRING;
        }

        private void mtbxOutput_GotFocus(object sender, RoutedEventArgs e) {
            if (mFrameSelected) {//So it only goes to the prompt when the whole toolbar has been selected
                mtbxText.Focus();
            }
        }

        private void mtbxText_GotFocus(object sender, RoutedEventArgs e) {
            //If the toolbar just regained focus, we dont care, since it will just put it back on the text box
            mFrameSelected = false;
        }

        private void mtbxText_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            //Unselect the entire toolbar if you click on the prompt, but allow right clicks to stay because of copy/paste
            mFrameSelected = false;
            base.OnPreviewMouseDown(e);
        }

        private void mtbxText_Drop(object sender, DragEventArgs e) {
            // Marked handled so dropped content never reaches the prompt text box.
            e.Handled = true;
        }

        private void mtbxOutput_PreviewKeyDown(object sender, KeyEventArgs e) {
        //If the user is simply typing, move the input to the command prompt and handle it from there
            ModifierKeys modifier = Keyboard.Modifiers;
            // Only plain or shifted keys are redirected, leaving shortcuts such as Ctrl+C to act
            // on the output selection.
            if (modifier == ModifierKeys.None || modifier == ModifierKeys.Shift) {
                e.Handled = true;
                mtbxText.Focus();

                // A fresh KeyDown is raised on the prompt so the key reaches its handlers; the
                // timestamp is zero.
                var eventArg = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(mtbxText), 0, e.Key) { RoutedEvent = Keyboard.KeyDownEvent};
                mtbxText.RaiseEvent(eventArg);
            }
        }
    }
}
