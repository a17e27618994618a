/*
 * Drives a scale setup trial one step at a time. Connected restarts it at Zero. Each successful
 * Compare checks a reading against the expected value and the current step's rule, then advances
 * Step. A rejected reading throws and leaves the step unchanged, with LastWeight already cleared,
 * so a failed check never leaves an old weight usable.
 */
namespace Solnevik.Scale;

/// <summary>
/// Compare advances with Step++, so this declaration order is the trial's order.
/// </summary>
public enum WeightSetupStep { Connection, Zero, FirstLoad, SecondLoad, Tare, Ready }

// Tracks the setup trial: connection, zero, two different loads and tare.
// Each step must be confirmed by a reading that matches the scale's display.
public sealed class WeightSetupProgress
{
    /// <summary>
    /// The FirstLoad reading, kept so SecondLoad can reject an equal weight.
    /// </summary>
    int firstLoad;
    public WeightSetupStep Step { get; private set; } = WeightSetupStep.Connection;
    public int? LastWeight { get; private set; }
    public bool CanSave => LastWeight is not null && Step != WeightSetupStep.Connection;
    public bool Accepted => CanSave && Step == WeightSetupStep.Ready;

    public void Reset()
    {
        Step = WeightSetupStep.Connection;
        LastWeight = null;
        firstLoad = 0;
    }

    // Until a new command validates a reading, never let the
    // previous weight stand in for it.
    public void BeginReading() => LastWeight = null;

    /// <summary>
    /// An out-of-range weight throws after Reset, leaving the trial at Connection.
    /// </summary>
    public void Connected(int weight) { Reset(); Validate(weight); LastWeight = weight; Step = WeightSetupStep.Zero; }

    public void Compare(int weight, int expected)
    {
        LastWeight = null;
        Validate(weight);
        Validate(expected);
        // Example: Zero accepts 0, FirstLoad 250, SecondLoad 400 but not 250, Tare at least 100,
        // then Ready.
        if (Step is WeightSetupStep.Connection or WeightSetupStep.Ready)
            throw new InvalidDataException("Начните проверку связи заново.");
        if (weight != expected)
            throw new InvalidDataException(
                $"Получено {(decimal)weight / 1000:0.000} кг. Сравните с дисплеем весов, проверьте тару и единицы, затем повторите этот шаг.");
        if (Step == WeightSetupStep.Zero && weight != 0)
            throw new InvalidDataException("Уберите всё с платформы и обнулите весы их кнопкой. Дождитесь 0,000 кг и повторите.");
        if (Step != WeightSetupStep.Zero && weight < 100)
            throw new InvalidDataException("Положите товар массой от 0,100 кг и повторите проверку.");
        if (Step == WeightSetupStep.SecondLoad && weight == firstLoad)
            throw new InvalidDataException("Измените количество товара: второе показание должно отличаться от первого.");
        if (Step == WeightSetupStep.FirstLoad) firstLoad = weight;
        LastWeight = weight;
        Step++;
    }

    static void Validate(int weight)
    {
        if (weight < 0 || weight > 30000)
            throw new InvalidDataException("Вес вне диапазона 0–30 кг. Проверьте дисплей и снимите лишний груз.");
    }
}
