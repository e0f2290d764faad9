/*
 * Dialog that takes a key id and secret, checks them with CredentialResolver.VerifyAsync, and only
 * on success hands them to CredentialResolver.Apply along with the save choice and closes with a
 * true dialog result. The constructor sets the environment, portal and storage texts from the
 * paper flag and whether the store encrypts, and pre-fills the key id of credentials already
 * stored for that environment.
 */
using System.Globalization;
using System.Threading;
using System.Windows;

namespace Selvedex.Bot.Ui;

/// <summary>
/// The credentials mask. It writes nothing until both keys have been verified
/// against the broker.
/// </summary>
public partial class LoginWindow : Window
{
	private readonly Configuration.BotConfig _config;
	/// <summary>
	/// Set when the window closes, so a verification that finishes afterwards stops before touching
	/// the window.
	/// </summary>
	private bool _closed;

	public LoginWindow(Configuration.BotConfig config)
	{
		InitializeComponent();
		_config = config;

		var paper = config.Alpaca.Paper;
		EnvLine.Text = paper
			? "Ambiente PAPER — conto simulato, denaro finto."
			: "Ambiente LIVE — denaro reale.";
		PortalLink.Text = paper
			? "https://app.alpaca.markets/paper/dashboard/overview"
			: "https://app.alpaca.markets/live/dashboard/overview";
		StorageNote.Text = Configuration.CredentialStore.IsEncrypted
			? "Salvate cifrate con DPAPI: leggibili solo dal tuo account Windows."
			: "Su questo sistema DPAPI non è disponibile: il file sarà in chiaro, con permessi di solo proprietario.";

		if (Configuration.CredentialStore.Load(paper) is { } existing)
		{
			KeyBox.Text = existing.KeyId;
			ShowStatus("Sono già salvate delle chiavi (" + Configuration.CredentialStore.Mask(existing.KeyId) + "). Inseriscine di nuove per sostituirle.", warning: false);
		}

		Loaded += (_, _) => KeyBox.Focus();
		Closed += (_, _) => _closed = true;
	}

	private async void OnConfirm(object sender, RoutedEventArgs e)
	{
		// Inputs go through CredentialStore.Clean; a null result becomes empty and is rejected
		// below with a warning.
		var keyId = Configuration.CredentialStore.Clean(KeyBox.Text) ?? string.Empty;
		var secret = Configuration.CredentialStore.Clean(SecretBox.Password) ?? string.Empty;
		if (keyId.Length == 0 || secret.Length == 0)
		{
			ShowStatus("Inserisci sia la key id sia il secret.", warning: true);
			return;
		}

		SetBusy(true);
		try
		{
			// ConfigureAwait(true) resumes on the UI thread, which the status and control updates
			// below need.
			var (works, message, account) = await Configuration
				.CredentialResolver.VerifyAsync(keyId, secret, _config.Alpaca.Paper, _config.Alpaca.TradingBaseUrlOverride, CancellationToken.None)
				.ConfigureAwait(true);
			if (_closed)
			{
				return;
			}
			if (!works)
			{
				ShowStatus(message, warning: true);
				return;
			}

			// Only now does anything reach the broker client or the disk.
			Configuration.CredentialResolver.Apply(_config, keyId, secret, SaveBox.IsChecked == true);

			var where = SaveBox.IsChecked == true
				? " Salvate in " + Configuration.CredentialStore.FilePath + "."
				: " Non salvate: valgono solo per questa sessione.";
			ShowStatus($"{message} — equity {account!.Equity.ToString("N2", CultureInfo.CurrentCulture)} {account!.Currency}.{where}", warning: false);

			// Setting DialogResult to true closes the dialog and returns true from ShowDialog to
			// its caller.
			DialogResult = true;
		}
		finally
		{
			// Runs on every path, early returns included, so the controls are enabled again after
			// a failed check.
			SetBusy(false);
		}
	}

	private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

	private void SetBusy(bool busy)
	{
		Busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
		OkButton.IsEnabled = !busy;
		CancelButton.IsEnabled = !busy;
		KeyBox.IsEnabled = !busy;
		SecretBox.IsEnabled = !busy;
		OkButton.Content = busy ? "Verifica in corso…" : "Verifica e salva";
	}

	private void ShowStatus(string message, bool warning)
	{
		StatusBox.Visibility = Visibility.Visible;
		StatusText.Text = message;
		StatusText.Foreground = warning ? Palette.Down : Palette.Up;
	}
}
