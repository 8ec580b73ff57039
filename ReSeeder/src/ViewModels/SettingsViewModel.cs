/*
 * Exposes user settings as bindable properties that read and write SettingsService directly. Each
 * setter ignores unchanged or out-of-range values, stores the value, raises a change notification
 * and starts SaveAsync without awaiting it. The video-only and audio-only filters are kept
 * mutually exclusive.
 */
using ReSeeder.Helpers;
using ReSeeder.Services;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Sizes are stored in bytes; the UI works in whole units of 1,048,576 bytes.
    /// </summary>
    private const long BytesPerMb = 1048576L;

    private readonly LogService _log;
    private readonly SettingsService _settings;

    public SettingsViewModel(LogService log, DatabaseService db, SettingsService settings, MainViewModel main)
    {
        _log = log;
        _settings = settings;
    }

    public IReadOnlyList<string> Languages { get; } = [LocalizationService.RussianCulture, LocalizationService.EnglishCulture];

    public string Language
    {
        get => _settings.Language;
        set
        {
            // Values not in Languages are ignored, so only the two listed cultures can be stored.
            if (_settings.Language == value || !Languages.Contains(value)) return;
            _settings.Language = value;
            LocalizationService.Apply(value);
            OnPropertyChanged(nameof(Language));
            _ = _settings.SaveAsync();
        }
    }

    public bool StartWithWindows
    {
        get => _settings.StartWithWindows;
        set
        {
            if (_settings.StartWithWindows == value) return;
            _settings.StartWithWindows = value;
            OnPropertyChanged(nameof(StartWithWindows));
            _ = _settings.SaveAsync();
        }
    }

    public bool MinimizeToTray
    {
        get => _settings.MinimizeToTray;
        set
        {
            if (_settings.MinimizeToTray == value) return;
            _settings.MinimizeToTray = value;
            OnPropertyChanged(nameof(MinimizeToTray));
            _ = _settings.SaveAsync();
        }
    }

    public int MinFileSizeMb
    {
        // Integer division truncates: 1,572,864 bytes reads back as 1.
        get => (int)(_settings.MinFileSizeBytes / BytesPerMb);
        set
        {
            // Values below 1 are rejected, so zero can't be set here. value * BytesPerMb is
            // computed as long, so large inputs don't overflow int.
            if (value < 1 || _settings.MinFileSizeBytes == value * BytesPerMb) return;
            _settings.MinFileSizeBytes = value * BytesPerMb;
            OnPropertyChanged(nameof(MinFileSizeMb));
            _ = _settings.SaveAsync();
        }
    }

    public bool FilterVideoOnly
    {
        get => _settings.FilterVideoOnly;
        set
        {
            if (_settings.FilterVideoOnly == value) return;
            _settings.FilterVideoOnly = value;
            OnPropertyChanged(nameof(FilterVideoOnly));
            // Turning video-only on clears audio-only and announces that change too, so at most
            // one filter is on; turning it off leaves audio-only unchanged.
            if (value && _settings.FilterAudioOnly)
            {
                _settings.FilterAudioOnly = false;
                OnPropertyChanged(nameof(FilterAudioOnly));
            }
            _ = _settings.SaveAsync();
        }
    }

    public bool FilterAudioOnly
    {
        get => _settings.FilterAudioOnly;
        set
        {
            if (_settings.FilterAudioOnly == value) return;
            _settings.FilterAudioOnly = value;
            OnPropertyChanged(nameof(FilterAudioOnly));
            // Mirror of the video-only rule: enabling audio-only clears video-only.
            if (value && _settings.FilterVideoOnly)
            {
                _settings.FilterVideoOnly = false;
                OnPropertyChanged(nameof(FilterVideoOnly));
            }
            _ = _settings.SaveAsync();
        }
    }

    public int SeedingPort
    {
        get => _settings.SeedingPort;
        set
        {
            // Only 1 to 65535, the valid port range, is accepted. The log entry is written once
            // the save has started, not when it completes.
            if (value < 1 || value > 65535 || _settings.SeedingPort == value) return;
            _settings.SeedingPort = value;
            OnPropertyChanged(nameof(SeedingPort));
            _ = _settings.SaveAsync();
            _log.Info(LocalizationService.T("Log.SeedingPortChanged", value));
        }
    }
}
