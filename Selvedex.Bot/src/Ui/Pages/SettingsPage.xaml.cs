using System.IO;
using System.Windows;
using System.Windows.Controls;

using Selvedex.Bot.Configuration;

namespace Selvedex.Bot.Ui.Pages
{
    /// <summary>
    /// The settings screen: the stored credentials, the log folder and the catalogue of
    /// configuration values for the active strategy. Edits are saved explicitly — the save
    /// strip writes config.json — and take effect on the next launch.
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        /// <summary>
        /// The settings last shown. Saving is refused until a snapshot has been shown.
        /// </summary>
        private BotConfig? _config;

        /// <summary>
        /// Empty until the first Refresh, so AllFields yields nothing and the save strip reports no
        /// changes.
        /// </summary>
        private IReadOnlyList<SettingGroup> _groups = Array.Empty<SettingGroup>();

        public SettingsPage() => InitializeComponent();

        /// <summary>
        /// What the page asks of the host: login, forgetting credentials, opening files and
        /// folders.
        /// </summary>
        public IUiActions? Actions { get; set; }

        /// <summary>
        /// Show the settings of the given snapshot. The fields are rebuilt, so unsaved edits
        /// are discarded.
        /// </summary>
        public void Refresh(BotConfig config, string credentialStatus, string credentialPath, string about)
        {
            // A null snapshot is rejected before any widget is touched, so the page keeps showing
            // the previous settings intact.
            ArgumentNullException.ThrowIfNull(config);

            _config = config;
            CredStatus.Text = credentialStatus;
            CredPath.Text = credentialPath;
            AboutText.Text = about;
            LogPathBox.Text = config.Logging.ResolveDirectory();
            LogHint.ToolTip = DescribeLogFiles(config.Logging);
            ConfigSummary.Text = "File: " + App.ConfigPath;

            // Unhook the previous widgets before building the new ones: a field's change
            // handler is what drives "modifiche non salvate", and fields from a page that is
            // no longer shown must not decide anything.
            foreach (var group in _groups)
                foreach (var field in group.Fields)
                    field.PropertyChanged -= OnFieldChanged;

            // The form follows the strategy of the first enabled symbol.
            string activeStrategy = config.EnabledSymbols.FirstOrDefault()?.Strategy ?? "trend-filter";
            // Building the catalogue anew gives fresh fields whose baseline is this snapshot,
            // which is why any unsaved edits are lost.
            _groups = SettingsCatalogue.Build(config, activeStrategy);

            foreach (var group in _groups)
                foreach (var field in group.Fields)
                    field.PropertyChanged += OnFieldChanged;

            // Assigned only after the handlers are attached, so every field the operator can see
            // already drives the save strip.
            Groups.ItemsSource = _groups;
            UpdateSaveState();
        }

