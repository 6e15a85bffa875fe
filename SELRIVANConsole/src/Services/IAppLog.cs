/*
 * Logging contract: user messages at four severities, separate technical detail, an observable
 * Lines collection for display, and the locations of the log files.
 */
using System.Collections.ObjectModel;

namespace SELRIVANConsole.Services;

public interface IAppLog
{
    ObservableCollection<string> Lines { get; }
    string LogDirectory { get; }
    string SupportLogPath { get; }

    void Info(string userMessage);
    void Success(string userMessage);
    void Warn(string userMessage);
    void Error(string userMessage);
    void Detail(string technicalMessage);
}
