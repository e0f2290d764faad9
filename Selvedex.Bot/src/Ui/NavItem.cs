using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace Selvedex.Bot.Ui;

/// <summary>
/// Una voce del menu laterale. La pagina viene costruita al primo accesso,
/// cosi una schermata costosa non pesa se l'utente non la apre.
/// </summary>
public sealed class NavItem : INotifyPropertyChanged
{
    /// <summary>
    /// Called at most once, the first time Page is read.
    /// </summary>
    private readonly Func<UserControl> _factory;
    private UserControl? _page;
    private string _badge;

    /// <summary>
    /// La pagina viene creata da <paramref name="factory"/> al primo accesso.
    /// </summary>
    public NavItem(string title, string glyph, Func<UserControl> factory)
    {
        _factory = factory;
        _badge = string.Empty;
        Title = title;
        Glyph = glyph;
    }

    public string Title { get; }

    /// <summary>
    /// Icona della voce nel menu laterale.
    /// </summary>
    public string Glyph { get; }

    /// <summary>
    /// Eventuale indicatore numerico della pagina. Le modifiche vengono
    /// notificate con PropertyChanged, insieme a <see cref="HasBadge"/>.
    /// </summary>
    public string Badge
    {
        get => _badge;
        set
        {
            // Ordinal string comparison; setting the same text raises nothing.
            if (_badge == value)
            {
                return;
            }

            _badge = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Badge)));
            // HasBadge alimenta la visibilita nel template: si segnala subito.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasBadge)));
        }
    }

    /// <summary>
    /// Any non-empty text, including "0", counts as a badge.
    /// </summary>
    public bool HasBadge => _badge.Length > 0;

    /// <summary>
    /// Built on first read and then cached, so the same page instance and its state are kept across
    /// navigation.
    /// </summary>
    public UserControl Page => _page ??= _factory();

    /// <summary>
    /// Lets plain list controls show the title without a template.
    /// </summary>
    public override string ToString() => Title;

    public event PropertyChangedEventHandler? PropertyChanged;
}
