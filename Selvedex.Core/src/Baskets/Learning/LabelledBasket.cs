namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Un échantillon d'entraînement : le vecteur de features d'un panier
/// fermé, avec son label.
/// </summary>
/// <param name="BasketId">Identifiant du run.</param>
/// <param name="OpenedUtc">Date d'ouverture du panier (UTC).</param>
/// <param name="ClosedUtc">Date de fermeture du panier (UTC).</param>
/// <param name="Features">Vecteur de features du panier.</param>
/// <param name="Label">
/// <c>1</c> pour les paniers gagnants, <c>0</c> pour les perdants.
/// </param>
/// <param name="PnlNetUsd">PnL net du panier en dollars.</param>
/// <param name="Basket">Panier auquel appartient l'exemple.</param>
/// <param name="Preset">Preset auquel appartient l'exemple.</param>
/// <param name="VolRatio">Ratio de volatilité associé à l'exemple.</param>
public sealed record LabelledBasket(
    string BasketId,
    DateTime OpenedUtc,
    DateTime ClosedUtc,
    double[] Features,
    int Label,
    double PnlNetUsd,
    string Basket,
    string Preset,
    double VolRatio);
