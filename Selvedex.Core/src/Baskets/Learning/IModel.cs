/*
 * The shape shared by the learning models (the online logistic regression and the small MLP):
 * a name, the rows seen, a probability for a feature vector, a one-row update and JSON state.
 */
namespace Selvedex.Core.Baskets.Learning;

/// <summary>Modello di apprendimento che stima la probabilità di successo di un basket.</summary>
public interface IModel
{
    string Name { get; }
    int Seen { get; }
    double Predict(double[] features);
    void Update(double[] features, int label);
    string ToJson();
}
