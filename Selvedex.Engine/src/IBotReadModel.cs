using Selvedex.Core.Baskets.Learning;
using Selvedex.Engine.Settings;

namespace Selvedex.Engine;

/// <summary>The engine's state as the user interface reads it.</summary>
public interface IBotReadModel
{
    /// <summary>True when the model serves the sample instead of a live engine.</summary>
    bool IsSample { get; }

    /// <summary>The engine status.</summary>
    EngineStatus Engine();

    /// <summary>The market context view.</summary>
    ContextView Context();

    /// <summary>The chat notifier status.</summary>
    Selvedex.Core.Notifications.TelegramStatus Telegram();

    /// <summary>The summary of the stored secrets.</summary>
    SecretsSummary Secrets();

    /// <summary>The learning report at the given time.</summary>
    LearningReport Learning(DateTime nowUtc);

    /// <summary>The stamp of the learning report at the given time.</summary>
    string LearningStamp(DateTime nowUtc);

    /// <summary>The learning headline at the given time.</summary>
    LearningHeadline LearningHeadline(DateTime nowUtc);
}
