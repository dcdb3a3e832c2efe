using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SpeakerSync.Audio;

namespace SpeakerSync.ViewModels;

/// <summary>One slider, with the level measured in its band.</summary>
public sealed partial class EqBandViewModel : ObservableObject
{
    private readonly Action changed;

    public EqBandViewModel(string name, string frequency, Action changed)
    {
        this.changed = changed;
        Name = name;
        Frequency = frequency;
    }

    public string Name { get; }
    public string Frequency { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(GainText))]
    private int gain;

    [ObservableProperty]
    private double level;

    [ObservableProperty]
    private double peak;

    public string GainText => Gain > 0 ? $"+{Gain} dB" : $"{Gain} dB";

    /// <summary>
    /// This runs for every change, including those made by Set, and the owner decides whether to
    /// act on it.
    /// </summary>
    partial void OnGainChanged(int value) => changed();
}

/// <summary>
/// A band equalizer with named presets and a meter under each band,
/// showing where the music's own energy sits against the correction being
/// applied. The gains are in dB.
/// </summary>
public sealed partial class EqualizerViewModel : ObservableObject
{
    /// <summary>The presets a user can pick: all of them but Custom.</summary>
    public static IReadOnlyList<EqPreset> Choices { get; }

    /// <summary>
    /// There is one name per band, in band order. Fewer names than the equalizer has bands makes
    /// the constructor throw.
    /// </summary>
    private static readonly string[] Names =
    {
        "Bass", "Low mids", "Mids", "Highs", "Treble",
    };

    /// <summary>
    /// Custom has no gains and is never applied. It is shown whenever the bands match no other
    /// preset.
    /// </summary>
    public static readonly EqPreset Custom = new("Custom", Array.Empty<int>());

    /// <summary>
    /// Each preset gives one gain per band. A shorter list would set the rest to 0 but then never
    /// match, so it would show as Custom.
    /// </summary>
    public static readonly IReadOnlyList<EqPreset> Presets = new[]
    {
        new EqPreset("Flat", new[] { 0, 0, 0, 0, 0 }),
        new EqPreset("More bass", new[] { 6, 3, 0, 0, 0 }),
        new EqPreset("Less bass", new[] { -6, -3, 0, 0, 0 }),
        new EqPreset("Clearer voices", new[] { -2, -1, 3, 4, 1 }),
        new EqPreset("More treble", new[] { 0, 0, 0, 3, 6 }),
        new EqPreset("Less treble", new[] { 0, 0, 0, -3, -6 }),
        new EqPreset("Quiet listening", new[] { 6, 2, 0, 2, 5 }),
        Custom,
    };

    static EqualizerViewModel()
    {
        Choices = Presets.Where(p => p != Custom).ToList();
    }

    private readonly Equalizer preview = new(1, PreviewRate);
    private readonly BandMeter meter = new(Equalizer.Frequencies.Length);
    private bool loading;

    public ObservableCollection<EqBandViewModel> Bands { get; } = new();

    public EqualizerViewModel()
    {
        for (int i = 0; i < Equalizer.Frequencies.Length; i++)
        {
            int hz = Equalizer.Frequencies[i];
            // This uses integer division, so 1000 shows as 1 kHz and 2500 as 2 kHz.
            string frequency = hz >= 1000 ? $"{hz / 1000} kHz" : $"{hz} Hz";
            Bands.Add(new EqBandViewModel(Names[i], frequency, BandChanged));
        }

        // The bands start at 0, so Flat already matches and nothing is set or announced.
        Preset = Presets[0];
    }

    /// <summary>Raised when the user changes a slider, so the change is heard.</summary>
    public event Action<int[]>? Changed;

    public int[] Gains => Bands.Select(b => b.Gain).ToArray();

    public bool IsFlat => Bands.All(b => b.Gain == 0);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    private EqPreset preset;

    public string Summary => Preset.Name;

    /// <summary>Loads saved values without announcing them: they are being applied, not chosen.</summary>
    public void Load(int[]? gains) => Set(gains ?? [], announce: false);

    partial void OnPresetChanged(EqPreset value)
    {
        // Match reassigns Preset under the loading flag, and this guard keeps that from applying
        // it again.
        if (loading || value == Custom || value.Gains.SequenceEqual(Gains)) return;
        Set(value.Gains, announce: true);
    }

    [RelayCommand]
    private void Choose(EqPreset preset) => Preset = preset;

    [RelayCommand]
    private void Reset() => Set(Array.Empty<int>(), announce: true);

    private void Set(int[] gains, bool announce)
    {
        bool was = loading;
        // Under the flag, each band's change skips BandChanged, so the bands update without one
        // announcement each.
        loading = true;
        for (int i = 0; i < Bands.Count; i++)
            Bands[i].Gain = i < gains.Length ? Math.Clamp(gains[i], -Equalizer.MaxGainDb, Equalizer.MaxGainDb) : 0;
        loading = was;

        Match();
        if (announce) Changed?.Invoke(Gains);
    }

    /// <summary>
    /// The preview's response at a band, in dB. The end bands are read a
    /// little inside their shelves.
    /// </summary>
    public double ResponseDb(int band)
    {
        double frequency = Equalizer.Frequencies[band];
        // End bands are shelves: weight the frequency toward where their bulk
        // lies.
        if (band == 0) frequency *= ShelfInside;
        else if (band == Bands.Count - 1) frequency /= ShelfInside;
        return preview.ResponseDb(frequency);
    }

    /// <summary>
    /// A shelf reaches its full gain inside its band rather than at its
    /// control frequency, so the end bands are read this far further in.
    /// </summary>
    private const double ShelfInside = 0.6;

    private const int PreviewRate = 48000;

    /// <param name="levels">Level per band, measured before this preview.</param>
    /// <param name="under">
    /// Corrections already applied before this preview, such as the equalizer
    /// built into an output device; its response is added as well.
    /// </param>
    public void ShowLevels(IReadOnlyList<double> levels, double seconds,
        EqualizerViewModel? under = null)
    {
        var shown = new double[Bands.Count];
        for (int i = 0; i < shown.Length; i++)
        {
            // A missing band reads as -120. Anything at or below that is left as is, so a boost
            // never lifts silence.
            double level = i < levels.Count ? levels[i] : BandMeter.FloorDb;
            shown[i] = level <= BandMeter.FloorDb
                ? level
                : level + ResponseDb(i) + (under?.ResponseDb(i) ?? 0);
        }

        meter.Update(shown, seconds);
        for (int i = 0; i < Bands.Count; i++)
        {
            Bands[i].Level = meter.Bars[i];
            Bands[i].Peak = meter.Peaks[i];
        }
    }

    /// <summary>Clears the readout without touching any gain: nothing is playing, so nothing is measured.</summary>
    public void ClearLevels()
    {
        meter.Reset();
        foreach (var band in Bands)
            band.Level = band.Peak = 0;
    }

    private void BandChanged()
    {
        if (loading) return;
        Match();
        Changed?.Invoke(Gains);
    }

    private void Match()
    {
        var gains = Gains;
        preview.SetGains(gains.Select(g => (float)g).ToArray());
        // Showing the matching preset must not set the bands again.
        bool was = loading;
        loading = true;
        // The first matching preset wins, so with all gains at 0 that is Flat.
        Preset = Presets.FirstOrDefault(p => p != Custom && p.Gains.SequenceEqual(gains)) ?? Custom;
        // IsFlat is computed, so it must be raised by hand after the gains change.
        OnPropertyChanged(nameof(IsFlat));
        loading = was;
    }
}
