/*
 * Declares the operations a user interface can ask the application to perform, given here only as
 * signatures.
 */
namespace Selvedex.Bot.Ui;

/// <summary>Azioni che l'interfaccia può richiedere all'applicazione.</summary>
public interface IUiActions
{
    /// <summary>
    /// The only member that returns a Task; callers can await the close of the position for that
    /// symbol.
    /// </summary>
    Task ClosePositionAsync(string symbol);

    void ShowLogin();

    void ForgetCredentials();

    void OpenConfigFile();

    void OpenLogFolder();

    void OpenLogFile();

    void ChangeLogDirectory();

    void OpenChartWindow(string symbol);
}
