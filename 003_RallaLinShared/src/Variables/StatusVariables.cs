/*
 * Status state that WPF views bind to: one replaceable status line and a list of log lines.
 * StatusHelper changes both on the application dispatcher.
 */
using System.Collections.ObjectModel;
using RallaLin.Shared.Objects;

namespace RallaLin.Shared.Variables
{
    public class StatusVariables : NotifyingObject
    {
        private string _optionalStatusLine;

        public string OptionalStatusLine
        {
            get => _optionalStatusLine;
            set => SetField(ref _optionalStatusLine, value);
        }

        public ObservableCollection<string> ListLog { get; } = new ObservableCollection<string>();
    }
}
