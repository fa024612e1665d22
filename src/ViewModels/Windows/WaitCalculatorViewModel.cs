/*
 * Computes how many clock cycles fit in a wait time at a given frequency. Each input setter
 * recomputes the result.
 */
namespace MelroFen.ViewModels.Windows;

using System;
using Data;
using ReactiveUI;

public class WaitCalculatorViewModel : ViewModelBase
{
    private string _frequency = "";
    /// <summary>
    /// The unit index sets a power of ten: the frequency is multiplied by 10^(unit×3), so the
    /// default 2 gives ×10^6.
    /// </summary>
    private int _frequencyUnit = 2;
    private string _result = "";
    private string _wait = "";
    /// <summary>
    /// The wait is divided by 10^(|4 − unit|×3), so the default 3 gives ÷10^3.
    /// </summary>
    private int _waitUnit = 3;

    public int FrequencyUnit
    {
        get => _frequencyUnit;
        set
        {
            this.RaiseAndSetIfChanged(ref _frequencyUnit, value);
            CalculateResult();
        }
    }

    public int WaitUnit
    {
        get => _waitUnit;
        set
        {
            this.RaiseAndSetIfChanged(ref _waitUnit, value);
            CalculateResult();
        }
    }

    public string Frequency
    {
        get => _frequency;
        set
        {
            this.RaiseAndSetIfChanged(ref _frequency, value);
            CalculateResult();
        }
    }

    public string Wait
    {
        get => _wait;
        set
        {
            this.RaiseAndSetIfChanged(ref _wait, value);
            CalculateResult();
        }
    }

    public string Result
    {
        get => _result;
        set => this.RaiseAndSetIfChanged(ref _result, value);
    }

    public void CalculateResult()
    {
        Tools.WriteLine(FrequencyUnit + " " + WaitUnit, ConsoleColor.White);

        // Text that does not parse counts as 0. A unit of -1, meaning no selection, skips the
        // scaling.
        double.TryParse(Frequency, out var frequency);
        if (FrequencyUnit > -1 && frequency > -1)
        {
            frequency *= Math.Pow(10, FrequencyUnit * 3);
        }

        double.TryParse(Wait, out var wait);
        if (WaitUnit > -1 && wait > -1)
        {
            wait /= Math.Pow(10, Math.Abs(4 - WaitUnit) * 3);
        }

        // Example: frequency "50" at unit 2 gives 5×10^7, and wait "20" at unit 3 gives 0.02.
        // Their product 1,000,000 becomes "1000000". If either value is -1 or below, Result keeps
        // its old text.
        if (wait > -1 && frequency > -1)
        {
            var result = frequency * wait;

            Result = Math.Round(result).ToString();
        }
    }
}