        private void OnFieldChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these two properties can change the dirty or broken counts; other notifications
            // are ignored so they do not recount.
            if (e.PropertyName == nameof(SettingField.Value) || e.PropertyName == nameof(SettingField.Error))
                UpdateSaveState();
        }

        private IEnumerable<SettingField> AllFields => _groups.SelectMany(g => g.Fields);

        private void UpdateSaveState()
        {
            // Both counts are taken over every group on each change, so the strip never reflects a
            // single field in isolation.
            int dirty = AllFields.Count(f => f.IsDirty);
            int broken = AllFields.Count(f => f.HasError);

            // Saving needs at least one change and no field in error; one bad field blocks the
            // whole save even if others are fine.
            SaveButton.IsEnabled = dirty > 0 && broken == 0;

            SaveStatus.Text = broken > 0
                ? $"{broken} campo/i da correggere"
                : dirty == 0
                    ? "Nessuna modifica da salvare"
                    : $"{dirty} modifica/e non salvate — hanno effetto al prossimo avvio";
        }

        private void OnRevert(object sender, RoutedEventArgs e)
        {
            foreach (var field in AllFields)
                field.Revert();
            UpdateSaveState();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (_config == null)
                return;

            // Only dirty fields are written, so untouched keys in config.json keep their exact
            // existing form.
            var dirty = AllFields.Where(f => f.IsDirty).ToList();
            if (dirty.Count == 0)
                return;

            // A value that cannot be converted stops the whole save, so the file is never
            // left half-written.
            var changes = new Dictionary<string, System.Text.Json.Nodes.JsonNode?>();
            try
            {
                // Keyed by path, so if two fields share a path the later one wins.
                foreach (var field in dirty)
                    changes[field.Path] = field.ToJson();
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                Warn("Un valore non è interpretabile:\n\n" + ex.Message);
                return;
            }

            // Validate before writing: the changes are applied to a copy of the file and the
            // copy is loaded and checked. Refusing here leaves the real file untouched.
            if (!Validates(changes, out string problem))
            {
                Warn("La combinazione di valori non è valida:\n\n" + problem + "\n\nNulla è stato salvato.");
                return;
            }

            try
            {
                // Reached only after the same changes passed validation on a copy, so a refused
                // combination never touches the real file.
                ConfigWriter.Apply(App.ConfigPath, changes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                Warn("Non sono riuscito a salvare:\n\n" + ex.Message);
                return;
            }

            // The saved values become the new baseline of each field.
            foreach (var field in dirty)
                field.Load(field.Value);

            // Recounted after the baselines move, so the just-saved fields no longer count as
            // dirty and Save is disabled again.
            UpdateSaveState();

            MessageBox.Show(
                Window.GetWindow(this),
                $"{dirty.Count} valore/i salvati in:\n{App.ConfigPath}\n\n" +
                "Le modifiche hanno effetto al prossimo avvio dell'applicazione.",
                "Impostazioni salvate",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Applies the pending changes to a temporary copy of the file, loads it and runs the
        /// risk and logging checks on it. The copy is deleted afterwards.
        /// </summary>
        private bool Validates(Dictionary<string, System.Text.Json.Nodes.JsonNode?> changes, out string problem)
        {
            problem = string.Empty;

            // A unique name per check, so two validations never share or overwrite each other's
            // scratch copy.
            string copy = Path.Combine(Path.GetTempPath(), $"selvedex-check-{Guid.NewGuid():N}.json");
            try
            {
                // Starts from the real file so keys the form does not show are validated together
                // with the edited ones.
                File.Copy(App.ConfigPath, copy, overwrite: true);
                ConfigWriter.Apply(copy, changes);

                // The loader's warnings are not treated as failures; only exceptions from loading
                // or the checks refuse the save.
                var parsed = ConfigLoader.Load(copy, out List<string> warnings);

                // Risk is checked before logging, so when both are wrong the message shown names
                // the risk problem.
                parsed.Risk.Validate();
                parsed.Logging.Validate();
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or UnauthorizedAccessException)
            {
                problem = ex.Message;
                return false;
            }
            finally
            {
                // A copy that cannot be deleted is left in the temp folder rather than turning a
                // valid check into a failure.
                try
                {
                    File.Delete(copy);
                }
                catch (IOException)
                {
                }
            }
        }

        private void Warn(string message)
        {
            MessageBox.Show(Window.GetWindow(this), message, "Selvedex",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// What lands in the resolved folder, one line each, for a tooltip.
        /// </summary>
        private static string DescribeLogFiles(LoggingOptions logging)
        {
            // A file name that is empty or blank means that output is off, so its line is left out
            // of the tooltip.
            string? What(string? file, string what) =>
                string.IsNullOrWhiteSpace(file) ? null : $"{file} — {what}";

            var lines = new List<string?>
            {
                "Cosa viene scritto in questa cartella:",
                string.Empty,
                What(logging.File, "log dell'applicazione"),
                What(logging.TradeJournal, "diario delle operazioni"),
                What(logging.DecisionLog, "una riga per barra valutata"),
                What(logging.ExecutionLog, "una riga per segnale arrivato agli ordini"),
            };

            // OfType<string> drops the null entries for disabled outputs while keeping the empty
            // string as a blank separator line.
            return string.Join("\n", lines.OfType<string>());
        }

        /// <summary>
        /// With no host attached the buttons do nothing instead of throwing.
        /// </summary>
        private void OnLogin(object sender, RoutedEventArgs e) =>
            Actions?.ShowLogin();

        private void OnLogout(object sender, RoutedEventArgs e) =>
            Actions?.ForgetCredentials();

        private void OnOpenConfig(object sender, RoutedEventArgs e) => Actions?.OpenConfigFile();
        private void OnOpenLogFolder(object sender, RoutedEventArgs e) => Actions?.OpenLogFolder();
        private void OnChangeLogDirectory(object sender, RoutedEventArgs e) => Actions?.ChangeLogDirectory();
    }
}
